/*
 * Builds reader display objects from a DataSet when the widget host calls GenerateResponse. The
 * TableName column in the first row of the first table names the request. Only GETREADERS, in any
 * letter case, is handled, and any other name yields null. FillReaders then makes one Reader per
 * row of the second table and sorts each column into fixed properties, display attributes or extra
 * data. An exception becomes an ErrorStruct with the exception's source and message, so callers
 * must check the type of the returned object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using WidgetInterface;
using DALServiceData;
namespace IndustrialDashboard {

    [Serializable]
    public class ReadersManager :IWidget{

        #region methods
        /// <summary>
        /// Both dictionaries start empty, so FillReaders can add entries without checking for null.
        /// </summary>
        internal class Reader {
            public string Name { get; set; }
            public double X { get; set; }
            public double Y { get; set; }
            public Dictionary<string, string> Attributes { get; set; }
            public Dictionary<string, string> Data { get; set; }

            public Reader() {
                Attributes = new Dictionary<string, string>();
                Data = new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Returns a List of Reader, which is empty when the DataSet is null or has fewer than two
        /// tables, or an ErrorStruct if any row fails.
        /// </summary>
        private object FillReaders(DataSet ds) {
            List<Reader> readers = new List<Reader>();
            try {
                if(ds!=null && ds.Tables.Count> 1) {
                    for(int i = 0; i < ds.Tables[1].Rows.Count;i++) {
                        Reader reader = new Reader();
                        for (int j = 0; j < ds.Tables[1].Columns.Count; j++) {
                            var val = ds.Tables[1].Rows[i][j];
                            // Names are matched in upper case but stored under their own spelling,
                            // so a column named Radius goes into Attributes under the key Radius.
                            switch (ds.Tables[1].Columns[j].ColumnName.ToUpper()) {
                                case "NAME":
                                    reader.Name = val.ToString();
                                    break;
                                case "X":
                                    // A DBNull or non-numeric value throws here, and the catch
                                    // below drops every reader already built.
                                    reader.X = Convert.ToDouble(val);
                                    break;
                                case "Y":
                                    reader.Y = Convert.ToDouble(val);
                                    break;
                                case "BACKGROUNDCOLOR":
                                case "RADIUS":
                                    if (!reader.Attributes.ContainsKey(ds.Tables[1].Columns[j].ColumnName))
                                        reader.Attributes.Add(ds.Tables[1].Columns[j].ColumnName, val.ToString());
                                    break;
                                default:
                                    if (!reader.Data.ContainsKey(ds.Tables[1].Columns[j].ColumnName))
                                        reader.Data.Add(ds.Tables[1].Columns[j].ColumnName, val.ToString());
                                    break;
                            }
                        }
                        readers.Add(reader);
                    }
                }
                return readers;
            } catch (Exception ex) {
                return new ErrorStruct{ ErrorType= ex.Source, Message= ex.Message };
            }
        }
        #endregion
        #region implementation of interface
        object IWidget.GenerateResponse(DataSet ds) {
            try {
                object ret = null ;
                if(ds !=null && ds.Tables.Count > 1) {
                    // Throws, and so returns an ErrorStruct, when the first table has no rows or
                    // no TableName column.
                    switch(ds.Tables[0].Rows[0]["TableName"].ToString().ToUpper()) {
                        case "GETREADERS":
                            ret = FillReaders(ds);
                            break;
                    }
                }
                return ret;
            }catch(Exception ex) {
                return new ErrorStruct{ Message= ex.Message, ErrorType= ex.Source} ;
            }
        }

        ExcelChunk IWidget.GetExcelChunk(Stream document) {
            throw new NotSupportedException();
        }

        object IWidget.GetPDFChunk(Stream document) {
            throw new NotSupportedException();
        }

        object IWidget.GenerateResponse(DataSet ds, string language) {
            return ((IWidget)this).GenerateResponse(ds);
        }

        ExcelChunk IWidget.GetExcelChunk(Stream document, string language) {
            throw new NotSupportedException();
        }

        object IWidget.GetPDFChunk(Stream document, string language) {
            throw new NotSupportedException();
        }
        #endregion
    }
}
