/*
 * Turns each table of an ADO.NET DataSet into two lists, keyed by table name: its column names,
 * and every cell value laid out row after row. GenerateResponse builds a fresh instance from the
 * data set. That constructor fills Tables through GetFormatedDataSet, which calls GetFormatedTable
 * for each table, which in turn calls GetColumnNamesList and GetMatrix. Failures are logged at
 * each level and rethrown, so one bad table aborts the whole result. The export methods only log a
 * warning and throw NotImplementedException.
 */
using LogHelper;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using WidgetInterface;

namespace IndustrialDashboard
{
    public class DBDataSet : IWidget
    {
        /// <summary>
        /// Stays null until a data set constructor runs; the keys are table names.
        /// </summary>
        public Dictionary<string, FormatedTable> Tables;

        /// <summary>
        /// Leaves Tables null, so an instance built this way is only useful for calling
        /// GenerateResponse.
        /// </summary>
        public DBDataSet ()
        {
            Log.Info("Initializing");
        }

        public DBDataSet(DataSet ds)
        {
            try
            {
                Log.Info("Initializing DBDataSet");
                Tables = GetFormatedDataSet(ds, null);
            }
            catch(Exception e)
            {
                Log.Warn(e.Message, e);
                Log.Error(e.Message, e);
                throw e;
            }
        }

        public DBDataSet(DataSet ds, string language)
        {
            try
            {
                Log.Info("Initializing DBDataSet");
                Tables = GetFormatedDataSet(ds, language);
            }
            catch (Exception e)
            {
                Log.Warn(e.Message, e);
                Log.Error(e.Message, e);
                throw e;
            }
        }

        private Dictionary<string, DBDataSet.FormatedTable> GetFormatedDataSet(DataSet data, string language)
        {
            // ToDictionary throws ArgumentException if two tables share a name; an empty data set
            // yields an empty dictionary.
            return data.Tables.Cast<DataTable>().ToDictionary(t => t.TableName, t => GetFormatedTable(t) );
        }

        private FormatedTable GetFormatedTable(DataTable table)
        {
            FormatedTable formatedTable = new FormatedTable();
            try
            {
                formatedTable.ColumnsNamesList = this.GetColumnNamesList(table);
                formatedTable.Matrix = GetMatrix(table);
                return formatedTable;
            }
            catch (Exception e)
            {
                Log.Warn(e.Message, e);
                Log.Error(e.Message, e);
                throw e;
            }
        }

        private List<object> GetColumnNamesList(DataTable table)
        {
            // Names are typed as object so that both lists in FormatedTable share one element
            // type.
            return table.Columns.Cast<DataColumn>().Select<DataColumn, object>(c => c.ColumnName).ToList();
        }

        private List<object> GetMatrix(DataTable table)
        {
            List<object> Matrix = new List<object>();
            try
            {
                // Cells are appended row after row: with 3 columns, row 1, column 2 lands at index
                // 1*3+2 = 5. A table with no rows gives an empty list, and null cells arrive as
                // DBNull.Value.
                foreach (DataRow row in table.Rows)
                    Matrix.AddRange(row.ItemArray.ToList());
                return Matrix;
            }
            catch (Exception e)
            {
                Log.Warn(e.Message, e);
                Log.Error(e.Message, e);
                throw e;
            }
        }

        public object GenerateResponse(DataSet ds)
        {
            return GenerateResponse(ds,null);
        }

        public ExcelChunk GetExcelChunk(Stream document)
        {
            Log.Warn("GetExcelChunk() [NotImplementedException]");
            throw new NotImplementedException();
        }

        public object GetPDFChunk(Stream document)
        {
            Log.Warn("GetPDFChunk() [NotImplementedException]");
            throw new NotImplementedException();
        }

        public object GenerateResponse(DataSet ds, string language)
        {
            // Returns a new instance, and the instance this is called on keeps its own Tables
            // unchanged.
            return new DBDataSet(ds);
        }

        public ExcelChunk GetExcelChunk(Stream document, string language)
        {
            Log.Warn("GetExcelChunk() [NotImplementedException]");
            throw new NotImplementedException();
        }

        public object GetPDFChunk(Stream document, string language)
        {
            Log.Warn("GetPDFChunk() [NotImplementedException]");
            throw new NotImplementedException();
        }

        /// <summary>
        /// Matrix length equals the row count times the ColumnsNamesList count, and a reader needs
        /// that width to split Matrix back into rows.
        /// </summary>
        public struct FormatedTable
        {
            public List<object> ColumnsNamesList;
            public List<object> Matrix;
        }
    }
}
