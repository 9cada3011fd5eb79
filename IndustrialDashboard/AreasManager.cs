/*
 * Turns a two-table DataSet into a list of Area objects for the widget interface. GenerateResponse
 * reads the request name from the first row of table 0 and, for "GETAREAS" in any letter case,
 * hands the DataSet to FillAreas, which builds one Area per row of table 1. Both methods catch
 * every exception and return an ErrorStruct holding its Source and Message, so callers get either
 * a List<Area>, an ErrorStruct or null. Spreadsheet and PDF export throw NotSupportedException.
 */
using WidgetInterface;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using DALServiceData;

namespace IndustrialDashboard
{
    [Serializable]
    public class AreasManager : IWidget
    {

        /// <summary>
        /// One area per result row; columns that are not fixed geometry or colours end up in Data,
        /// keyed by their column name as written.
        /// </summary>
        internal class Area
        {
            public string Name { get; set; }
            public double X { get; set; }
            public double Y { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
            public Dictionary<string, string> Attributes { get; set; }
            public Dictionary<string, string> Data { get; set; }

            /// <summary>
            /// Both dictionaries start empty so FillAreas can add to them without null checks.
            /// </summary>
            public Area()
            {
                Attributes = new Dictionary<string, string>();
                Data = new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Column names are matched after upper-casing, so "width" and "Width" both set Width.
        /// </summary>
        private object FillAreas(DataSet ds)
        {
            List<Area> ret = new List<Area>();

            try
            {
                // With fewer than two tables this returns an empty list rather than an error.
                if (ds != null && ds.Tables.Count > 1)
                {
                    for (int i = 0; i < ds.Tables[1].Rows.Count; i++)
                    {
                        Area area = new Area();

                        for (int j = 0; j < ds.Tables[1].Columns.Count; j++)
                        {
                            object val = ds.Tables[1].Rows[i][j];

                            switch (ds.Tables[1].Columns[j].ColumnName.ToUpper())
                            {
                                case "NAME":
                                    area.Name = val.ToString();
                                    break;
                                case "X":
                                    area.X = Convert.ToDouble(val);
                                    break;
                                case "Y":
                                    area.Y = Convert.ToDouble(val);
                                    break;
                                case "WIDTH":
                                    area.Width = Convert.ToDouble(val);
                                    break;
                                case "HEIGHT":
                                    area.Height = Convert.ToDouble(val);
                                    break;
                                case "BACKGROUNDCOLOR":
                                case "BORDERCOLOR":
                                    // If a name repeats, the first value is kept and later ones
                                    // are dropped.
                                    if (!area.Attributes.ContainsKey(ds.Tables[1].Columns[j].ColumnName))
                                    {
                                        area.Attributes.Add(ds.Tables[1].Columns[j].ColumnName, val.ToString());
                                    }
                                    break;
                                // A DBNull cell is stored here as an empty string, because
                                // DBNull's ToString gives "".
                                default:
                                    if (!area.Data.ContainsKey(ds.Tables[1].Columns[j].ColumnName))
                                    {
                                        area.Data.Add(ds.Tables[1].Columns[j].ColumnName, val.ToString());
                                    }
                                    break;
                            }
                        }

                        ret.Add(area);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure discards the areas built so far.
                return new ErrorStruct()
                {
                    ErrorType = e.Source,
                    Message = e.Message
                };
            }

            return ret;
        }

        /// <summary>
        /// A table 0 with no rows or no "TableName" column throws, and the catch below turns this
        /// into an ErrorStruct.
        /// </summary>
        object IWidget.GenerateResponse(DataSet ds)
        {
            try
            {
                object ret = null;
                if (ds != null && ds.Tables.Count > 1)
                {
                    switch (ds.Tables[0].Rows[0]["TableName"].ToString().ToUpper())
                    {
                        case "GETAREAS":
                            ret = FillAreas(ds);
                            break;
                    }
                }

                // Null when the DataSet is missing, has fewer than two tables or names another
                // request.
                return ret;
            }
            catch (Exception e)
            {
                return new ErrorStruct()
                {
                    Message = e.Message,
                    ErrorType = e.Source
                };
            }
        }

        public ExcelChunk GetExcelChunk(Stream document)
        {
            throw new NotSupportedException();
        }

        public object GetPDFChunk(Stream document)
        {
            throw new NotSupportedException();
        }

        object IWidget.GenerateResponse(DataSet ds, string language)
        {
            return ((IWidget)this).GenerateResponse(ds);
        }

        public ExcelChunk GetExcelChunk(Stream document, string language)
        {
            throw new NotSupportedException();
        }

        public object GetPDFChunk(Stream document, string language)
        {
            throw new NotSupportedException();
        }
    }
}
