/*
 * Checks with xUnit facts how four data widgets turn a data set into a response: the slick grid,
 * the tree, the form group and the drop-down picker. The slick grid makes a text matrix and
 * metadata. The tree returns a node or category list chosen by an operation name. The form group
 * makes one widget per column, each with its mode. The picker reads each picker with its option
 * table. Each widget is built through GenerateResponse, whose result is cast back to the widget
 * type, or through a constructor taking the data set. The failing cases fix the exception type or
 * exact message each path gives.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DALServiceData;
using IndustrialDashboard;
using IndustrialDashboard.AuxClasses;
using Xunit;
using static TestData;

public class DataWidgetTests
{
    [Fact]
    public void SlickGridTurnsTheFirstTableIntoATextMatrixAndTheSecondIntoMetadata()
    {
        // The first table's header " Heat " has padding. Its row holds an ampersand, a date, a
        // bool and a DBNull, so each gets converted under the es-ES culture.
        var grid = (IndustrialSlickGrid)new IndustrialSlickGrid().GenerateResponse(DS(
            T("Grid", " Heat ,Weight,Start,Active,Count", R("A&#1", 1.5, new DateTime(2026, 12, 24, 13, 5, 0), true, DBNull.Value)),
            T("Meta", "Column", R("Heat"))), "es-ES");
        Assert.Equal(5, grid.columns);
        // The matrix is flattened row by row: 5 trimmed headers, then 5 data cells. "&" becomes
        // "&amp". The date uses slashes even under es-ES, true gives "True" and DBNull gives null.
        Assert.Equal(new[] { "Heat", "Weight", "Start", "Active", "Count", "A&amp#1", "1.5", "2026/12/24 13:05:00", "True", null }, System.Linq.Enumerable.Cast<string>(grid.matrix));
        // string, double, DateTime and bool map to nvarchar, float, datetime and bit. The Count
        // column, holding only DBNull, also reports nvarchar.
        Assert.Equal(new[] { "nvarchar", "float", "datetime", "bit", "nvarchar" }, grid.dataTypesArray);
        // Each row of the second table becomes one metadata entry, keyed by column name.
        Assert.Equal("Heat", grid.metadata[0]["Column"]);
    }

    [Fact]
    public void SlickGridRejectsMissingData()
    {
        // A null data set raises a UserException whose message carries an "Exception: " prefix.
        Assert.Equal("Exception: The data set is null", Assert.Throws<UserException>(() => new IndustrialSlickGrid().GenerateResponse(null)).Message);
        Assert.Equal("Exception: The data table has no tables columns or tables rows",
            Assert.Throws<UserException>(() => new IndustrialSlickGrid(DS(new DataTable()))).Message);
        // A header with no rows is accepted. The matrix holds only the header row, and with no
        // second table the metadata stays null.
        var headerOnly = new IndustrialSlickGrid(DS(T("Grid", "A,B")));
        Assert.Equal(new[] { "A", "B" }, System.Linq.Enumerable.Cast<string>(headerOnly.matrix));
        Assert.Null(headerOnly.metadata);
    }

    /// <summary>
    /// The first row has a DBNull parent and padded text. The second has a DBNull NodeID and is
    /// expected to be dropped. The third leaves ChildrenActive, LastUpdated, isActive and
    /// CategoryID as DBNull.
    /// </summary>
    static readonly DataTable Nodes = T("Nodes", "NodeID,ParentID,Description,Color,ChildrenActive,LastUpdated,Code,isActive,CategoryID",
        R(2, DBNull.Value, " Melt ", "red", 3, "yesterday", "MS ", true, 7), R(DBNull.Value, 1, "dropped", "", 0, "", "", false, 0), R(3, 2, "LF", "blue", DBNull.Value, DBNull.Value, "LF", DBNull.Value, DBNull.Value));

    [Fact]
    public void TreeAnswersEachOperationWithItsList()
    {
        var tree = new IndustrialTree();
        // The operation comes from the later row, not the leading TreeAddNode row, as the
        // differing results below show. Copy() is needed because a DataTable can belong to only
        // one DataSet, and Nodes is shared.
        object Call(string type, DataTable rows) => tree.GenerateResponse(DS(T("Type", "ObjectType", R("TreeAddNode"), R(type)), rows.Copy()));
        // The name matches without regard to case. A DBNull ParentID becomes 0, text is trimmed
        // and ChildrenActive becomes ChildrenCount. A DBNull isActive gives false, LastUpdated
        // gives null and CategoryID gives 0.
        Assert.Equal("[{\"ID\":2,\"ParentID\":0,\"Code\":\"MS\",\"Description\":\"Melt\",\"Color\":\"red\",\"isActive\":true,\"ChildrenCount\":3,\"LastUpdated\":\"yesterday\",\"CategoryID\":7},"
            + "{\"ID\":3,\"ParentID\":2,\"Code\":\"LF\",\"Description\":\"LF\",\"Color\":\"blue\",\"isActive\":false,\"ChildrenCount\":0,\"LastUpdated\":null,\"CategoryID\":0}]",
            Json(Call("treegetnodechildren", Nodes)));
        Assert.Equal(Json(Call("TreeGetNodeChildren", Nodes)), Json(Call("TreeSelectLastUpdated", Nodes)));
        // Only the row with a NodeID survives.
        Assert.Equal("[{\"NodeID\":4}]", Json(Call("TreeAddNode", T("New", "NodeID", R(4), R(DBNull.Value)))));
        // Name and Description are trimmed, and the row with a DBNull CategoryID is dropped.
        Assert.Equal("[{\"CategoryID\":7,\"Name\":\"Melt\",\"Description\":\"Melting\",\"Color\":\"red\"}]",
            Json(Call("TreeGetNodesCategories", T("Categories", "CategoryID,Name,Description,Color", R(7, " Melt", "Melting ", "red"), R(DBNull.Value, "x", "", "")))));
    }

    [Fact]
    public void TreeThrowsOnBadTablesAndAMissingObjectType()
    {
        // An unknown operation yields a tree with an empty Nodes list rather than an error.
        var empty = (IndustrialTree)new IndustrialTree().GenerateResponse(DS(T("Type", "ObjectType", R("Other"))));
        Assert.Empty(empty.Nodes);
        // A known operation without its data table gives an unwrapped IndexOutOfRangeException.
        Assert.Throws<IndexOutOfRangeException>(() => new IndustrialTree().GenerateResponse(DS(T("Type", "ObjectType", R("TreeGetNodeChildren")))));
        Assert.Throws<ArgumentException>(() => new IndustrialTree().GenerateResponse(DS(T("Type", "ObjectType", R("TreeGetNodesCategories")), T("C", "CategoryID", R(1)))));
        // "yes" does not parse as a boolean for isActive.
        Assert.Throws<FormatException>(() => new IndustrialTree().GenerateResponse(DS(T("Type", "ObjectType", R("TreeGetNodeChildren")),
            T("Nodes", "NodeID,ParentID,Description,Color,ChildrenActive,LastUpdated,Code,isActive,CategoryID", R(2, 1, "Melt", "red", 3, "now", "MS", "yes", 7)))));
        // A first table without an ObjectType column fails.
        Assert.Throws<ArgumentException>(() => new IndustrialTree().GenerateResponse(DS(T("Type", "Kind", R("TreeAddNode")))));
        Assert.Null(new IndustrialTree().GetExcelChunk(System.IO.Stream.Null, "en-US").Workbook);
    }

    static DataTable FormMetadata(params object[][] rows) => T("Metadata", "NAME,TABLEINDEX", rows);

    [Fact]
    public void FormGroupMakesOneWidgetPerColumnWithItsMode()
    {
        // WIDGETS sits at index 1 and MODE at index 2. The column names and the mode entry are
        // padded and mixed case.
        var form = (FormGroup)new FormGroup().GenerateResponse(DS(FormMetadata(R("WIDGETS", 1), R("MODE", 2)),
            T("Widgets", "Pressure, temperature ", R(1.2, 1530)), T("Mode", "Name", R(" pressure "))));
        // Keys are trimmed and upper-cased. PRESSURE, listed in the mode table, gets ModeAuto
        // false, while TEMPERATURE, not listed, gets true.
        Assert.Equal("{\"PRESSURE\":{\"ModeAuto\":false,\"Name\":\"PRESSURE\",\"Value\":1.2},\"TEMPERATURE\":{\"ModeAuto\":true,\"Name\":\"TEMPERATURE\",\"Value\":1530}}", Json(form.WidgetsColletion));
    }

    [Fact]
    public void FormGroupWrapsEveryFailure()
    {
        UserException Fill(DataSet ds) => Assert.Throws<UserException>(() => new FormGroup(ds, "en-US"));
        // The null-set message sits two exceptions deep.
        Assert.Equal("The data set is null", Fill(null).InnerException.InnerException.Message);
        // With no MODE entry in the metadata, a KeyNotFoundException is the direct inner
        // exception.
        Assert.IsType<KeyNotFoundException>(Fill(DS(FormMetadata(R("WIDGETS", 1)), T("W", "A", R(1)))).InnerException);
        Assert.Equal("The \"WIDGETS\" table is empty", Fill(DS(FormMetadata(R("WIDGETS", 1), R("MODE", 1)), T("W", "A"))).InnerException.Message);
        // The columns "a" and "A " both become A after trimming and upper-casing.
        Assert.StartsWith("The \"WIDGETS\" table data's format", Fill(DS(FormMetadata(R("WIDGETS", 1), R("MODE", 2)), T("W", "a,A ", R(1, 2)), T("M", "N"))).InnerException.Message);
        // A TABLEINDEX given as a long, not an int, ends in an InvalidCastException.
        Assert.IsType<InvalidCastException>(Fill(DS(FormMetadata(R("WIDGETS", 1L)), T("W", "A", R(1)))).InnerException.InnerException);
    }

    static DataTable Options(params object[][] rows) => T("", "value,legend,defaultSelected,parentValue", rows);

    [Fact]
    public void DropDownPickerReadsEachPickerWithItsOptionTable()
    {
        // Option tables follow the meta table in picker order. Attrib is either padded JSON or the
        // "@key:value" list form.
        var picker = (DropDownPicker)new DropDownPicker().GenerateResponse(DS(T("Meta", "PickerID,Title,Name,Type,ParentID,Attrib",
                R(1, "Line", "line", "{\"kind\":\"single\"}", 0, " {\"width\":120} "), R(2, "Shift", "shift", "{}", 1, "@@model:shift,@time:10:30")),
            Options(R(1, "EAF", 1, DBNull.Value)), Options(R(DBNull.Value, "Night", "0", "2"))));
        // The padded JSON is parsed. "@@model:shift,@time:10:30" splits at commas and drops the
        // leading @ marks. Each part splits at its first colon, so time keeps "10:30". The string
        // "0" and "2" become numbers, and a DBNull value becomes null.
        Assert.Equal("[{\"id\":1,\"title\":\"Line\",\"name\":\"line\",\"typesList\":{\"kind\":\"single\"},\"legend\":null,\"parentID\":0,\"Attrib\":{\"width\":120},"
            + "\"options\":[{\"value\":1,\"legend\":\"EAF\",\"defaultSelected\":1,\"parentValue\":null}]},"
            + "{\"id\":2,\"title\":\"Shift\",\"name\":\"shift\",\"typesList\":{},\"legend\":null,\"parentID\":1,\"Attrib\":{\"model\":\"shift\",\"time\":\"10:30\"},"
            + "\"options\":[{\"value\":null,\"legend\":\"Night\",\"defaultSelected\":0,\"parentValue\":2}]}]", Json(picker.pickerList));
        // Text without the @ form gives no attributes.
        Assert.Empty(picker.ParseAttributes("plain text"));
    }

    [Fact]
    public void DropDownPickerRejectsBadMetadataAndOptions()
    {
        // Record.Exception captures any exception type, so only messages are compared.
        Exception Call(DataSet ds) => Record.Exception(() => new DropDownPicker().GenerateResponse(ds));
        DataTable Meta(object id, string attrib = "") => T("Meta", "PickerID,Title,Name,Type,ParentID,Attrib", R(id, "T", "n", "{}", 0, attrib));
        Assert.Equal("The data set is null", Call(null).Message);
        Assert.Equal("The dbo's data has no data tables", Call(new DataSet()).Message);
        Assert.Equal("The meta data table has no tables rows", Call(DS(T("Meta", "PickerID"))).Message);
        // "ID: 0" is the picker's position, not its PickerID of 1.
        Assert.Equal("The picker's data tables (ID: 0) is null or empty", Call(DS(Meta(1), Options())).Message);
        // A PickerID of "one" is not numeric.
        Assert.StartsWith("The meta data table is not formatted well", Call(DS(Meta("one"), Options(R(1, "a", 0, 0)))).Message);
        Assert.StartsWith("The meta data table data's format", Call(DS(T("Meta", "PickerID", R(1)), Options(R(1, "a", 0, 0)))).Message);
        Assert.StartsWith("Problems building the picker (ID: \"0\").  Error: Incorrect option's data format.", Call(DS(Meta(1), Options(R("x", "a", 0, 0)))).Message);
        // A DBNull defaultSelected fails inside the option build.
        Assert.StartsWith("Problems building the picker (ID: \"0\").  Error: Problems building", Call(DS(Meta(1), Options(R(1, "a", DBNull.Value, 0)))).Message);
        Assert.StartsWith("Problems building the picker (ID: \"0\").  Error: Some data", Call(DS(Meta(1), T("Options", "value,legend", R(1, "a")))).Message);
        // "junk" has no @ and no colon after a valid "@a:1".
        Assert.StartsWith("Problems building the Picker's attributes.", Call(DS(Meta(1, "@a:1,junk"), Options(R(1, "a", 0, 0)))).Message);
    }
}
