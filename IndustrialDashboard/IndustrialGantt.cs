/*
 * Builds a lookup from a DataSet for a Gantt widget: the first table lists table positions and
 * names, and each listed table becomes a list of rows, each row a column-name-to-value dictionary
 * stored under that name in Data. The constructors and GenerateResponse all go through
 * FillIndustrialGantt, which fills the link map first and then reads each mapped table. Errors are
 * caught and logged at each level, so a failure leaves Data partly filled. The spreadsheet and PDF
 * members only log and throw.
 */
using System;
using System.Collections.Generic;
using System.Data;
using WidgetInterface;
using System.IO;
using LogHelper;

namespace IndustrialDashboard
{
    [Serializable]
    public class IndustrialGantt : WidgetInterface.IWidget
    {
        /// <summary>
        /// Table position to table name, read from the first table; it persists on the instance, so
        /// a second fill adds to the same map.
        /// </summary>
        private Dictionary<int, string> link;
        public Dictionary<string, List<Dictionary<string, object>>> Data;

        public IndustrialGantt() {
            Log.LoggerName = "";
            Log.Info("Initializing IndustrialGantt");
            Data = new Dictionary<string, List<Dictionary<string, object>>>();
        }        

        public IndustrialGantt(DataSet ds)
        {
            Log.LoggerName = "";
            Log.Info("Initializing IndustrialGantt");
            Data = new Dictionary<string, List<Dictionary<string, object>>>();
            FillIndustrialGantt(ds, null);
        }

        public IndustrialGantt(DataSet ds, string language)
        {
            Log.LoggerName = "";
            Log.Info("Initializing IndustrialGantt");
            Data = new Dictionary<string, List<Dictionary<string, object>>>();
            FillIndustrialGantt(ds, language);
        }

        /// <summary>
        /// A null dataset leaves Data empty and logs nothing. An empty table collection throws, and
        /// the catch below logs it. With metadata rows (1,"Orders") and (2,"Machines"), Data ends
        /// up with "Orders" and "Machines" entries holding the rows of tables 1 and 2.
        /// </summary>
        public void FillIndustrialGantt(DataSet ds, string language)
        {
            try
            {
                if (ds != null)
                {
                    if (ds.Tables.Count > 0)
                    {
                        FillLinkDictionary(ds.Tables[0], ref link);
                        foreach (var row in link)
                        {
                            // A position beyond the table count throws here, and the tables after
                            // it in the loop are not read.
                            FillStructObject(ds.Tables[row.Key], row.Value, ref Data);
                        }
                    }
                    else
                    {
                        Log.Warn("Metada is required.");
                        throw new Exception("Metada is required.");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message, ex);
                Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// l is passed by reference to the link field, so assigning link also sets l before the
        /// rows are added.
        /// </summary>
        private void FillLinkDictionary(DataTable dt, ref Dictionary<int, string> l)
        {
            try
            {
                if (l == null)
                    link = new Dictionary<int, string>();

                if (dt != null)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        // Column 0 is read as the position and column 1 as the name. A repeated
                        // position makes Add throw, so the rows after it are dropped from the map.
                        l.Add(Convert.ToInt32(row.ItemArray[0]), Convert.ToString(row.ItemArray[1]));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message, ex);
                Log.Error(ex.Message, ex);
            }
        }

        private void FillStructObject(DataTable dt, string name, ref Dictionary<string, List<Dictionary<string, object>>> md)
        {
            try
            {
                if (dt != null)
                {
                    List<Dictionary<string, object>> x;
                    // When a name is already present, rows are appended to its existing list
                    // rather than replacing it.
                    if (!md.ContainsKey(name))
                    {
                        x = new List<Dictionary<string, object>>();
                        md.Add(name, x);
                    }
                    else
                    {
                        x = md[name];
                        if (x == null)
                        {
                            x = new List<Dictionary<string, object>>();
                            md[name] = x;
                        }
                    }
                    // Column names are taken in table order, so cols[i] matches ItemArray[i] for
                    // every row.
                    List<string> cols = new List<string>();
                    foreach (DataColumn col in dt.Columns)
                    {
                        cols.Add(col.ColumnName);
                    }
                    foreach (DataRow row in dt.Rows)
                    {
                        var k = new Dictionary<string, object>();
                        for (int i = 0; i < row.ItemArray.Length; i++)
                        {
                            k.Add(cols[i], row.ItemArray[i]);
                        }
                        x.Add(k);
                    }
                }
                else
                {
                    // A missing table still gets its name as a key, with a null list.
                    if (!md.ContainsKey(name))
                    {
                        md.Add(name, null);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message, ex);
                Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Delegates with a null language.
        /// </summary>
        public object GenerateResponse(DataSet ds)
        {
            return GenerateResponse(ds, null);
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

        /// <summary>
        /// Returns a new, filled instance, and leaves this instance's Data unchanged.
        /// </summary>
        public object GenerateResponse(DataSet ds, string language)
        {
            return new IndustrialGantt(ds, language);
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
    }
}
