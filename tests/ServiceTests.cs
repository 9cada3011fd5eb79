/*
 * Exercises the dashboard's response classes, the user property lookup and the logging helper
 * through their public entry points. The response tests build DataSets with the TestData helpers,
 * then compare JSON from the shared serializer against exact strings. The lookup tests start a
 * local TDS server on port 0 that answers from a users.txt file, and connect to whatever port it
 * reports. The logging test captures log4net events in memory. It resets the static Log settings
 * afterwards, because other tests share them.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using IndustrialDashboard;
using IndustrialDashboard.AuxClasses;
using LogHelper;
using Xunit;
using static TestData;

public class ServiceTests
{
    [Fact]
    public void DBDataSetListsColumnNamesAndCellsOfEveryTable()
    {
        // Each table becomes its column names plus one flat row-major Matrix. Two rows of two
        // columns give four cells, DBNull becomes null, and a table with no rows gives an empty
        // Matrix.
        var result = (DBDataSet)new DBDataSet().GenerateResponse(DS(T("Heats", "Heat,Weight", R("H1", 1.5), R("H2", DBNull.Value)), T("Lines", "Line")), "en-US");
        Assert.Equal("{\"Heats\":{\"ColumnsNamesList\":[\"Heat\",\"Weight\"],\"Matrix\":[\"H1\",1.5,\"H2\",null]},\"Lines\":{\"ColumnsNamesList\":[\"Line\"],\"Matrix\":[]}}", Json(result.Tables));
        Assert.Throws<NullReferenceException>(() => new DBDataSet().GenerateResponse(null));
    }

    [Fact]
    public void ResponseSimpleTakesTheLastRowAndKeepsValuesForNulls()
    {
        // Only the last row's values survive. Its null cells leave the Message and Data already
        // read from row 5, so the reply shows ID 7 with row 5's text.
        var response = (ResponseSimple)new ResponseSimple().GenerateResponse(DS(T("Reply", "ResponseID,Message,Data", R(5, "Saved", "view 42"), R(7, DBNull.Value, DBNull.Value))));
        Assert.Equal("{\"ResponseID\":7,\"Message\":\"Saved\",\"Data\":\"view 42\"}", Json(response));
        // A table with no rows leaves the defaults in place instead of failing.
        Assert.Equal("{\"ResponseID\":-1,\"Message\":\"Internal server error.\",\"Data\":null}", Json(new ResponseSimple(DS(T("Reply", "ResponseID,Message,Data")))));
        // Missing tables, tables without the Message and Data columns (whether ResponseID is long
        // or int) and a null DataSet all raise the same UserException text.
        foreach (DataSet bad in new[] { new DataSet(), DS(T("Reply", "ResponseID", R(1L))), DS(T("Reply", "ResponseID", R(1))), null })
            Assert.Equal("Problems filling the object.", Assert.Throws<UserException>(() => new ResponseSimple(bad, "en-US")).Message);
        Assert.Throws<NotImplementedException>(() => new ResponseSimple().GetExcelChunk(System.IO.Stream.Null));
    }

    /// <summary>
    /// Pooling is off, so each call opens its own connection, and the three-second timeout bounds
    /// the refused-connection test.
    /// </summary>
    static string Connection(int port) => "Data Source=127.0.0.1," + port + ";Initial Catalog=Plant;User ID=dashboard;Password=secret;Encrypt=false;Pooling=false;Connect Timeout=3";

    /// <summary>
    /// Renders each row of the first table as pipe-joined cells with DBNull as "null", so rows
    /// compare as plain strings.
    /// </summary>
    static string[] Rows(DataSet ds) => ds.Tables[0].Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray.Select(v => v == DBNull.Value ? "null" : v))).ToArray();

    [Fact]
    public void UserExtendedPropertiesReadsRolesAndTheirPropertiesFromTheServer()
    {
        using (var server = new SqlServerStandIn.TdsServer(0, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.txt")))
        {
            DataSet alice = UserExtendedProperties.UserExtendedProperties.GetUserExtendedProperties("alice", Connection(server.Port));
            Assert.Equal(new[] { "Name", "RoleName", "ExtendedPropertyName", "ExtendedPropertyValue" }, alice.Tables[0].Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { "Operators|Operators|Plant|North", "Operators|Operators|Shift|Morning", "Viewers|Viewers|Theme|Dark" }, Rows(alice));
            Assert.Equal(new[] { "Engineers|bob|Language|es-ES" }, Rows(UserExtendedProperties.UserExtendedProperties.GetUserExtendedProperties("bob", Connection(server.Port))));
            // A role without properties still yields a row, with nulls in the last three columns.
            Assert.Equal(new[] { "Guests|null|null|null" }, Rows(UserExtendedProperties.UserExtendedProperties.GetUserExtendedProperties("carol", Connection(server.Port))));
            // A null user name gives an empty table, not a null DataSet.
            Assert.Empty(Rows(UserExtendedProperties.UserExtendedProperties.GetUserExtendedProperties(null, Connection(server.Port))));
        }
    }

    [Fact]
    public void UserExtendedPropertiesReturnsNullWhenTheServerDoesNotAnswer()
    {
        // Takes a free port and releases it, so nothing is listening there when the lookup
        // connects.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Connection failures and malformed connection strings are reported as a null result
        // rather than an exception.
        Assert.Null(UserExtendedProperties.UserExtendedProperties.GetUserExtendedProperties("alice", Connection(port)));
        Assert.Null(UserExtendedProperties.UserExtendedProperties.GetUserExtendedProperties("alice", "not a connection string"));
    }

    [Fact]
    public void LogPadsTheAddressColumnAndTheCallingMethod()
    {
        var memory = new log4net.Appender.MemoryAppender();
        log4net.Config.BasicConfigurator.Configure(memory);
        try
        {
            Log.DisplayMethods = false;
            Log.IPLength = Log.eIPLength.IPv4;
            Log.Info("plain");
            Log.IPLength = Log.eIPLength.Mixed;
            Log.Warn("mixed");
            Log.Warn("warned", new Exception("late"));
            Log.DisplayMethods = true;
            Log.Error("with method", new Exception("boom"));
            string[] messages = memory.GetEvents().Select(e => e.RenderedMessage).ToArray();
            // With no request, the address is empty, and IPv4 mode pads it to 15 spaces, the
            // length of the longest dotted IPv4 address.
            Assert.Equal(new string(' ', 15) + " plain", messages[0]);
            Assert.Equal(" mixed", messages[1]);
            Assert.Equal(" warned Exception Message: late", messages[2]);
            // The method name is cut to 30 characters after "#" and runs straight into the
            // message.
            Assert.StartsWith(" #LogPadsTheAddressColumnAndTheC" + "with method \n\rException Message: boom", messages[3]);
            Assert.Equal(new[] { "", "" }, new[] { HostRequest.GetClientIPAddress(), HostRequest.GetHostName() });
        }
        finally
        {
            // Restores the static defaults and drops the memory appender, so later tests log as
            // usual.
            Log.DisplayMethods = false;
            Log.IPLength = Log.eIPLength.IPv4;
            log4net.LogManager.ResetConfiguration();
        }
    }
}
