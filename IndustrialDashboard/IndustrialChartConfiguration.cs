/*
 * Turns the result sets of several database commands into chart settings for a dashboard.
 * GenerateResponse reads a command name from the TableName column of the first row of table 0 and
 * hands the DataSet to one Fill method, which reads table 1 and, for a single view, tables 2 and 3
 * as well. Each Fill method catches its own exceptions, logs them and returns null. Only an
 * exception thrown in GenerateResponse itself becomes an ErrorStruct. An unknown command, or a
 * DataSet with fewer than two tables, yields null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DALServiceData;
using WidgetInterface;
using System.IO;
using LogHelper;

namespace IndustrialDashboard
{

    /// <summary>
    /// Widget entry point: GenerateResponse builds a result object from a DataSet, while the Excel
    /// and PDF chunk members throw NotSupportedException in both overloads.
    /// </summary>
    [Serializable()]
    public class IndustrialChartConfiguration : IWidget
    {
        /// <summary>
        /// Substituted by GenerateResponse when the caller passes a null language.
        /// </summary>
        string DefaultLanguage = "en-US";

        #region Properties
        #region List
        /// <summary>
        /// Carries the rows of a view list as dictionaries that map column name to text;
        /// FillListViews only uses it to hold FillStructObject's output.
        /// </summary>
        internal class ListViews
        {
            public ListViews()
            {
                Data = new List<Dictionary<string, string>>();
            }

            public List<Dictionary<string, string>> Data { get; set; }
        }

        /// <summary>
        /// A saved view: Attributes is the first row of table 1 as text, and Panes comes from table
        /// 2, each pane holding the series from table 3 whose PaneId matches the pane's ID.
        /// </summary>
        internal class View
        {
            public View()
            {
                Panes = new List<Pane>();
                Attributes = new Dictionary<string, string>();
            }
            public Dictionary<string, string> Attributes { get; set; }

            public List<Pane> Panes { get; set; }


            /// <summary>
            /// One pane of a view; its ID is the key matched against PaneId in table 3, and
            /// PaneNumber is 0 when the Pane column is null.
            /// </summary>
            internal class Pane
            {
                public Pane()
                {

                    Variables = new List<Variable>();
                }
                public string Name { get; set; }
                public int ID { get; set; }
                public int PaneNumber { get; set; }
                public List<Variable> Variables { get; set; }

                /// <summary>
                /// One plotted series in a pane; the nullable scale, style, marker and unit bounds
                /// stay null when their column is DBNull, so an unset value is distinct from zero.
                /// </summary>
                internal class Variable
                {
                    public int ID { get; set; }
                    public string Name { get; set; }
                    public double? MinScale { get; set; }
                    public double? MaxScale { get; set; }
                    public bool AutoScale { get; set; }

                    public bool IsDigital { get; set; }
                    public int? Style { get; set; }
                    public string LineColor { get; set; }
                    public int? MarkerShape { get; set; }
                    public string Alias { get; set; }
                    public string DataType { get; set; }
                    public bool IsEnabled { get; set; }
                    public string BackgroundColor { get; set; }
                    public string BackgroundColorOpacity { get; set; }
                    public double? MinUnit { get; set; }
                    public double? MaxUnit { get; set; }
                    public string Unit { get; set; }
                }
            }
        }

        /// <summary>
        /// Id and name pair, one per row, returned by the GETVARIABLES command.
        /// </summary>
        internal class Variable
        {
            public string Name { get; set; }
            public int ID { get; set; }
        }

        /// <summary>
        /// Display settings of one variable, filled from the first row of table 1 by GETVARIABLE;
        /// its text fields default to an empty string when the column is null.
        /// </summary>
        internal class VariableData
        {
            public int ID { get; set; }
            public string Name { get; set; }
            public string Alias { get; set; }
            public double? MinUnit { get; set; }
            public double? MaxUnit { get; set; }
            public string Unit { get; set; }
            public string LineColor { get; set; }
            public bool IsDigital { get; set; }
            public string DataType { get; set; }
        }
        #endregion
        #region Methods


        /// <summary>
        /// Reads table 1 and returns one Variable for each row where both Name and ID are non-null,
        /// skipping any other row. With one table or fewer it returns an empty list, not null; null
        /// comes only from an exception.
        /// </summary>
        private List<Variable> FillVariables(DataSet ds)
        {
            try
            {
                List<Variable> lstVariables = new List<Variable>();
                if (ds.Tables.Count > 1)
                {
                    foreach (DataRow row in ds.Tables[1].Rows)
                    {
                        Variable objVariable = new Variable();

                        if (row["Name"] != DBNull.Value && row["ID"] != DBNull.Value)
                        {
                            // The direct cast needs a string column; any other type throws, and
                            // the whole list is lost because the catch returns null.
                            objVariable.Name = (string)row["Name"];
                            objVariable.ID = Convert.ToInt32(row["ID"]);
                            lstVariables.Add(objVariable);
                        }
                    }
                }
                return lstVariables;
            }
            catch (Exception e)
            {
                Log.Warn(e.Message, e);
                Log.Error(e.Message, e);
                return null;
            }

        }

        /// <summary>
        /// Uses only the first row of table 1 and ignores the rest; with no rows it returns a
        /// VariableData with ID 0, a null Name and default settings.
        /// </summary>
        private VariableData FillVariable(DataSet ds)
        {
            try
            {
                VariableData oVariableData = new VariableData();
                if (ds.Tables.Count > 1)
                {
                    if (ds.Tables[1].Rows.Count > 0)
                    {
                        DataRow dr = ds.Tables[1].Rows[0];
                        // ID and Name are not null-checked: a DBNull ID makes Convert.ToInt32
                        // throw, and the method then returns null.
                        oVariableData.ID = Convert.ToInt32(dr["ID"]);
                        oVariableData.Name = Convert.ToString(dr["Name"]);
                        oVariableData.Alias = dr["Alias"] != DBNull.Value ? Convert.ToString(dr["Alias"]) : "";
                        oVariableData.LineColor = dr["LineColor"] != DBNull.Value ? Convert.ToString(dr["LineColor"]) : "";
                        oVariableData.IsDigital = dr["IsDigital"] != DBNull.Value ? Convert.ToBoolean(dr["IsDigital"]) : false;
                        // Unboxing to double? works only when the column holds a double; a float
                        // or decimal column throws and the method returns null.
                        oVariableData.MaxUnit = dr["MaxUnit"] != DBNull.Value ? (double?)(dr["MaxUnit"]) : null;
                        oVariableData.MinUnit = dr["MinUnit"] != DBNull.Value ? (double?)(dr["MinUnit"]) : null;
                        oVariableData.Unit = dr["Unit"] != DBNull.Value ? Convert.ToString(dr["Unit"]) : "";
                        oVariableData.DataType = dr["DataType"] != DBNull.Value ? Convert.ToString(dr["DataType"]) : "";
                    }
                }
                return oVariableData;
            }
            catch (Exception e)
            {
                Log.Warn(e.Message, e);
                Log.Error(e.Message, e);
                return null;
            }

        }
        /// <summary>
        /// Turns each row of table 1 into one column-name to text dictionary; GenerateResponse only
        /// calls this once at least two tables exist.
        /// </summary>
        private List<Dictionary<string, string>> FillListViews(DataSet ds)
        {
            try
            {
                ListViews obj = new ListViews();
                obj.Data = FillStructObject(ds.Tables[1]);
                return obj.Data;
            }
            catch (Exception e)
            {
                Log.Warn(e.Message, e);
                Log.Error(e.Message, e);
                return null;
            }
        }


        /// <summary>
        /// Builds a View from tables 1 to 3. It returns an empty View, with empty Attributes and no
        /// panes, when table 1 has no rows or its first row lacks a Name column. It returns null on
        /// any exception.
        /// </summary>
        private View FillView(DataSet ds)
        {
            try
            {
                View rView = new View();
                if (ds.Tables.Count > 1 && ds.Tables[1].Rows.Count > 0)
                {
                    List<Dictionary<string, string>> lstAttributesData = FillStructObject(ds.Tables[1]);
                    if (lstAttributesData != null && lstAttributesData.Count > 0)
                    {
                        // This Name check gates everything below it: without the column, neither
                        // the attributes nor any pane is filled.
                        if (lstAttributesData[0].ContainsKey("Name"))
                        {
                            rView.Attributes = lstAttributesData[0];

                            if (ds.Tables.Count > 2)
                            {
                                foreach (DataRow dr in ds.Tables[2].Rows)
                                {
                                    View.Pane objPane = new View.Pane();
                                    if (dr["Name"] != DBNull.Value) objPane.Name = dr["Name"].ToString().Trim();
                                    if (dr["ID"] != DBNull.Value) objPane.ID = Convert.ToInt32(dr["ID"]);
                                    // A null Pane column gives PaneNumber 0 rather than leaving a
                                    // value from an earlier row, since each pane is a new object.
                                    if (dr["Pane"] != DBNull.Value) objPane.PaneNumber = Convert.ToInt32(dr["Pane"]); else objPane.PaneNumber = 0;

                                    if (ds.Tables.Count > 3)
                                    {
                                        // Without a PaneId column in table 3, every pane is still
                                        // added, but with no series.
                                        if (ds.Tables[3].Columns["PaneId"] != null)
                                        {
                                            // Builds a DataTable filter expression from the pane's
                                            // ID; for a pane with ID 7 it is "PaneId =7". A pane
                                            // whose ID column was null keeps ID 0 and so picks up
                                            // rows whose PaneId is 0.
                                            DataRow[] rows = ds.Tables[3].Select("PaneId =" + objPane.ID);
                                            foreach (DataRow drTags in rows)
                                            {
                                                View.Pane.Variable objVariable = new View.Pane.Variable();

                                                objVariable.LineColor = drTags["LineColor"] != DBNull.Value ? Convert.ToString(drTags["LineColor"]) : null;
                                                objVariable.IsDigital = drTags["IsDigital"] != DBNull.Value ? Convert.ToBoolean(drTags["IsDigital"]) : false;
                                                // Unboxing to int? needs an Int32 column; an Int16
                                                // or Int64 column throws here, and FillView then
                                                // returns null for the whole view.
                                                objVariable.MarkerShape = drTags["MarkerShape"] != DBNull.Value ? (int?)(drTags["MarkerShape"]) : null;
                                                objVariable.MaxScale = drTags["MaxScale"] != DBNull.Value ? (double?)(drTags["MaxScale"]) : null;
                                                objVariable.MinScale = drTags["MinScale"] != DBNull.Value ? (double?)(drTags["MinScale"]) : null;
                                                objVariable.AutoScale = drTags["AutoScale"] != DBNull.Value ? Convert.ToBoolean(drTags["AutoScale"]) : false;
                                                objVariable.Name = drTags["Name"] != DBNull.Value ? Convert.ToString(drTags["Name"]) : "";
                                                objVariable.DataType = drTags["DataType"] != DBNull.Value ? Convert.ToString(drTags["DataType"]) : "";
                                                objVariable.Alias = drTags["Alias"] != DBNull.Value ? Convert.ToString(drTags["Alias"]) : "";
                                                objVariable.Style = drTags["Style"] != DBNull.Value ? (int?)(drTags["Style"]) : null;
                                                // Unlike the other flags, which default to false, a
                                                // null IsEnabled counts as true.
                                                objVariable.IsEnabled = drTags["IsEnabled"] != DBNull.Value ? Convert.ToBoolean(drTags["IsEnabled"]) : true;
                                                objVariable.BackgroundColor = drTags["BackgroundColor"] != DBNull.Value ? Convert.ToString(drTags["BackgroundColor"]) : "";
                                                objVariable.BackgroundColorOpacity = drTags["BackgroundColorOpacity"] != DBNull.Value ? Convert.ToString(drTags["BackgroundColorOpacity"]) : "";
                                                objVariable.MinUnit = drTags["MinUnit"] != DBNull.Value ? (double?)(drTags["MinUnit"]) : null;
                                                objVariable.MaxUnit = drTags["MaxUnit"] != DBNull.Value ? (double?)(drTags["MaxUnit"]) : null;
                                                objVariable.Unit = drTags["Unit"] != DBNull.Value ? Convert.ToString(drTags["Unit"]) : "";

                                                // A series is added only when TagId is non-null,
                                                // because TagId becomes its ID; rows without it are
                                                // dropped after their fields were read.
                                                if (drTags["TagId"] != DBNull.Value)
                                                {
                                                    objVariable.ID = Convert.ToInt32(drTags["TagId"]);
                                                    objPane.Variables.Add(objVariable);
                                                }
                                            }
                                        }
                                    }
                                    // Panes keep the row order of table 2 and are added even when
                                    // they have no series.
                                    rView.Panes.Add(objPane);
                                }
                            }
                        }
                    }

                }
                return rView;
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message, ex);
                Log.Error(ex.Message, ex);
                return null;
            }
        }


        /// <summary>
        /// Converts every row to a dictionary keyed by column name. Values go through ToString, so
        /// DBNull becomes an empty string and numbers and dates take the current culture's format.
        /// A null table gives an empty list.
        /// </summary>
        private List<Dictionary<string, string>> FillStructObject(DataTable dt)
        {
            try
            {
                List<Dictionary<string, string>> responseLst = new List<Dictionary<string, string>>();

                if (dt != null)
                {
                    List<string> columns = new List<string>();
                    foreach (DataColumn c in dt.Columns)
                    {
                        columns.Add(c.ColumnName);
                    }
                    foreach (DataRow dr in dt.Rows)
                    {
                        var dc = new Dictionary<string, string>();
                        // ItemArray follows the order of dt.Columns, so columns[i] names value i;
                        // DataTable column names are unique, so Add does not meet a duplicate key.
                        for (int i = 0; i < dr.ItemArray.Length; i++)
                        {
                            dc.Add(columns[i], dr.ItemArray[i].ToString());
                        }
                        responseLst.Add(dc);
                    }

                }

                return responseLst;
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message, ex);
                Log.Error(ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// Logs each construction of the widget.
        /// </summary>
        public IndustrialChartConfiguration()
        {
            Log.LoggerName = "";
            Log.Info("Initializing IndustrialChartConfiguration");
        }

        #endregion
        #endregion
        #region IWidget
        /// <summary>
        /// Passes a null language, which the two-argument overload replaces with DefaultLanguage.
        /// </summary>
        public object GenerateResponse(DataSet ds)
        {
            return GenerateResponse(ds, null);
        }


        /// <summary>
        /// Export to Excel or PDF is not supported by this widget.
        /// </summary>
        public ExcelChunk GetExcelChunk(System.IO.Stream document)
        {
            throw new NotSupportedException();
        }

        public object GetPDFChunk(System.IO.Stream document)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Needs at least two tables; the first row of table 0 names the command. An unknown
        /// command returns null, and a failed Fill method returns null because it logs and swallows
        /// its own exception. Errors thrown here, such as table 0 having no rows or no TableName
        /// column, become an ErrorStruct.
        /// </summary>
        public object GenerateResponse(DataSet ds, string language)
        {
            Log.LoggerName = "";
            Log.DisplayMethods = true;
            Log.Debug("           - IndustrialChartConfiguration - GenerateResponse.");
            if (language == null)
            {
                language = DefaultLanguage;
            }
            try
            {
                object rObj = null;
                if (ds != null && ds.Tables.Count > 1)
                {
                    // Upper-casing makes the match case-insensitive, so "GetView" selects the
                    // GETVIEW case.
                    switch (ds.Tables[0].Rows[0]["TableName"].ToString().ToUpper())
                    {
                        case "GETVARIABLES":

                            Log.Debug("           - IndustrialChartConfiguration      - GetVariables. " + DateTime.Now.ToString("hh:mm:ss.fff ttt"));
                            rObj = FillVariables(ds);
                            Log.Debug("           - IndustrialChartConfiguration      - GetVariables Complete. " + DateTime.Now.ToString("hh:mm:ss.fff ttt"));
                            break;

                        case "GETVARIABLE":

                            Log.Debug("           - IndustrialChartConfiguration      - GetVariable. " + DateTime.Now.ToString("hh:mm:ss.fff ttt"));
                            rObj = FillVariable(ds);
                            Log.Debug("           - IndustrialChartConfiguration      - GetVariable Complete. " + DateTime.Now.ToString("hh:mm:ss.fff ttt"));
                            break;

                        case "GETVIEWS":

                            Log.Debug("           - IndustrialChartConfiguration      - GetViews. " + DateTime.Now.ToString("hh:mm:ss.fff ttt"));
                            rObj = FillListViews(ds);
                            Log.Debug("           - IndustrialChartConfiguration      - GetViews Complete. " + DateTime.Now.ToString("hh:mm:ss.fff ttt"));
                            break;

                        case "GETVIEW":

                            Log.Debug("           - IndustrialChartConfiguration      - GetView. " + DateTime.Now.ToString("hh:mm:ss.fff ttt"));
                            rObj = FillView(ds);
                            Log.Debug("           - IndustrialChartConfiguration      - GetView Complete. " + DateTime.Now.ToString("hh:mm:ss.fff ttt"));
                            break;

                        // Returns the first cell of table 1 as a boxed int, the id of the saved
                        // view; a cell holding 42 yields 42.
                        case "UPSERTVIEW":

                            Log.Debug("           - IndustrialChartConfiguration      - UpsertView. " + DateTime.Now.ToString("hh:mm:ss.fff ttt"));
                            if (ds.Tables.Count > 1 && ds.Tables[1].Rows.Count > 0)
                            {
                                rObj = Convert.ToInt32(ds.Tables[1].Rows[0][0]);
                            }
                            Log.Debug("           - IndustrialChartConfiguration      - UpsertView Complete. " + DateTime.Now.ToString("hh:mm:ss.fff ttt"));
                            break;

                        // Formats the database time as year/month/day with a 24-hour clock and
                        // milliseconds; a null cell falls back to the server's local clock, and
                        // rObj stays null when table 1 has no rows.
                        case "GETCURRENTDATETIME":

                            Log.Debug("           - IndustrialChartConfiguration      - GetCurrentDateTime. " + DateTime.Now.ToString("hh:mm:ss.fff ttt"));
                            if (ds.Tables.Count > 1 && ds.Tables[1].Rows.Count > 0)
                            {
                                if (ds.Tables[1].Rows[0][0] != DBNull.Value)
                                {
                                    rObj = Convert.ToDateTime(ds.Tables[1].Rows[0][0]).ToString("yyyy/MM/dd HH:mm:ss.fff");
                                }
                                else
                                {
                                    rObj = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff");
                                }
                            }
                            break;
                    }
                }
                return rObj;
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message, ex);
                Log.Error(ex.Message, ex);
                // The returned record carries the exception's message and its Source as the error
                // type.
                return new ErrorStruct() { Message = ex.Message, ErrorType = ex.Source };
            }
        }

        public ExcelChunk GetExcelChunk(Stream document, string Language)
        {
            throw new NotSupportedException();
        }

        public object GetPDFChunk(System.IO.Stream document, string Language)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
