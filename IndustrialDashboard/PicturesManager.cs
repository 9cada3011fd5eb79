/*
 * Converts a DataSet into a list of Picture records for a dashboard widget. GenerateResponse reads
 * the first row of Tables[0] to decide what to build, and only a "PICTURES" value leads to
 * FillPictures. FillPictures then turns each row of Tables[1] into one Picture. Any exception in
 * either method is returned to the caller as an ErrorStruct instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using WidgetInterface;

namespace IndustrialDashboard
{
    [Serializable]
    public class PicturesManager : WidgetInterface.IWidget
    {
        /// <summary>
        /// Holds one row of the second table. The constructor creates an empty Attributes
        /// dictionary, so columns other than the four fixed ones can be added without a null check.
        /// </summary>
        internal class Picture
        {
            int id;

            public int ID
            {
                get { return id; }
                set { id = value; }
            }
            string name;

            public string Name
            {
                get { return name; }
                set { name = value; }
            }
            double x;

            public double X
            {
                get { return x; }
                set { x = value; }
            }
            double y;

            public double Y
            {
                get { return y; }
                set { y = value; }
            }
            Dictionary<string,string> attributes;

            public Dictionary<string, string> Attributes
            {
                get { return attributes; }
                set { attributes = value; }
            }

            public Picture()
            {
                this.Attributes = new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Builds one Picture per row of Tables[1] and returns an empty list when there are fewer
        /// than two tables. Tables[0] is not read here.
        /// </summary>
        private object FillPictures(DataSet ds)
        {
            List<Picture> pics = new List<Picture>();
            try
            {
                if (ds != null && ds.Tables.Count > 1)
                {
                    for (int j = 0; j < ds.Tables[1].Rows.Count; ++j)
                    {
                        Picture pic = new Picture();
                        for (int i = 0; i < ds.Tables[1].Columns.Count; ++i)
                        {
                            object fieldValue = ds.Tables[1].Rows[j][i];
                            // Column names are compared in upper case, so "id", "Id" and "ID" all
                            // fill the ID property.
                            switch (ds.Tables[1].Columns[i].ColumnName.ToUpper())
                            {
                                case "ID":
                                    // A DBNull or non-numeric value makes this conversion throw.
                                    // The whole call then returns an error record instead of
                                    // skipping that row.
                                    pic.ID = Convert.ToInt32(fieldValue);
                                    break;
                                case "NAME":
                                    pic.Name = fieldValue.ToString();
                                    break;
                                case "X":
                                    pic.X = Convert.ToDouble(fieldValue);
                                    break;
                                case "Y":
                                    pic.Y = Convert.ToDouble(fieldValue);
                                    break;
                                default:
                                    // Extra columns keep their original name as the key. The
                                    // ContainsKey check stops Add from throwing if a name is
                                    // already in the dictionary.
                                    if (!pic.Attributes.ContainsKey(ds.Tables[1].Columns[i].ColumnName))
                                    {
                                        pic.Attributes.Add(ds.Tables[1].Columns[i].ColumnName, fieldValue.ToString());
                                    }
                                    break;
                            }
                        }
                        pics.Add(pic);
                    }
                }
            }
            catch (Exception ex)
            {
                // The partly built list is discarded, so callers get either every row or only the
                // error.
                return new DALServiceData.ErrorStruct() { ErrorType = ex.Source, Message = ex.Message };
            }
            return pics;
        }

        public object GenerateResponse(DataSet ds)
        {
            try
            {
                object returnResult = null;
                if (ds != null && ds.Tables.Count > 1)
                {
                    // An empty Tables[0] makes Rows[0] throw, and the catch below turns that into
                    // an ErrorStruct. The comparison is case-insensitive, so "pictures" also
                    // matches.
                    switch (ds.Tables[0].Rows[0]["TableName"].ToString().ToUpper())
                    {
                        case "PICTURES":
                            returnResult = FillPictures(ds);
                            break;
                    }
                }
                // Returns null when ds is null, has fewer than two tables, or names an unknown
                // table.
                return returnResult;
            }
            catch (Exception ex)
            {
                return new DALServiceData.ErrorStruct()
                {
                    Message = ex.Message,
                    ErrorType = ex.Source
                };
            }
        }

        public WidgetInterface.ExcelChunk GetExcelChunk(System.IO.Stream document)
        {
            throw new NotImplementedException();
        }

        public object GetPDFChunk(System.IO.Stream document)
        {
            throw new NotImplementedException();
        }

        public object GenerateResponse(DataSet ds, string language)
        {
            return GenerateResponse(ds);
        }

        public WidgetInterface.ExcelChunk GetExcelChunk(System.IO.Stream document, string language)
        {
            throw new NotImplementedException();
        }

        public object GetPDFChunk(System.IO.Stream document, string language)
        {
            throw new NotImplementedException();
        }
    }
}
