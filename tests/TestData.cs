/*
 * Provides terse builders for DataTables, rows and DataSets, plus a shared JSON serializer for the
 * tests. The assembly attribute turns off parallel test runs, which keeps shared static state from
 * leaking between tests.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

static class TestData
{
    /// <summary>
    /// The raised limit lets large responses serialize without hitting the default length cap.
    /// </summary>
    static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    public static string Json(object value) => Serializer.Serialize(value);

    /// <summary>
    /// Serializes the response and wraps the UTF-8 bytes in a readable stream.
    /// </summary>
    public static Stream Stream(object response) => new MemoryStream(Encoding.UTF8.GetBytes(Json(response)));

    public static object[] R(params object[] values) => values;

    /// <summary>A table whose column types follow the first row.</summary>
    public static DataTable T(string name, string columns, params object[][] rows)
    {
        var table = new DataTable(name);
        string[] names = columns.Split(',');
        for (int i = 0; i < names.Length; i++)
        {
            // Column types come from the first row. Null, DBNull or no rows at all give string, so
            // R("H1", 1.5) makes Weight a double column.
            object first = rows.Length > 0 ? rows[0][i] : null;
            table.Columns.Add(names[i], first == null || first == DBNull.Value ? typeof(string) : first.GetType());
        }
        foreach (object[] row in rows) table.Rows.Add(row);
        return table;
    }

    public static DataSet DS(params DataTable[] tables)
    {
        var ds = new DataSet();
        // A DataTable can belong to only one DataSet, so each table must be built fresh for each
        // call.
        ds.Tables.AddRange(tables);
        return ds;
    }

    /// <summary>The header table that the manager widgets read their request from.</summary>
    public static DataSet Request(string name, DataTable rows) => DS(T("Header", "TableName", R(name)), rows);
}
