/*
 * Tests of IndustrialGrid, IndustrialChart and IndustrialChartXY, built from small DataSets made
 * with the TestData helpers. Each test first checks the Data a widget builds from its tables. It
 * then serializes the widget through Stream and hands that to a fresh instance's GetExcelChunk,
 * which is the path a host takes, and compares the Excel XML that comes back. The tests also cover
 * the error cases: tables that are missing, repeated or badly formed, and input that is not a
 * widget at all.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IndustrialDashboard;
using Xunit;
using static TestData;

public class ChartTests
{
    static readonly DateTime T0 = new DateTime(2026, 12, 24, 8, 0, 0);

    /// <summary>
    /// The Map places Matrix at 1, Options at 2 and Layout at 3, so callers must pass the Options
    /// table and then the Layout table in rest, in that order, for the indexes to hold. Map names
    /// no Metadata table, so the grid built from this has no Metadata key.
    /// </summary>
    static DataSet Grid(DataTable matrix, params DataTable[] rest)
    {
        DataSet ds = DS(T("Map", "TableIndex,Name", R(1, "Matrix"), R(2, "Options"), R(3, "Layout")), matrix);
        ds.Tables.AddRange(rest);
        return ds;
    }

    [Fact]
    public void GridFlattensTheMatrixAndExportsItToExcel()
    {
        // Header text is trimmed, as " Heat & Co!al " becomes "Heat & Co!al". In cells, < and >
        // become &#60; and &#62; while a plain & stays. An & followed by # becomes &amp with no
        // semicolon, so "H&#2" turns into "H&amp#2". Numbers are kept as text, so 1.5 becomes
        // "1.5".
        var grid = (IndustrialGrid)new IndustrialGrid().GenerateResponse(Grid(
            T("Matrix", " Heat & Co!al ,Temp@Min!ar,Temp@Max!ar,Start!dt,Hidden!nx,Weight!he",
                R("H1<b> & A", "1520.5", "1,580", "2026-12-24 08:00", "x", 1.5), R("H&#2", "1510", "1575!ft!GreenNoClick", "2026-12-25", "y", 2.25)),
            T("Options", "Name,Value", R("Title", "Heats")), T("Layout", "Name,Value", R("DefaultColumn", "Type:DateTime,Format:dd/MM/yyyy HH:mm"))), "en-US");
        // Columns counts all six headers, including Hidden!nx. Matrix is one flat list: the six
        // headers, then row 1's six cells, so index 12 is row 2's first cell.
        Assert.Equal(6, grid.Data["Columns"]);
        Assert.Equal(new[] { "Heat & Co!al", "Temp@Min!ar", "Temp@Max!ar", "Start!dt", "Hidden!nx", "Weight!he", "H1&#60;b&#62; & A", "1520.5", "1,580", "2026-12-24 08:00", "x", "1.5" },
            ((List<string>)grid.Data["Matrix"]).GetRange(0, 12));
        Assert.Equal("H&amp#2", ((List<string>)grid.Data["Matrix"])[12]);
        Assert.False(grid.Data.ContainsKey("Metadata"));
        Assert.Equal("Heats", ((Dictionary<string, string>)grid.Data["Attributes"])["Title"]);

        WidgetInterface.ExcelChunk chunk = grid.GetExcelChunk(Stream(grid), "en-US");
        Assert.Contains("<Style ss:ID=\"IndustrialGrid.DCS\" >", chunk.Style);
        // Traced from the expected XML: the !nx column is left out, which leaves five Column
        // elements of width 60. Temp@Min and Temp@Max share one "Temp" header cell with
        // MergeAcross 1, and a second header row holds Min and Max. The other headers take
        // MergeDown 1. Row 1 uses the DI styles and row 2 the DP styles. "1,580" stays a String
        // while "1520.5" becomes a Number. "1575!ft!GreenNoClick" becomes Number 1575 in style
        // DCS. Dates are rewritten by the Layout format, so "2026-12-25" becomes "25/12/2026
        // 00:00".
        Assert.Equal("<Table><Column ss:Width=\"60\"></Column><Column ss:Width=\"60\"></Column><Column ss:Width=\"60\"></Column><Column ss:Width=\"60\"></Column><Column ss:Width=\"60\"></Column>"
            + "<Row><Cell ss:StyleID=\"IndustrialGrid.DH\" ss:Index=\"1\" ss:MergeDown=\"1\"><Data ss:Type=\"String\">Heat &amp; Co</Data></Cell>"
            + "<Cell ss:StyleID=\"IndustrialGrid.DH\" ss:Index=\"2\" ss:MergeAcross=\"1\"><Data ss:Type=\"String\">Temp</Data></Cell>"
            + "<Cell ss:StyleID=\"IndustrialGrid.DH\" ss:Index=\"4\" ss:MergeDown=\"1\"><Data ss:Type=\"String\">Start</Data></Cell>"
            + "<Cell ss:StyleID=\"IndustrialGrid.DH\" ss:Index=\"5\" ss:MergeDown=\"1\"><Data ss:Type=\"String\">Weight</Data></Cell></Row>"
            + "<Row><Cell ss:Index=\"2\" ss:StyleID=\"IndustrialGrid.DH\"><Data ss:Type=\"String\">Min</Data></Cell><Cell ss:Index=\"3\" ss:StyleID=\"IndustrialGrid.DH\"><Data ss:Type=\"String\">Max</Data></Cell></Row>"
            + "<Row><Cell ss:StyleID=\"IndustrialGrid.DIAL\"><Data ss:Type=\"String\">H1&lt;b&gt; &amp; A</Data></Cell><Cell ss:StyleID=\"IndustrialGrid.DIAR\"><Data ss:Type=\"Number\">1520.5</Data></Cell>"
            + "<Cell ss:StyleID=\"IndustrialGrid.DIAR\"><Data ss:Type=\"String\">1,580</Data></Cell><Cell ss:StyleID=\"IndustrialGrid.DID\"><Data ss:Type=\"String\">24/12/2026 08:00</Data></Cell>"
            + "<Cell ss:StyleID=\"IndustrialGrid.DH\"><Data ss:Type=\"Number\">1.5</Data></Cell></Row>"
            + "<Row><Cell ss:StyleID=\"IndustrialGrid.DPAL\"><Data ss:Type=\"String\">H&amp;#2</Data></Cell><Cell ss:StyleID=\"IndustrialGrid.DPAR\"><Data ss:Type=\"Number\">1510</Data></Cell>"
            + "<Cell ss:StyleID=\"IndustrialGrid.DCS\"><Data ss:Type=\"Number\">1575</Data></Cell><Cell ss:StyleID=\"IndustrialGrid.DPD\"><Data ss:Type=\"String\">25/12/2026 00:00</Data></Cell>"
            + "<Cell ss:StyleID=\"IndustrialGrid.DH\"><Data ss:Type=\"Number\">2.25</Data></Cell></Row></Table>", chunk.Workbook);
    }

    [Fact]
    public void GridTakesTablesByPositionWithoutAMapAndReportsBadOnes()
    {
        // Without a Map the tables are taken by position as matrix, metadata and options, and Data
        // keeps that key order.
        var grid = new IndustrialGrid(DS(T("Matrix", "A", R(1)), T("Meta", "Column", R("A")), T("Options", "Name,Value")));
        Assert.Equal(new[] { "Columns", "Matrix", "Metadata", "Attributes" }, new List<string>(grid.Data.Keys));
        // An empty DataSet leaves Data null for the grid, unlike IndustrialChart, whose Data is an
        // empty collection.
        Assert.Null(new IndustrialGrid(new DataSet()).Data);
        // A repeated Options Name fails in the constructor with a plain Exception that carries the
        // dictionary's duplicate-key message.
        Assert.Equal("An item with the same key has already been added. Key: Title",
            Assert.Throws<Exception>(() => new IndustrialGrid(DS(T("Matrix", "A"), T("M", "B"), T("Options", "Name,Value", R("Title", "a"), R("Title", "b"))))).Message);
        // A grid with no data exports a null Workbook instead of throwing, while JSON that is not
        // a grid throws.
        Assert.Null(new IndustrialGrid().GetExcelChunk(Stream(new IndustrialGrid())).Workbook);
        Assert.StartsWith("Couldn't get proper data to create ExcelChunk.", Assert.Throws<Exception>(() => new IndustrialGrid().GetExcelChunk(Stream("not a grid"))).Message);
        // "Type" has no colon, yet the grid is still built. The failure only comes at export.
        var badLayout = new IndustrialGrid(Grid(T("Matrix", "A", R("1")), T("Options", "Name,Value"), T("Layout", "Name,Value", R("DefaultColumn", "Type"))));
        Assert.StartsWith("Couldn't get proper data to create ExcelChunk.", Assert.Throws<Exception>(() => badLayout.GetExcelChunk(Stream(badLayout))).Message);
    }

    /// <summary>
    /// A five-table chart view whose Options table is supplied by the caller. Variable 3 is digital
    /// and open from T0 to T0+2 minutes. Variable 2 has only a min and max band, and two events
    /// share the 8:01 reading.
    /// </summary>
    static DataSet Chart(DataTable options) => DS(
        T("Map", "TableIndex,Name", R(1, "Options"), R(2, "Variables"), R(3, "AnalogValues"), R(4, "DigitalValues"), R(5, "Events")),
        options,
        T("Variables", "ID,Name,IsDigital,Mode,LineColor", R(1, "Temperature", false, "Curve", "#f00"), R(2, "Band", false, "Cloud", "#00f"), R(3, "Door", true, "Curve", "#0f0")),
        T("AnalogValues", "ID,XValue,YValue,YMinValue,YMaxValue",
            R(1, T0, 1520.5, DBNull.Value, DBNull.Value), R(1, T0.AddMinutes(1), 1525.0, DBNull.Value, DBNull.Value), R(2, T0.AddMinutes(2), DBNull.Value, 1500.0, 1540.0)),
        T("DigitalValues", "ID,Start,End,Description", R(3, T0, T0.AddMinutes(2), "Open")),
        T("Events", "XValue,EventType,Description", R(T0.AddMinutes(1), "Alarm", "Hot"), R(T0.AddMinutes(1), "Info", "Sample")));

    /// <summary>
    /// The argument becomes the AxisXIsTime option's value, so a test can pass a bool or text that
    /// is not one.
    /// </summary>
    static DataTable ChartOptions(object axisXIsTime) => T("Options", "Name,IndustrialChart.Value", R("AxisXIsTime", axisXIsTime));

    [Fact]
    public void ChartStoresTheListedTablesAndExportsThemWithTranslatedHeaders()
    {
        // In Data, times become "yyyy/MM/dd HH:mm:ss.fff" text. A null Number means the view
        // reported no error.
        var chart = (IndustrialChart)new IndustrialChart().GenerateResponse(Chart(ChartOptions(true)), "es-ES");
        Assert.Equal(new[] { "Options", "Variables", "AnalogValues", "DigitalValues", "Events" }, new List<string>(chart.Data.Keys));
        Assert.Equal("2026/12/24 08:01:00.000", chart.Data["AnalogValues"][1]["XValue"]);
        Assert.Equal("2026/12/24 08:02:00.000", chart.Data["DigitalValues"][0]["End"]);
        Assert.Null(chart.Number);

        string Export(string language) => new IndustrialChart().GetExcelChunk(Stream(chart), language).Workbook;
        string english = Export("en-US");
        // One expected Excel row: an X cell, the Temperature cell, the Band's min and max cells,
        // the Door cell and the joined events.
        string Row(string time, string temperature, string min, string max, string door, string events) =>
            "<Row><Cell ss:StyleID=\"IndustrialChart.AxisX\"><Data ss:Type=\"String\">" + time + "</Data></Cell>" + temperature
            + "<Cell ss:StyleID=\"IndustrialChart.Value\">" + min + "</Cell><Cell ss:StyleID=\"IndustrialChart.Value\">" + max + "</Cell>" + door
            + "<Cell ss:StyleID=\"IndustrialChart.Event\"><Data ss:Type=\"String\">" + events + "</Data></Cell></Row>";
        const string empty = "<Data ss:Type=\"String\"></Data>";
        string value(string v) => "<Cell ss:StyleID=\"IndustrialChart.Value\"><Data ss:Type=\"Number\">" + v + "</Data></Cell>";
        string on = "<Cell ss:StyleID=\"IndustrialChart.3\"><Data ss:Type=\"String\">Open</Data></Cell>";
        string off = "<Cell ss:StyleID=\"IndustrialChart.DigitalOff\"><Data ss:Type=\"String\">0</Data></Cell>";
        // Traced: events at the same X are joined with ", ", as in "Hot, Sample". At T0+2 the door
        // shows off with "0", so the digital interval does not cover its own End. There the band
        // gives 1500 and 1540, while Temperature gives an empty Value cell.
        Assert.EndsWith("<Row></Row>"
            + Row(T0.ToString(), value("1520.5"), empty, empty, on, "")
            + Row(T0.AddMinutes(1).ToString(), value("1525"), empty, empty, on, "Hot, Sample")
            + Row(T0.AddMinutes(2).ToString(), "<Cell ss:StyleID=\"IndustrialChart.Value\">" + empty + "</Cell>",
                "<Data ss:Type=\"Number\">1500</Data>", "<Data ss:Type=\"Number\">1540</Data>", off, "") + "</Table>", english);
        Assert.Contains(">Time</Data>", english);
        Assert.Contains(">Events</Data>", english);
        // Only header text depends on the language. An unknown language such as fr-FR leaves the
        // raw keys Chart.AxisX and Chart.Events, as Translate.Value does when no text is found,
        // and no language at all gives the English headers.
        Assert.Equal(english.Replace(">Time<", ">Tiempo<").Replace(">Events<", ">Eventos<"), Export("es-ES"));
        Assert.Equal(english, new IndustrialChart().GetExcelChunk(Stream(chart)).Workbook);
        Assert.Equal(english.Replace(">Time<", ">Chart.AxisX<").Replace(">Events<", ">Chart.Events<"), Export("fr-FR"));
    }

    [Fact]
    public void ChartFallsBackToNumbersAndReportsViewsWithoutVariables()
    {
        // "yes" is not a bool, so the Options table is left out of Data instead of failing the
        // chart.
        var chart = new IndustrialChart(Chart(ChartOptions("yes")));
        Assert.False(chart.Data.ContainsKey("Options"));
        var milliseconds = new IndustrialChart(DS(T("Map", "TableIndex,Name", R(1, "Options"), R(2, "Variables"), R(3, "AnalogValues"), R(4, "DigitalValues")),
            ChartOptions(true), T("Variables", "ID,Name,IsDigital,Mode", R(1, "T", false, "Curve")), T("AnalogValues", "ID,XValue,YValue", R(1, 1000m, 2.0)),
            T("DigitalValues", "ID,Start,End,Description", R(1, 1000m, 2000m, "On"))));
        // With AxisXIsTime true, a numeric X is read as milliseconds. Traced: 1000 ms × 10,000
        // ticks per ms gives 10,000,000 ticks.
        Assert.Equal(new DateTime(10000000), milliseconds.Data["AnalogValues"][0]["XValue"]);
        Assert.Equal(new DateTime(20000000), milliseconds.Data["DigitalValues"][0]["End"]);
        // X 100 to 120 fill every shifted key of the second reading at 100, which is dropped; the reading at 500 is not.
        object[][] analogs = new[] { R(1, 1234.0, 2.0), R(1, 7.5, 1.0) }.Concat(Enumerable.Range(100, 21).Select(x => R(1, (double)x, 3.0)))
            .Concat(new[] { R(1, 100.0, 4.0), R(1, 500.0, 5.0) }).ToArray();
        // With no Options table the X axis stays numeric. The distinct X values are 7.5, 100 to
        // 120 (21 values), 500 and 1234, which makes the 24 AxisX rows counted below.
        DataSet numeric = DS(T("Map", "TableIndex,Name", R(1, "Variables"), R(2, "AnalogValues"), R(3, "DigitalValues"), R(4, "Events")),
            T("Variables", "ID,Name,IsDigital,Mode", R(1, "T", false, "Curve"), R(2, "Door & <gate>", true, "Curve")), T("AnalogValues", "ID,XValue,YValue", analogs),
            T("DigitalValues", "ID,Start,End,Description", R(2, 7.5, 1234.0, "Open & shut")), T("Events", "XValue,EventType,Description", R(7.5, "Alarm", "<Hot>")));
        string workbook = new IndustrialChart().GetExcelChunk(Stream(new IndustrialChart(numeric))).Workbook;
        string row(string x, string value, string door, string events) => "<Row><Cell ss:StyleID=\"IndustrialChart.AxisX\"><Data ss:Type=\"Number\">" + x
            + "</Data></Cell><Cell ss:StyleID=\"IndustrialChart.Value\"><Data ss:Type=\"Number\">" + value + "</Data></Cell>" + door
            + "<Cell ss:StyleID=\"IndustrialChart.Event\"><Data ss:Type=\"String\">" + events + "</Data></Cell></Row>";
        // X is written with at least three integer digits and one decimal: 7.5 becomes "007.5" and
        // 500 becomes "500.0". Names, descriptions and events are XML-escaped. Of the rows
        // checked, only the one at 7.5 shows the door on.
        Assert.Contains(row("007.5", "1", "<Cell ss:StyleID=\"IndustrialChart.DigitalOn\"><Data ss:Type=\"String\">Open &amp; shut</Data></Cell>", "&lt;Hot&gt;"), workbook);
        string off = "<Cell ss:StyleID=\"IndustrialChart.DigitalOff\"><Data ss:Type=\"String\">0</Data></Cell>";
        Assert.Contains(row("1234.0", "2", off, ""), workbook);
        Assert.Contains(row("500.0", "5", off, ""), workbook);
        Assert.Contains(">Door &amp; &lt;gate&gt;</Data>", workbook);
        Assert.Equal(24, workbook.Split(new[] { "IndustrialChart.AxisX" }, StringSplitOptions.None).Length - 1);

        // The Map lists Options but no Variables, so the chart reports the Map's ErrorNumber and
        // Message with ErrorType "Invalid Variables" and leaves Data null.
        var noVariables = new IndustrialChart(DS(T("Map", "TableIndex,Name,ErrorNumber,Message", R(1, "Options", 7, "Nothing to show")), T("Options", "Name")));
        Assert.Null(noVariables.Data);
        Assert.Equal(7, noVariables.Number);
        Assert.Equal("Invalid Variables", noVariables.ErrorType);
        Assert.Equal("Nothing to show", noVariables.Message);
        // A Map with no rows gives Number -99.
        Assert.Equal(-99, new IndustrialChart(DS(T("Map", "TableIndex,Name"))).Number);
        Assert.Empty(new IndustrialChart(new DataSet()).Data);
        // A chart that holds only an error still exports, as an empty table.
        Assert.Equal("<Table></Table>", new IndustrialChart().GetExcelChunk(Stream(noVariables)).Workbook);
    }

    [Fact]
    public void ChartXYPivotsNumericReadingsIntoExcelRows()
    {
        // The Map lists Variables first, yet Data keys come out in the fixed order checked below.
        // The option name is lowercase here. AnalogValues ID 3 has no variable, so its X of 20
        // adds no row to the export.
        DataSet ds = DS(T("Map", "TableIndex,Name", R(1, "Variables"), R(2, "AnalogValues"), R(3, "Options"), R(4, "DigitalValues"), R(5, "Events")),
            T("Variables", "ID,Name,IsDigital", R(1, "Temperature", false), R(2, "Pressure", false), R(4, "Valve", true)),
            T("AnalogValues", "ID,XValue,YValue", R(1, 5.0, 1520.5), R(2, 5.0, 1.2), R(1, 12.5, 1525.0), R(3, 20.0, 9.0)),
            T("Options", "Name,IndustrialChart.Value", R("axisxistime", false)),
            T("DigitalValues", "ID,Start,End,Description", R(4, 5.0, 12.5, "Open")), T("Events", "XValue,EventType,Description", R(12.5, "Tap", "Tapped")));
        var chart = (IndustrialChartXY)new IndustrialChartXY().GenerateResponse(ds, "en-US");
        Assert.Equal(new[] { "Options", "Variables", "AnalogValues", "DigitalValues", "Events" }, new List<string>(chart.Data.Keys));
        string workbook = new IndustrialChartXY().GetExcelChunk(Stream(chart), "en-US").Workbook;
        string cell(string style, string type, string v) => "<Cell ss:StyleID=\"IndustrialChart." + style + "\"><Data ss:Type=\"" + type + "\">" + v + "</Data></Cell>";
        // Traced: at 5.0 both analogs have values and the valve is on with "Open". At 12.5
        // Pressure has no reading and gets an empty String cell, and the valve is off with empty
        // text, where IndustrialChart writes "0".
        Assert.EndsWith("<Row></Row><Row>" + cell("AxisX", "Number", "005.0") + cell("Value", "Number", "1520.5") + cell("Value", "Number", "1.2")
            + cell("DigitalOn", "String", "Open") + cell("Event", "String", "")
            + "</Row><Row>" + cell("AxisX", "Number", "012.5") + cell("Value", "Number", "1525") + cell("Value", "String", "")
            + cell("DigitalOff", "String", "") + cell("Event", "String", "Tapped") + "</Row></Table>", workbook);
        // Milliseconds on the default time axis, and variables without IsDigital.
        var milliseconds = new IndustrialChartXY(DS(T("Map", "TableIndex,Name", R(1, "Variables"), R(2, "AnalogValues")),
            T("Variables", "ID,Name", R(1, "T")), T("AnalogValues", "ID,XValue,YValue", R(1, 1000m, 2.0))));
        // Unlike IndustrialChart, the XY chart turns the milliseconds to local time.
        Assert.Equal(new DateTime(10000000).ToLocalTime(), milliseconds.Data["AnalogValues"][0]["XValue"]);
        Assert.EndsWith(cell("Value", "Number", "2") + "</Row></Table>", new IndustrialChartXY().GetExcelChunk(Stream(milliseconds)).Workbook);
        // Input that has no tables, or JSON that is not a chart, is checked the same way as for
        // the grid.
        Assert.Empty(new IndustrialChartXY(new DataSet()).Data);
        Assert.StartsWith("Couldn't get proper data", Assert.Throws<Exception>(() => new IndustrialChartXY().GetExcelChunk(Stream("[]"))).Message);
    }
}
