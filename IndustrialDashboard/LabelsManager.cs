/*
 * Turns a DataSet into a list of label objects for the dashboard, or into an ErrorStruct when
 * reading fails. GenerateResponse reads the first row of table 0 to choose a handler, and only the
 * value "LABELS" leads to FillLabels, which reads table 1. Each row of table 1 becomes one Label.
 * The Excel and PDF export methods log a warning and then throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using WidgetInterface;
using DALServiceData;
using LogHelper;
using System.Dynamic;
namespace IndustrialDashboard
{
    [Serializable]
    public class LabelsManager : IWidget
    {
        /// <summary>
        /// One row of table 1: the ID, NAME, X and Y columns fill typed properties, and every other
        /// column goes into Attributes under its original column name.
        /// </summary>
        internal class Label
        {
            private int id;

            public int ID
            {
                get { return id; }
                set { id = value; }
            }
            private string name;

            public string Name
            {
                get { return name; }
                set { name = value; }
            }
            private double x;

            public double X
            {
                get { return x; }
                set { x = value; }
            }
            private double y;

            public double Y
            {
                get { return y; }
                set { y = value; }
            }

            private Dictionary<string, string> attributes;

            public Dictionary<string, string> Attributes
            {
                get { return attributes; }
                set { attributes = value; }
            }

            /// <summary>
            /// Attributes starts out empty, so FillLabels can add to it without a null check.
            /// </summary>
            public Label()
            {
                Attributes = new Dictionary<string, string>();
            }
        }
        /// <summary>
        /// Returns either a List&lt;Label&gt; or an ErrorStruct, so callers must check the type.
        /// Any failed conversion throws away the labels already built.
        /// </summary>
        private object FillLabels(DataSet ds,string language)
        {
            List<Label> labels = new List<Label>();
            try
            {
                // With fewer than two tables this returns an empty list, not null.
                if (ds != null && ds.Tables.Count > 1)
                {
                    for (int i = 0; i < ds.Tables[1].Rows.Count; i++)
                    {
                        Label lb = new Label();
                        for (int j = 0; j < ds.Tables[1].Columns.Count; j++)
                        {

                            object val = ds.Tables[1].Rows[i][j];
                            // Column names are matched without regard to case, so "Name" and
                            // "name" both set Name.
                            switch (ds.Tables[1].Columns[j].ColumnName.ToUpper())
                            {
                                case "ID":
                                    // A DBNull cell cannot be converted here and throws, which
                                    // turns the whole result into an ErrorStruct.
                                    lb.ID = Convert.ToInt32(val);
                                    break;

                                case "NAME":
                                    lb.Name = val.ToString();
                                    break;

                                case "X":
                                    lb.X = Convert.ToDouble(val);
                                    break;

                                case "Y":
                                    lb.Y = Convert.ToDouble(val);
                                    break;

                                default:
                                    // If a column name repeats, the first value is kept.
                                    if (!lb.Attributes.ContainsKey(ds.Tables[1].Columns[j].ColumnName))
                                    {
                                        lb.Attributes.Add(ds.Tables[1].Columns[j].ColumnName, val.ToString());
                                    }
                                    break;
                            }
                        }
                        labels.Add(lb);
                    }
                }
            }
            catch (Exception ex)
            {
                return new ErrorStruct() { ErrorType = ex.Source, Message = ex.Message};
            }
            return labels;
        }

        public object GenerateResponse(System.Data.DataSet ds)
        {
            // Passes null as the language.
            return GenerateResponse(ds, null);
        }

        public WidgetInterface.ExcelChunk GetExcelChunk(Stream document)
        {
            // The warning is logged before the throw, so each call shows up in the log.
            Log.Warn("GetExcelChunk() [NotImplementedException]");
            throw new NotImplementedException();
        }

        public object GetPDFChunk(Stream document)
        {
            Log.Warn("GetPDFChunk() [NotImplementedException]");
            throw new NotImplementedException();
        }

        /// <summary>
        /// Example: a TableName of "labels" becomes "LABELS" and leads to FillLabels. Any other
        /// value returns null. If table 0 has no rows or no TableName column, the exception becomes
        /// an ErrorStruct.
        /// </summary>
        public object GenerateResponse(DataSet ds, string language)
        {
            try {
                object response = null;
                // With fewer than two tables this returns null, while FillLabels returns an empty
                // list.
                if (ds != null && ds.Tables.Count > 1)
                {
                    switch (ds.Tables[0].Rows[0]["TableName"].ToString().ToUpper())
                    {
                        case "LABELS":
                            response = FillLabels(ds,language);
                            break;
                    }
                }
                return response;
            }
            catch (Exception ex)
            {
                return new DALServiceData.ErrorStruct() { Message = ex.Message, ErrorType = ex.Source };
            }
        }

        /// <summary>
        /// Behaves like the overload without a language.
        /// </summary>
        public WidgetInterface.ExcelChunk GetExcelChunk(Stream document, string language)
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
