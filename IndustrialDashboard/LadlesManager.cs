/*
 * Turns a data-service DataSet into ladle records for the dashboard. GenerateResponse reads a
 * request name from the first row of table 0 and, for GETLADLES, passes the set to FillLadles,
 * which maps each row of table 1 onto a Ladle by column name. Both methods return object: a list
 * of ladles, null, or an ErrorStruct built from a caught exception's source and message.
 */
using DALServiceData;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using WidgetInterface;

namespace IndustrialDashboard
{
    [Serializable]
    public class LadlesManager : IWidget
    {
        /// <summary>
        /// Returns a List&lt;Ladle&gt;, which is empty when the set has fewer than two tables; a
        /// conversion error discards any rows already built and returns an ErrorStruct instead.
        /// </summary>
        object FillLadles(DataSet ds)
        {
            List<Ladle> ladles = new List<Ladle>();

            try
            {
                if (ds != null && ds.Tables.Count > 1)
                {
                    //Go thru each row and populate fields in Ladle
                    for (int i = 0; i < ds.Tables[1].Rows.Count; i++)
                    {
                        Ladle ladle = new Ladle();

                        for (int j = 0; j < ds.Tables[1].Columns.Count; j++)
                        {
                            object val = ds.Tables[1].Rows[i][j];

                            // Names are matched upper-cased, so "Name", "name" and "NAME" all fill
                            // Name.
                            switch (ds.Tables[1].Columns[j].ColumnName.ToUpper())
                            {
                                case "NAME":
                                    // A DBNull cell becomes an empty string here, not null.
                                    ladle.Name = val.ToString();
                                    break;
                                case "X":
                                    ladle.X = Convert.ToDouble(val);
                                    break;
                                case "Y":
                                    ladle.Y = Convert.ToDouble(val);
                                    break;
                                case "ACTION":
                                    ladle.Action = val.ToString();
                                    break;
                                case "SIGNALSTRENGTH":
                                    // Unboxing to double? succeeds only when the cell holds a
                                    // boxed double, so this column must be typed double; DBNull
                                    // maps to null.
                                    ladle.SignalStrength = val == DBNull.Value ? null : (double?)val;
                                    break;
                                case "XDEST":
                                    if (val == DBNull.Value)
                                        ladle.XDest = null;
                                    else
                                        ladle.XDest = (double?)val;
                                    break;
                                case "YDEST":
                                    if (val == DBNull.Value)
                                        ladle.YDest = null;
                                    else
                                        ladle.YDest = (double?)val;
                                    break;
                                default:
                                    // Any other column is stored as text under its original-case
                                    // name, with DBNull becoming an empty string; a name already
                                    // present is skipped.
                                    if (!ladle.Data.ContainsKey(ds.Tables[1].Columns[j].ColumnName))
                                    {
                                        ladle.Data.Add(ds.Tables[1].Columns[j].ColumnName, val.ToString());
                                    }
                                    break;
                            }
                        }//End for

                        //add to list
                        ladles.Add(ladle);
                    }//End for
                }


            }
            catch (Exception e)
            {
                // ErrorType carries the exception's Source, usually the name of the assembly that
                // threw.
                return new ErrorStruct() { ErrorType = e.Source, Message = e.Message };
            }

            return ladles;
        }




        #region IWidget implementation

        public object GenerateResponse(DataSet ds)
        {
            try
            {
                object responsedata = null;

                if (ds != null && ds.Tables.Count > 1)
                {
                    // Table 0 acts as a header, and its first row's TableName picks the handler.
                    // An empty table 0 or a missing TableName column throws, and the catch below
                    // returns that as an ErrorStruct.
                    switch (ds.Tables[0].Rows[0]["TableName"].ToString().ToUpper())
                    {
                        case "GETLADLES":
                            responsedata = FillLadles(ds);
                            break;
                        // Unknown request names yield null, as do sets with fewer than two tables.
                        default:
                            break;
                    }
                }
                return responsedata;
            }
            catch (Exception e)
            {
                return new ErrorStruct() { Message = e.Message, ErrorType = e.Source };
            }
        }


        /// <summary>
        /// Callers must expect NotSupportedException, and the stream is never read.
        /// </summary>
        public ExcelChunk GetExcelChunk(Stream document)
        {
            throw new NotSupportedException();
        }

        public object GetPDFChunk(Stream document)
        {
            throw new NotSupportedException();
        }

        public object GenerateResponse(DataSet ds, string language)
        {
            return GenerateResponse(ds);
        }

        public ExcelChunk GetExcelChunk(Stream document, string language)
        {
            throw new NotSupportedException();
        }

        public object GetPDFChunk(Stream document, string language)
        {
            throw new NotSupportedException();
        }



        #endregion


        #region Helper Classes
        /// <summary>
        /// X and Y are always set from numbers, while signal strength and destination may be
        /// absent.
        /// </summary>
        internal class Ladle
        {
            public string Name { get; set; }
            public double X { get; set; }
            public double Y { get; set; }
            public string Action { get; set; }
            public double? SignalStrength { get; set; }
            public double? XDest { get; set; }
            public double? YDest { get; set; }
            public Dictionary<string, string> Data { get; set; }

            public Ladle()
            {
                // Created here so FillLadles can add extra columns without a null check.
                Data = new Dictionary<string, string>();
            }
        }

        #endregion
    }
}
