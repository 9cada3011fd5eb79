/*
 * Checks four planning widgets. The meltshop gantt places heats and delays on lines from a
 * metadata-indexed data set. The generic gantt stores each listed table under its name. The chart
 * configuration widget answers a named command with variables, views, an ID or the time. The
 * sidebar menu nests each table's rows under matching rows of the table before it. The fixtures
 * share the start time T0. Failing cases fix exception messages, or the null and ErrorStruct
 * results.
 */
using System;
using System.Data;
using DALServiceData;
using IndustrialDashboard;
using IndustrialDashboard.AuxClasses;
using Xunit;
using static TestData;

public class PlanWidgetTests
{
    static readonly DateTime T0 = new DateTime(2026, 12, 24, 8, 0, 0);

    /// <summary>
    /// The metadata maps OPTIONS, LINES, HEATS, DELAYS and LEGEND to positions 1 to 5. Lines use
    /// JSON and @ attributes. One delay sits on a padded lower-case " eaf1", another on CCM with
    /// zero length. The legend colour is DBNull.
    /// </summary>
    static DataSet Meltshop(DataTable heats, params object[][] options) => DS(
        T("Metadata", "NAME,TABLEINDEX", R("OPTIONS", 1), R("LINES", 2), R("HEATS", 3), R("DELAYS", 4), R("LEGEND", 5)),
        T("Options", "Name,Value", options),
        T("Lines", "Line,Attributes", R("EAF1", "{\"Capacity\":120}"), R("LF1", "@color:blue,@size:2")),
        heats,
        T("Delays", "Line,Attributes,OpCode,OpCodeColor,OpCodeDescription,Comment,OpCodeGroup,OpCodeGroupDescription,Start,End",
            R(" eaf1", DBNull.Value, "D1", "#ff0", "Electrode", DBNull.Value, "M", "Mechanical", T0, T0.AddMinutes(5)),
            R("CCM", DBNull.Value, "D2", "#0ff", "Lost", "x", "M", "Mechanical", T0, T0)),
        T("Legend", "Code,Color,Description", R("D1", DBNull.Value, "Electrode")));

    static DataTable Heats(params object[][] rows) => T("Heats", "Line,Heat,Ladle,Number,InitialGrade,Grade,SteelWeight,Comments,Start,End", rows);

    [Fact]
    public void MeltshopGanttPutsHeatsAndDelaysOnTheirLines()
    {
        // The line names vary in case and padding, and CCM and ccm are absent from the Lines
        // table. Title is given twice in different case.
        var gantt = (IndustrialMeltshopGantt)new IndustrialMeltshopGantt().GenerateResponse(Meltshop(Heats(
            R("eaf1 ", "H1", "L1", 1, DBNull.Value, "A36", 120.5, DBNull.Value, T0.AddHours(1), T0.AddHours(2)),
            R("CCM", "H1", DBNull.Value, 2, "A", "A36", DBNull.Value, "late", T0, T0.AddHours(3)),
            R("ccm", "H2", "L2", 3, "A", "A36", 99.0, "", T0.AddHours(1), T0.AddHours(1))), R("Title", "a"), R("title", "Melt shop")), "es-ES");
        // The window runs from the earliest heat start, T0 at 08:00, to the latest end, T0 plus 3h
        // at 11:00. Each part is zero-padded and comma-separated.
        Assert.Equal("2026,12,24,08,00,00,000", gantt.Start);
        Assert.Equal("2026,12,24,11,00,00,000", gantt.End);
        // Option keys are upper-cased, and the later duplicate wins.
        Assert.Equal("Melt shop", gantt.Options["TITLE"]);
        // Lines follow the Lines table, then lines seen only in heats or delays are appended.
        Assert.Equal(new[] { "EAF1", "LF1", "CCM" }, gantt.Lines.ConvertAll(l => l.Name));
        Assert.Equal(120, gantt.Lines[0].Attributes["Capacity"]);
        Assert.Equal("blue", gantt.Lines[1].Attributes["color"]);
        // EAF1 has 1 heat, LF1 has 0, and CCM has 2 because "CCM" and "ccm" match.
        Assert.Equal(new[] { 1, 0, 2 }, gantt.Lines.ConvertAll(l => l.HeatQuantity));
        // DBNull comments and initial grade become "". The times are T0 plus 1h and plus 2h.
        Assert.Equal("{\"End\":\"2026,12,24,10,00,00,000\",\"Comments\":\"\",\"HeatNumber\":\"H1\",\"InitialSteelGrade\":\"\",\"Number\":1,\"Ladle\":\"L1\",\"Start\":\"2026,12,24,09,00,00,000\",\"SteelGrade\":\"A36\",\"SteelWeight\":120.5}",
            Json(gantt.Lines[0].Treatments[0]));
        Assert.Equal("D1", gantt.Lines[0].Delays[0].OpCode);
        // Unlike heat comments, a DBNull delay comment stays null.
        Assert.Null(gantt.Lines[0].Delays[0].Comment);
        Assert.Single(gantt.Lines[2].Delays);
        // A DBNull legend colour becomes "".
        Assert.Equal("", gantt.LegendData[0].Color);
    }

    [Fact]
    public void MeltshopGanttOptionsOverrideTheWindowAndBadTablesAreReported()
    {
        DataTable oneHeat = Heats(R("EAF1", "H1", "L1", 1, "A", "A36", 1.0, "", T0, T0.AddHours(1)));
        // The Start and END options, matched without regard to case, replace the computed window
        // of 08:00–09:00.
        var gantt = new IndustrialMeltshopGantt(Meltshop(oneHeat, R("Start", "2026-12-24 06:30"), R("END", "2026-12-24 12:00")));
        Assert.Equal("2026,12,24,06,30,00,000", gantt.Start);
        Assert.Equal("2026,12,24,12,00,00,000", gantt.End);

        string Fail(DataSet ds) => Assert.Throws<UserException>(() => new IndustrialMeltshopGantt(ds)).Message;
        Assert.EndsWith("Error: The data set is null", Assert.Throws<UserException>(() => new IndustrialMeltshopGantt().FillChart(null, null)).Message);
        // LINES points at index 9, past the last table.
        Assert.StartsWith("Failed to parse dataset.", Fail(DS(T("Metadata", "NAME,TABLEINDEX", R("LINES", 9)))));
        Assert.Equal("The \"HEATS\" table is empty", Fail(Meltshop(Heats())));
        // The unparseable START option is reported as a HEATS format error.
        Assert.StartsWith("Some items of the \"HEATS\" table has values with wrong format.", Fail(Meltshop(oneHeat.Copy(), R("START", "soon"))));
        DataSet noLines = Meltshop(oneHeat.Copy());
        // Position 2 holds the Lines table.
        noLines.Tables[2].Rows.Clear();
        Assert.Equal("The \"LINES\" table is empty", Fail(noLines));
        DataSet badDelay = Meltshop(oneHeat.Copy());
        // Position 4 holds the Delays table.
        badDelay.Tables[4].Columns.Remove("Comment");
        Assert.StartsWith("The \"Delays\" table data's format", Fail(badDelay));
    }

    [Fact]
    public void GanttStoresEachListedTableUnderItsName()
    {
        // Index 1 is listed twice, and the expected Data holds no "Again" entry.
        var gantt = (IndustrialGantt)new IndustrialGantt().GenerateResponse(DS(T("Metadata", "Index,Name", R(1, "Orders"), R(2, "Machines"), R(1, "Again")),
            T("Orders", "Order,Qty", R("O1", 5), R("O2", DBNull.Value)), T("Machines", "Machine", R("M1"))));
        Assert.Equal("{\"Orders\":[{\"Order\":\"O1\",\"Qty\":5},{\"Order\":\"O2\",\"Qty\":null}],\"Machines\":[{\"Machine\":\"M1\"}]}", Json(gantt.Data));
        Assert.Empty(((IndustrialGantt)new IndustrialGantt().GenerateResponse(new DataSet(), "en-US")).Data);
        // Index 5 is out of range, and "Never" is missing even though index 2 exists, so reading
        // stops at the first bad index.
        var partial = new IndustrialGantt(DS(T("Metadata", "Index,Name", R(1, "Orders"), R(5, "Lost"), R(2, "Never")), T("Orders", "Order", R("O1")), T("M", "M")));
        Assert.Equal(new[] { "Orders" }, new System.Collections.Generic.List<string>(partial.Data.Keys));
    }

    /// <summary>
    /// The first table holds the command name, and the given tables follow it in order.
    /// </summary>
    static DataSet Command(string name, params DataTable[] tables)
    {
        DataSet ds = DS(T("Command", "TableName", R(name)));
        ds.Tables.AddRange(tables);
        return ds;
    }

    [Fact]
    public void ChartConfigurationAnswersEachCommand()
    {
        var widget = new IndustrialChartConfiguration();
        // The row with a DBNull Name is dropped.
        Assert.Equal("[{\"Name\":\"Temperature\",\"ID\":1}]", Json(widget.GenerateResponse(Command("GetVariables", T("V", "ID,Name", R(1, "Temperature"), R(2, DBNull.Value))))));
        // The command matches without regard to case. DBNull strings become "", a DBNull MaxUnit
        // becomes null and 0.0 becomes 0.
        Assert.Equal("{\"ID\":3,\"Name\":\"Door\",\"Alias\":\"\",\"MinUnit\":0,\"MaxUnit\":null,\"Unit\":\"\",\"LineColor\":\"#0f0\",\"IsDigital\":true,\"DataType\":\"\"}",
            Json(widget.GenerateResponse(Command("GETVARIABLE", T("V", "ID,Name,Alias,LineColor,IsDigital,MaxUnit,MinUnit,Unit,DataType", R(3, "Door", DBNull.Value, "#0f0", true, DBNull.Value, 0.0, DBNull.Value, DBNull.Value))))));
        // The view ID is serialised as the string "5".
        Assert.Equal("[{\"ID\":\"5\",\"Name\":\"\"}]", Json(widget.GenerateResponse(Command("GetViews", T("V", "ID,Name", R(5, DBNull.Value))), "es-ES")));
        // UpsertView returns the raw ID value.
        Assert.Equal(42, widget.GenerateResponse(Command("UpsertView", T("Id", "ID", R(42)))));
        Assert.Equal("2026/12/24 08:00:00.000", widget.GenerateResponse(Command("GetCurrentDateTime", T("Now", "Now", R(T0)))));
        Assert.Null(widget.GenerateResponse(Command("Unknown", T("X", "A"))));
    }

    [Fact]
    public void ChartConfigurationBuildsAViewFromPanesAndTheirSeries()
    {
        // The second tag has a DBNull TagId and is expected to be dropped. The first tag's DBNull
        // IsEnabled reads as true.
        DataTable tags = T("Tags", "PaneId,TagId,Name,LineColor,IsDigital,MarkerShape,MaxScale,MinScale,AutoScale,DataType,Alias,Style,IsEnabled,BackgroundColor,BackgroundColorOpacity,MinUnit,MaxUnit,Unit",
            R(1, 10, "Temp", "#f00", false, 1, 1700.0, 0.0, true, "float", "T", 2, DBNull.Value, "#fff", "0.5", 0.0, 1800.0, "C"),
            R(1, DBNull.Value, "No tag", DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, false, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value));
        // Pane " Top " is trimmed, and its DBNull Pane becomes PaneNumber 0. Pane 2 has no tags.
        object view = new IndustrialChartConfiguration().GenerateResponse(Command("GetView", T("View", "ID,Name", R(5, "Furnace")),
            T("Panes", "ID,Name,Pane", R(1, " Top ", DBNull.Value), R(2, "Empty", 1)), tags));
        Assert.Equal("{\"Attributes\":{\"ID\":\"5\",\"Name\":\"Furnace\"},\"Panes\":[{\"Name\":\"Top\",\"ID\":1,\"PaneNumber\":0,\"Variables\":[{\"ID\":10,\"Name\":\"Temp\",\"MinScale\":0,\"MaxScale\":1700,"
            + "\"AutoScale\":true,\"IsDigital\":false,\"Style\":2,\"LineColor\":\"#f00\",\"MarkerShape\":1,\"Alias\":\"T\",\"DataType\":\"float\",\"IsEnabled\":true,\"BackgroundColor\":\"#fff\","
            + "\"BackgroundColorOpacity\":\"0.5\",\"MinUnit\":0,\"MaxUnit\":1800,\"Unit\":\"C\"}]},{\"Name\":\"Empty\",\"ID\":2,\"PaneNumber\":1,\"Variables\":[]}]}", Json(view));
        // A view with only an ID, and no panes or tags tables, gives empty Attributes and Panes.
        Assert.Equal("{\"Attributes\":{},\"Panes\":[]}", Json(new IndustrialChartConfiguration().GenerateResponse(Command("GetView", T("View", "ID", R(5))))));
    }

    [Fact]
    public void ChartConfigurationReportsFailures()
    {
        var widget = new IndustrialChartConfiguration();
        Assert.Equal("There is no row at position 0.", ((ErrorStruct)widget.GenerateResponse(DS(T("Command", "TableName"), T("V", "ID")))).Message);
        // A Name of int 2 gives null, not an ErrorStruct.
        Assert.Null(widget.GenerateResponse(Command("GetVariables", T("V", "ID,Name", R(1, 2)))));
        Assert.Null(widget.GenerateResponse(Command("GetVariable", T("V", "ID,Name", R(DBNull.Value, "x")))));
        Assert.Null(widget.GenerateResponse(DS(T("Command", "TableName", R("GetVariables")))));
    }

    /// <summary>
    /// Nested levels add a Parent column, which points at an ID in the previous table.
    /// </summary>
    static DataTable Menu(string name, bool parent, params object[][] rows) => T(name, "ID,URL,Target,Enabled,Name,AppCode,Visible,Image" + (parent ? ",Parent" : ""), rows);

    [Fact]
    public void SidebarMenuNestsEachTableUnderTheOneBefore()
    {
        // Definition 11 points at missing parent 9. Sub-popup 1001 points at another sub-popup.
        // Neither should appear. The disabled popup is kept.
        var menu = (SidebarMenu)new SidebarMenu().GenerateResponse(DS(
            Menu("Items", false, R(1, " /plant ", "_self", true, " Plant ", "dash", true, " p.png ")),
            Menu("Definitions", true, R(10, "/melt", "_self", true, " Melt ", "dash", false, "m.png", 1), R(11, "/lost", "", true, "Lost", "dash", true, "", 9)),
            Menu("Popups", true, R(100, "/eaf", "_blank", false, "EAF", "dash", true, " e.png ", 10)),
            Menu("SubPopups", true, R(1000, "/power", "_blank", true, "Power", "dash", true, "w.png", 100), R(1001, "/x", "", true, "X", "dash", true, "", 1000))), "es-ES");
        Assert.Equal("SideBarMenu", menu.AccordionName);
        SidebarMenu.MenuItem item = Assert.Single(menu.MenuItems);
        // The URL is trimmed, but the top-level Name and Image keep their padding.
        Assert.Equal(new[] { "/plant", " Plant ", " p.png " }, new[] { item.URL, item.Name, item.Image });
        SidebarMenu.MenuDefinition definition = Assert.Single(item.MenuDefinitions);
        Assert.Equal("Melt", definition.Name);
        Assert.False(definition.Visible);
        SidebarMenu.PopupItem popup = Assert.Single(definition.PopupItems);
        // Popup images are trimmed.
        Assert.Equal("e.png", popup.Image);
        Assert.Equal("Power", Assert.Single(popup.SubPopupItems).Name);
    }

    [Fact]
    public void SidebarMenuRejectsMissingColumnsAndValues()
    {
        // Missing columns raise a plain Exception with a fixed prefix.
        Assert.StartsWith("FillSidebarMenu.  Error: ", Assert.Throws<Exception>(() => new SidebarMenu(DS(T("Items", "ID,URL", R(1, "/"))))).Message);
        // A DBNull Enabled fails the same way.
        Assert.StartsWith("FillSidebarMenu.  Error: ", Assert.Throws<Exception>(() => new SidebarMenu(DS(Menu("Items", false, R(1, "/", "", DBNull.Value, "P", "d", true, ""))))).Message);
        Assert.Empty(((SidebarMenu)new SidebarMenu().GenerateResponse(new DataSet())).MenuItems);
    }
}
