/*
 * The example host: it does the part of the program that loads the widgets. It configures log4net
 * for the console, hands each widget a small DataSet through IWidget, prints the serialized
 * response, then one harmless mistake that the widget checks for.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using IndustrialDashboard;
using WidgetInterface;

static class Program
{
    /// <summary>
    /// JavaScriptSerializer's default MaxJsonLength makes Serialize throw on long output, so the
    /// limit is raised for the large widget responses printed by Show.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    static void Main()
    {
        // Sets up a console appender on the root logger, so messages logged through LogHelper
        // appear among the printed responses.
        log4net.Config.BasicConfigurator.Configure();
        // A fixed timestamp, so the printed dates do not depend on the clock.
        DateTime t = new DateTime(2026, 12, 24, 8, 0, 0);

        // Rows typed from the first row: Name is a string, X to Height are doubles. Widget puts a
        // Header table with TableName "GetAreas" in front of them.
        Widget(new AreasManager(), "GetAreas",
            T("Areas", "Name,X,Y,Width,Height,BackgroundColor,Status",
                R("Furnace", 10.0, 20.0, 100.0, 50.0, "#ff0000", "Running"),
                R("Caster", 130.0, 20.0, 80.0, 40.0, "#00ff00", "Idle")));
        // T with no rows types every column as string. Here the Header table has its TableName
        // column but no row naming a request.
        Show("AreasManager, table 0 has no rows", () => ((IWidget)new AreasManager()).GenerateResponse(DS(T("Header", "TableName"), T("Areas", "Name"))));

        Widget(new ReadersManager(), "GetReaders",
            T("Readers", "Name,X,Y,Radius,Battery", R("R1", 1.5, 2.5, "4", "90%"), R("R2", 3.0, 4.0, "6", "75%")));
        // "left" makes T type X as a string column.
        Show("ReadersManager, X is not a number", () => ((IWidget)new ReadersManager()).GenerateResponse(
            DS(T("Header", "TableName", R("GetReaders")), T("Readers", "Name,X", R("R1", "left")))));

        Widget(new PicturesManager(), "Pictures",
            T("Pictures", "ID,Name,X,Y,Url", R(1, "Crane", 5.0, 6.0, "crane.png"), R(2, "Ladle", 7.0, 8.0, "ladle.png")));
        // "one" makes ID a string column.
        Show("PicturesManager, ID is not a number", () => new PicturesManager().GenerateResponse(
            DS(T("Header", "TableName", R("Pictures")), T("Pictures", "ID", R("one")))));

        // L2's DBNull values fit because XDest and YDest were already typed Double by L1.
        Widget(new LadlesManager(), "GetLadles",
            T("Ladles", "Name,X,Y,Action,SignalStrength,XDest,YDest,Steel",
                R("L1", 1.0, 2.0, "Move", 0.8, 10.0, 20.0, "A36"), R("L2", 3.0, 4.0, "Wait", 0.5, DBNull.Value, DBNull.Value, "1020")));
        // The int 5 makes T type SignalStrength as Int32, not Double.
        Show("LadlesManager, SignalStrength is not a double", () => new LadlesManager().GenerateResponse(
            DS(T("Header", "TableName", R("GetLadles")), T("Ladles", "Name,SignalStrength", R("L1", 5)))));

        Widget(new LabelsManager(), "Labels",
            T("Labels", "ID,Name,X,Y,Color", R(1, "Heat 101", 1.0, 1.0, "red"), R(2, "Heat 102", 2.0, 2.0, "blue")));
        // The first table names its column Name, not TableName.
        Show("LabelsManager, table 0 has no TableName column", () => new LabelsManager().GenerateResponse(
            DS(T("Header", "Name", R("Labels")), T("Labels", "ID", R(1)))));

        // The second heat name holds "&#" text. The tests show how the grid widgets handle such
        // text in cell values.
        DataSet grid = DS(T("Grid", "Heat,Weight,Start,Active",
                R("H101", 120.5, t, true), R("H&#102", 98.25, t.AddHours(1), false)),
            T("Metadata", "Column,Width", R("Heat", 80), R("Weight", 60)));
        Widget(new IndustrialSlickGrid(), grid);
        Show("IndustrialSlickGrid, null DataSet", () => new IndustrialSlickGrid().GenerateResponse(null));

        // Some values carry surrounding spaces. LastUpdated is typed DateTime by row 1, so row 3's
        // DBNull fits.
        DataTable nodes = T("Nodes", "NodeID,ParentID,Description,Color,ChildrenActive,LastUpdated,Code,isActive,CategoryID",
            R(2, 1, " Melt shop ", "red", 3, t, "MS ", true, 7), R(3, 1, "Rolling mill", "blue", 0, DBNull.Value, "RM", false, 8));
        Widget(new IndustrialTree(), DS(T("Type", "ObjectType", R("TreeGetNodeChildren")), nodes));
        Widget(new IndustrialTree(), DS(T("Type", "ObjectType", R("TreeAddNode")), T("New", "NodeID", R(4), R(5))));
        // A DataTable can belong to only one DataSet, and adding nodes again would throw, so a
        // copy is used.
        Widget(new IndustrialTree(), DS(T("Type", "ObjectType", R("TreeSelectLastUpdated")), nodes.Copy()));
        Widget(new IndustrialTree(), DS(T("Type", "ObjectType", R("TreeGetNodesCategories")),
            T("Categories", "CategoryID,Name,Description,Color", R(7, "Melt", "Melting", "red"), R(8, "Roll", "Rolling", "blue"))));
        Show("IndustrialTree, table 0 has no ObjectType column", () => new IndustrialTree().GenerateResponse(DS(T("Type", "Kind", R("TreeAddNode")))));

        // TABLEINDEX points at positions in this DataSet: WIDGETS at 1 and MODE at 2.
        Widget(new FormGroup(), DS(T("Metadata", "NAME,TABLEINDEX", R("WIDGETS", 1), R("MODE", 2)),
            T("Widgets", "Pressure,Temperature", R(1.2, 1530)), T("Mode", "Name", R(" pressure "))));
        Show("FormGroup, metadata lists no MODE table", () => new FormGroup().GenerateResponse(
            DS(T("Metadata", "NAME,TABLEINDEX", R("WIDGETS", 1)), T("Widgets", "Pressure", R(1.2)))));

        // parentValue is typed string in Lines, because its first value is DBNull, but int in
        // Shifts. Attrib is either JSON or "@name:value" pairs.
        Widget(new DropDownPicker(), DS(T("Meta", "PickerID,Title,Name,Type,ParentID,Attrib",
                R(1, "Line", "line", "{\"kind\":\"single\"}", 0, "{\"width\":120}"),
                R(2, "Shift", "shift", "{\"kind\":\"multi\"}", 1, "@ng-model:shift,@size:3")),
            T("Lines", "value,legend,defaultSelected,parentValue", R(1, "EAF", 1, DBNull.Value), R(2, "LF", 0, DBNull.Value)),
            T("Shifts", "value,legend,defaultSelected,parentValue", R(10, "Morning", 1, 1), R(11, "Night", 0, 2))));
        Show("DropDownPicker, DataSet without tables", () => new DropDownPicker().GenerateResponse(new DataSet()));

        // Each TABLEINDEX matches the position of the table passed after the Metadata table, so
        // HEATS is table 3.
        DataSet meltshop = DS(T("Metadata", "NAME,TABLEINDEX", R("OPTIONS", 1), R("LINES", 2), R("HEATS", 3), R("DELAYS", 4), R("LEGEND", 5)),
            T("Options", "Name,Value", R("Title", "Meltshop")),
            T("Lines", "Line,Attributes", R("EAF1", "{\"Capacity\":120}"), R("LF1", "@color:blue")),
            T("Heats", "Line,Heat,Ladle,Number,InitialGrade,Grade,SteelWeight,Comments,Start,End",
                R("eaf1 ", "H101", "L1", 1, "A", "A36", 120.5, DBNull.Value, t, t.AddMinutes(50)),
                R("LF1", "H101", "L1", 2, "A", "A36", 119.0, "late", t.AddHours(1), t.AddHours(2))),
            T("Delays", "Line,Attributes,OpCode,OpCodeColor,OpCodeDescription,Comment,OpCodeGroup,OpCodeGroupDescription,Start,End",
                R("EAF1", DBNull.Value, "D1", "#ff0", "Electrode", "changed", "M", "Mechanical", t.AddMinutes(50), t.AddMinutes(55))),
            T("Legend", "Code,Color,Description", R("D1", "#ff0", "Electrode"), R("D2", "#0ff", "Crane")));
        Widget(new IndustrialMeltshopGantt(), meltshop);
        Show("IndustrialMeltshopGantt, HEATS table is empty", () =>
        {
            // Copy duplicates schema and rows, so clearing the copy leaves meltshop intact.
            DataSet noHeats = meltshop.Copy();
            // Index 3 is the Heats table, as the Metadata row HEATS,3 states.
            noHeats.Tables[3].Rows.Clear();
            return new IndustrialMeltshopGantt().GenerateResponse(noHeats);
        });

        Widget(new IndustrialGantt(), DS(T("Metadata", "Index,Name", R(1, "Orders"), R(2, "Machines")),
            T("Orders", "Order,Qty", R("O1", 5), R("O2", 7)), T("Machines", "Machine", R("M1"), R("M2"))));
        // Index 5 names a table beyond the two in this DataSet.
        Show("IndustrialGantt, metadata points past the last table", () => new IndustrialGantt().GenerateResponse(
            DS(T("Metadata", "Index,Name", R(1, "Orders"), R(5, "Lost")), T("Orders", "Order", R("O1")))));

        Widget(new IndustrialChartConfiguration(), DS(T("Command", "TableName", R("GetVariables")),
            T("Variables", "ID,Name", R(1, "Temperature"), R(2, "Pressure"))));
        Widget(new IndustrialChartConfiguration(), DS(T("Command", "TableName", R("GetView")),
            T("View", "ID,Name", R(5, "Furnace view")),
            T("Panes", "ID,Name,Pane", R(1, "Top ", 0), R(2, "Bottom", 1)),
            T("Tags", "PaneId,TagId,Name,LineColor,IsDigital,MarkerShape,MaxScale,MinScale,AutoScale,DataType,Alias,Style,IsEnabled,BackgroundColor,BackgroundColorOpacity,MinUnit,MaxUnit,Unit",
                R(1, 10, "Temperature", "#f00", false, 1, 1700.0, 0.0, true, "float", "T", 2, DBNull.Value, "#fff", "0.5", 0.0, 1800.0, "C"),
                R(2, 11, "Door", "#0f0", true, DBNull.Value, DBNull.Value, DBNull.Value, false, "bit", "D", DBNull.Value, false, "", "", DBNull.Value, DBNull.Value, ""))));
        Widget(new IndustrialChartConfiguration(), DS(T("Command", "TableName", R("UpsertView")), T("Id", "ID", R(42))));
        Show("IndustrialChartConfiguration, table 0 has no rows", () => new IndustrialChartConfiguration().GenerateResponse(
            DS(T("Command", "TableName"), T("Variables", "ID,Name"))));

        // These tables get no rows from T, so every column is typed string. The rows are added
        // below instead.
        DataTable menuColumns(string name, bool parent) => T(name, "ID,URL,Target,Enabled,Name,AppCode,Visible,Image" + (parent ? ",Parent" : ""));
        DataSet menu = DS(menuColumns("Items", false), menuColumns("Definitions", true), menuColumns("Popups", true), menuColumns("SubPopups", true));
        menu.Tables[0].Rows.Add(1, "/plant ", "_self", true, "Plant", " dash ", true, "plant.png");
        menu.Tables[0].Rows.Add(2, "/admin", "_self", true, "Admin", "dash", true, "admin.png");
        // Each Parent value is an ID one level up: 10 and 11 point at Items 1 and 2, 100 and 101
        // at Definitions 10, and 1000 and 1001 at Popups 100.
        menu.Tables[1].Rows.Add(10, "/plant/melt", "_self", true, "Melt shop", "dash", true, "melt.png", 1);
        menu.Tables[1].Rows.Add(11, "/admin/users", "_self", true, "Users", "dash", false, "users.png", 2);
        menu.Tables[2].Rows.Add(100, "/plant/melt/eaf", "_blank", true, "EAF", "dash", true, "eaf.png ", 10);
        menu.Tables[2].Rows.Add(101, "/plant/melt/lf", "_blank", false, "LF", "dash", true, "lf.png", 10);
        menu.Tables[3].Rows.Add(1000, "/plant/melt/eaf/power", "_blank", true, "Power", "dash", true, "p.png", 100);
        menu.Tables[3].Rows.Add(1001, "/plant/melt/eaf/gas", "_blank", true, "Gas", "dash", true, "g.png", 100);
        Widget(new SidebarMenu(), menu);
        // Only seven columns, with Image left out.
        Show("SidebarMenu, table 0 has no Image column", () => new SidebarMenu().GenerateResponse(
            DS(T("Items", "ID,URL,Target,Enabled,Name,AppCode,Visible", R(1, "/", "_self", true, "Plant", "dash", true)))));

        // Column names carry suffixes such as !al, !ar, !dt and !nx, and @ joins a group name to a
        // sub-header. The Map places the other tables at 1 to 4.
        DataSet industrialGrid = DS(T("Map", "TableIndex,Name", R(1, "Matrix"), R(2, "Metadata"), R(3, "Options"), R(4, "Layout")),
            T("Matrix", "Heat!al,Temp@Min!ar,Temp@Max!ar,Start!dt,Hidden!nx", R("H101", "1520.5", "1580", "2026-12-24 08:00", "x"), R("H102<b>", "1510", "1575!ft", "2026-12-24 09:00", "y")),
            T("Metadata", "Column,Sortable", R("Heat", true), R("Temp", false)),
            T("Options", "Name,Value", R("Title", "Heats"), R("Paging", "false")),
            T("Layout", "Name,Value", R("DefaultColumn", "Type:DateTime,Format:dd/MM/yyyy")));
        // Widget returns the es-ES response. That response goes back in as JSON for the export
        // below.
        object gridResponse = Widget(new IndustrialGrid(), industrialGrid);
        // Stream serializes the response to JSON, the form GetExcelChunk reads. A failed call
        // above leaves gridResponse null, and that serializes as null.
        Show("IndustrialGrid.GetExcelChunk", () => new IndustrialGrid().GetExcelChunk(Stream(gridResponse)).Workbook);
        // The test file expects a repeated Options Name to throw with the duplicate-key message.
        Show("IndustrialGrid, Options table repeats a Name", () => new IndustrialGrid().GenerateResponse(
            DS(T("Matrix", "A", R(1)), T("Metadata", "B"), T("Options", "Name,Value", R("Title", "a"), R("Title", "b")))));

        // A five-table chart view. Band has only YMinValue and YMaxValue, and Door is digital.
        DataSet chart = DS(T("Map", "TableIndex,Name", R(1, "Options"), R(2, "Variables"), R(3, "AnalogValues"), R(4, "DigitalValues"), R(5, "Events")),
            T("Options", "Name,IndustrialChart.Value", R("AxisXIsTime", true), R("LegendsVisible", false)),
            T("Variables", "ID,Name,IsDigital,Mode,LineColor", R(1, "Temperature", false, "Curve", "#f00"), R(2, "Band", false, "Cloud", "#00f"), R(3, "Door", true, "Curve", "#0f0")),
            T("AnalogValues", "ID,XValue,YValue,YMinValue,YMaxValue",
                R(1, t, 1520.5, DBNull.Value, DBNull.Value), R(1, t.AddMinutes(1), 1525.0, DBNull.Value, DBNull.Value),
                R(2, t, DBNull.Value, 1500.0, 1540.0), R(2, t.AddMinutes(1), DBNull.Value, 1505.0, 1545.0)),
            T("DigitalValues", "ID,Start,End,Description", R(3, t, t.AddMinutes(1), "Open")),
            T("Events", "XValue,EventType,Description", R(t.AddMinutes(1), "Alarm", "High temperature"), R(t.AddMinutes(1), "Info", "Sample taken")));
        object chartResponse = Widget(new IndustrialChart(), chart);
        Show("IndustrialChart.GetExcelChunk en-US", () => new IndustrialChart().GetExcelChunk(Stream(chartResponse), "en-US").Workbook);
        Show("IndustrialChart.GetExcelChunk es-ES", () => new IndustrialChart().GetExcelChunk(Stream(chartResponse), "es-ES").Workbook);
        // The Map carries ErrorNumber and Message and names no Variables table. The tests expect
        // Number 7 and that message back.
        Show("IndustrialChart, metadata lists no Variables table", () => new IndustrialChart().GenerateResponse(
            DS(T("Map", "TableIndex,Name,ErrorNumber,Message", R(1, "Options", 7, "No variables in this view")), T("Options", "Name"))));

        // X values here are doubles, not times, and no Options table is listed.
        DataSet chartXY = DS(T("Map", "TableIndex,Name", R(1, "Variables"), R(2, "AnalogValues"), R(3, "Events")),
            T("Variables", "ID,Name,IsDigital", R(1, "Temperature", false), R(2, "Pressure", false)),
            T("AnalogValues", "ID,XValue,YValue", R(1, 5.0, 1520.5), R(1, 12.5, 1525.0), R(2, 5.0, 1.2)),
            T("Events", "XValue,EventType,Description", R(12.5, "Alarm", "High temperature"), R(5.0, "Info", "Start")));
        object xyResponse = Widget(new IndustrialChartXY(), chartXY);
        Show("IndustrialChartXY.GetExcelChunk", () => new IndustrialChartXY().GetExcelChunk(Stream(xyResponse)).Workbook);
        Show("IndustrialChartXY, DataSet without tables", () => new IndustrialChartXY().GenerateResponse(new DataSet()));

        Widget(new DBDataSet(), DS(T("Heats", "Heat,Weight", R("H101", 120.5), R("H102", DBNull.Value)), T("Lines", "Line", R("EAF1"))));
        Show("DBDataSet, null DataSet", () => new DBDataSet().GenerateResponse(null));

        Widget(new ResponseSimple(), DS(T("Reply", "ResponseID,Message,Data", R(0, "Saved", "view 42"), R(1, "Saved twice", DBNull.Value))));
        Show("ResponseSimple, Message column missing", () => new ResponseSimple().GenerateResponse(DS(T("Reply", "ResponseID", R(0)))));

        // Both calls run outside any web request. Show prints whatever they return or throw.
        Show("HostRequest.GetClientIPAddress outside a request", () => LogHelper.HostRequest.GetClientIPAddress());
        Show("HostRequest.GetHostName outside a request", () => LogHelper.HostRequest.GetHostName());
        // IPLength is set through the type, so it applies to all logging that follows in this
        // process.
        LogHelper.Log.IPLength = LogHelper.Log.eIPLength.Mixed;
        LogHelper.Log.Info("StrFn leaves the empty address unpadded when IPLength is Mixed.");

        UserProperties();
    }

    /// <summary>
    /// Queries the local TDS server for two users, then an address where nothing listens.
    /// </summary>
    static void UserProperties()
    {
        // A missing StandInPort setting makes int.Parse throw here, outside Show, and that ends
        // the program.
        int port = int.Parse(ConfigurationManager.AppSettings["StandInPort"]);
        // The server is listening before the queries run. Disposing it stops the listener.
        using (var server = new SqlServerStandIn.TdsServer(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.txt")))
        {
            string connection = ConfigurationManager.ConnectionStrings["UserProperties"].ConnectionString;
            foreach (string user in new[] { "alice", "bob" })
                Show("UserExtendedProperties for " + user, () => Rows(UserExtendedProperties.UserExtendedProperties.GetUserExtendedProperties(user, connection)));
        }
        // Show prints the outcome as text, returned null or returned a DataSet, instead of
        // serializing the result.
        Show("UserExtendedProperties with a server that is not listening", () => UserExtendedProperties.UserExtendedProperties.GetUserExtendedProperties(
            "alice", ConfigurationManager.ConnectionStrings["NotListening"].ConnectionString) == null ? "returned null" : "returned a DataSet");
    }

    /// <summary>
    /// Prints only the first table, one line per row with cells joined by " | ". DBNull cells print
    /// as empty text.
    /// </summary>
    static string Rows(DataSet ds)
    {
        var text = new StringBuilder();
        foreach (DataRow row in ds.Tables[0].Rows)
            text.AppendLine(string.Join(" | ", row.ItemArray));
        return text.ToString();
    }

    /// <summary>
    /// Wraps rows behind a Header table whose single TableName row names the request, then runs the
    /// widget the same way as the other overload.
    /// </summary>
    static object Widget(IWidget widget, string request, DataTable rows)
    {
        DataSet ds = DS(T("Header", "TableName", R(request)), rows);
        Show(widget.GetType().Name + " without a language", () => widget.GenerateResponse(ds));
        // The first call, without a language, is only printed. The es-ES response is the one
        // returned.
        return Show(widget.GetType().Name + " in es-ES", () => widget.GenerateResponse(ds, "es-ES"));
    }

    static object Widget(IWidget widget, DataSet ds)
    {
        Show(widget.GetType().Name + " without a language", () => widget.GenerateResponse(ds));
        return Show(widget.GetType().Name + " in es-ES", () => widget.GenerateResponse(ds, "es-ES"));
    }

    /// <summary>
    /// Runs one call. Output is the title line, then the result or the exception, so one failing
    /// call does not stop Main.
    /// </summary>
    static object Show(string title, Func<object> call)
    {
        Console.WriteLine("== " + title);
        try
        {
            object result = call();
            // Strings are printed as they are. Any other result is shown as JSON.
            Console.WriteLine(result as string ?? Json.Serialize(result));
            return result;
        }
        catch (Exception e)
        {
            // Only one level of inner exception is printed.
            Console.WriteLine(e.GetType().Name + ": " + e.Message + (e.InnerException != null ? " <- " + e.InnerException.Message : ""));
            // null on failure, and callers pass that on to Stream.
            return null;
        }
    }

    /// <summary>
    /// UTF-8 JSON in a new MemoryStream, positioned at its start.
    /// </summary>
    static Stream Stream(object response) => new MemoryStream(Encoding.UTF8.GetBytes(Json.Serialize(response)));

    /// <summary>
    /// Lets a row be written as R(a, b, c) where T expects an object array.
    /// </summary>
    static object[] R(params object[] values) => values;

    /// <summary>
    /// Column names are split on commas, so a name cannot contain one. The first row must have a
    /// value for every column, or indexing it throws.
    /// </summary>
    static DataTable T(string name, string columns, params object[][] rows)
    {
        var table = new DataTable(name);
        string[] names = columns.Split(',');
        for (int i = 0; i < names.Length; i++)
        {
            object first = rows.Length > 0 ? rows[0][i] : null;
            // Each column's type comes from the first row's value. Traced: R("H101", 120.5, t,
            // true) gives String, Double, DateTime and Boolean. Later rows must fit those types,
            // and a null or DBNull first value gives a string column.
            table.Columns.Add(names[i], first == null || first == DBNull.Value ? typeof(string) : first.GetType());
        }
        foreach (object[] row in rows)
            table.Rows.Add(row);
        return table;
    }

    /// <summary>
    /// Tables keep the order of the arguments, so a table's index is its argument position. A table
    /// that already belongs to another DataSet makes AddRange throw.
    /// </summary>
    static DataSet DS(params DataTable[] tables)
    {
        var ds = new DataSet();
        ds.Tables.AddRange(tables);
        return ds;
    }
}
