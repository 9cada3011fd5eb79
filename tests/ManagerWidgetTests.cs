/*
 * Checks the five map managers through IWidget: areas, readers, pictures, ladles and labels. Each
 * manager takes an operation name and a rows table and builds one object per row. Fixed columns
 * such as Name, X and Y become properties. The other columns land in Attributes or Data, depending
 * on the manager. Bad requests come back as null or as an ErrorStruct holding the exception
 * message rather than throwing. GetExcelChunk throws for every manager.
 */
using System;
using System.Data;
using DALServiceData;
using IndustrialDashboard;
using WidgetInterface;
using Xunit;
using static TestData;

public class ManagerWidgetTests
{
    [Fact]
    public void AreasManagerSortsColumnsIntoGeometryAttributesAndData()
    {
        IWidget widget = new AreasManager();
        // The lower-case operation name is accepted, and the es-ES culture does not alter 1.5.
        object response = widget.GenerateResponse(Request("getareas",
            T("Areas", "name,X,Y,Width,Height,BorderColor,Status", R("Furnace", 1.5, 2, 10, 5, "#f00", DBNull.Value))), "es-ES");
        // The lower-case "name" column maps to Name. BorderColor goes to Attributes, and a DBNull
        // Status becomes "" under Data.
        Assert.Equal("[{\"Name\":\"Furnace\",\"X\":1.5,\"Y\":2,\"Width\":10,\"Height\":5,\"Attributes\":{\"BorderColor\":\"#f00\"},\"Data\":{\"Status\":\"\"}}]", Json(response));
    }

    [Fact]
    public void ReadersManagerKeepsRadiusAsAttribute()
    {
        IWidget widget = new ReadersManager();
        // Radius stays the string "4" in Attributes, and Battery goes to Data.
        object response = widget.GenerateResponse(Request("GETREADERS", T("Readers", "Name,X,Y,Radius,Battery", R("R1", 1, 2, "4", "90%"))));
        Assert.Equal("[{\"Name\":\"R1\",\"X\":1,\"Y\":2,\"Attributes\":{\"Radius\":\"4\"},\"Data\":{\"Battery\":\"90%\"}}]", Json(response));
    }

    [Fact]
    public void PicturesManagerBuildsOnePicturePerRow()
    {
        // With a null culture, the string ID "2" still converts to 2.
        object response = new PicturesManager().GenerateResponse(Request("Pictures",
            T("Pictures", "ID,Name,X,Y,Url", R(1, "Crane", 5, 6, "crane.png"), R("2", "Ladle", 7, 8, "ladle.png"))), null);
        Assert.Equal("[{\"ID\":1,\"Name\":\"Crane\",\"X\":5,\"Y\":6,\"Attributes\":{\"Url\":\"crane.png\"}},"
            + "{\"ID\":2,\"Name\":\"Ladle\",\"X\":7,\"Y\":8,\"Attributes\":{\"Url\":\"ladle.png\"}}]", Json(response));
    }

    [Fact]
    public void LadlesManagerReadsNullableDestinations()
    {
        object response = new LadlesManager().GenerateResponse(Request("GetLadles",
            T("Ladles", "Name,X,Y,Action,SignalStrength,XDest,YDest,Steel", R("L1", 1, 2, "Move", 0.8, DBNull.Value, 20.0, "A36"))), "en-US");
        // A DBNull XDest gives null and 20.0 gives 20. Ladles carry Data but no Attributes.
        Assert.Equal("[{\"Name\":\"L1\",\"X\":1,\"Y\":2,\"Action\":\"Move\",\"SignalStrength\":0.8,\"XDest\":null,\"YDest\":20,\"Data\":{\"Steel\":\"A36\"}}]", Json(response));
    }

    [Fact]
    public void LabelsManagerBuildsLabels()
    {
        object response = new LabelsManager().GenerateResponse(Request("labels", T("Labels", "ID,Name,X,Y,Color", R(1, "Heat 101", 1, 1, "red"))));
        Assert.Equal("[{\"ID\":1,\"Name\":\"Heat 101\",\"X\":1,\"Y\":1,\"Attributes\":{\"Color\":\"red\"}}]", Json(response));
    }

    /// <summary>
    /// One instance of each manager feeds the theory.
    /// </summary>
    public static TheoryData<IWidget> Managers => new TheoryData<IWidget> { new AreasManager(), new ReadersManager(), new PicturesManager(), new LadlesManager(), new LabelsManager() };

    [Theory, MemberData(nameof(Managers))]
    public void ManagersAnswerBadRequestsWithNullOrAnError(IWidget widget)
    {
        Assert.Null(widget.GenerateResponse(null));
        // A header without a rows table gives null.
        Assert.Null(widget.GenerateResponse(DS(T("Header", "TableName", R("GETAREAS")))));
        Assert.Null(widget.GenerateResponse(Request("Unknown", T("Rows", "Name", R("x")))));
        // A header table with no rows returns an ErrorStruct carrying the DataTable row-access
        // message.
        var noRows = (ErrorStruct)widget.GenerateResponse(DS(T("Header", "TableName"), T("Rows", "Name")), "en-US");
        Assert.Equal("There is no row at position 0.", noRows.Message);
        // Pictures and labels throw NotImplementedException, the others NotSupportedException.
        Assert.Throws(widget is PicturesManager || widget is LabelsManager ? typeof(NotImplementedException) : typeof(NotSupportedException),
            () => widget.GetExcelChunk(System.IO.Stream.Null, "en-US"));
    }

    [Fact]
    public void ManagersReturnAnErrorInsteadOfPartRowsWhenAValueDoesNotConvert()
    {
        // The first row converts but "left" does not, so the whole response must be an error
        // rather than one object.
        DataTable rows = T("Rows", "Name,X", R("ok", "1"), R("bad", "left"));
        foreach (var (widget, request) in new (IWidget, string)[] { (new AreasManager(), "GetAreas"), (new ReadersManager(), "GetReaders"),
            (new PicturesManager(), "Pictures"), (new LadlesManager(), "GetLadles"), (new LabelsManager(), "Labels") })
            Assert.Equal("Input string was not in a correct format.", ((ErrorStruct)widget.GenerateResponse(Request(request, rows.Copy()))).Message);
        // An int SignalStrength where a double is read gives a cast error.
        var cast = (ErrorStruct)new LadlesManager().GenerateResponse(Request("GetLadles", T("Ladles", "Name,SignalStrength", R("L1", 5))));
        Assert.Equal("Specified cast is not valid.", cast.Message);
    }
}
