/*
 * Builds a Gantt chart model from a DataSet whose first table is a metadata index naming the other
 * tables. FillChart resolves that index into a name-to-table map, then reads OPTIONS, LINES,
 * HEATS, DELAYS and LEGEND in that order. Lines are read first so that heats and delays can be
 * matched to them by trimmed, case-insensitive name, and the heats also set the chart's time
 * window unless options override it. Every timestamp is stored as a comma-separated string, not a
 * DateTime. GenerateResponse builds a fresh instance on each call, and ParseAttributes turns the
 * attribute text of lines and delays into dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using WidgetInterface;
using System.IO;
using LogHelper;
using IndustrialDashboard.AuxClasses;
using System.Text.RegularExpressions;

namespace IndustrialDashboard
{
    /// <summary>
    /// The public fields and nested types are the shape of the chart object that is handed back
    /// from GenerateResponse.
    /// </summary>
    [Serializable]
    public class IndustrialMeltshopGantt : IWidget
    {
        /// <summary>
        /// These keys are matched exactly against the NAME values in the metadata table, so the
        /// names there must be upper case.
        /// </summary>
        private const string TABLE_NAME_HEATS = "HEATS";
        private const string TABLE_NAME_DELAYS = "DELAYS";
        private const string TABLE_NAME_LINES = "LINES";
        private const string TABLE_NAME_OPTIONS = "OPTIONS";
        private const string TABLE_NAME_LEGEND = "LEGEND";
        private const string TABLE_METADA_COLUMN_NAME_NAME = "NAME";
        /// <summary>
        /// The TABLEINDEX value is cast straight to int in FillChart, so the column must hold boxed
        /// Int32 values, not longs or strings.
        /// </summary>
        private const string TABLE_METADA_COLUMN_NAME_TABLE_INDEX = "TABLEINDEX";

        #region PublicProperties

        /// <summary>
        /// Set to the chart window's end in the same "yyyy,MM,dd,HH,mm,ss,fff" string form as the
        /// treatment times, not as a DateTime.
        /// </summary>
        public string End;
        public List<Line> Lines;
        /// <summary>
        /// Keys are upper-cased when loaded, so lookups such as "START" and "END" must use upper
        /// case.
        /// </summary>
        public Dictionary<string, string> Options = new Dictionary<string, string>();
        public List<LegendItem> LegendData = new List<LegendItem>();
        public string Start;


        #endregion

        #region Constructors

        /// <summary>
        /// Leaves the chart empty, with Start and End null; an instance built this way can still
        /// call GenerateResponse, which makes a new filled object.
        /// </summary>
        public IndustrialMeltshopGantt()
        {
            Lines = new List<Line>();
        }

        public IndustrialMeltshopGantt(DataSet ds)
        {
            Lines = new List<Line>();
            FillChart(ds, null);
        }

        public IndustrialMeltshopGantt(DataSet ds, String language)
        {
            Lines = new List<Line>();
            FillChart(ds, language);
        }
        #endregion Constructors

        #region publicMethods

        /// <summary>
        /// Fills this chart from a dataset
        /// </summary>
        /// <param name="ds">Its type must be the expected by this type of chart in its constructor.</param>
        public void FillChart(DataSet ds, string language)
        {
            // Maps each logical table name to its DataTable; later steps index it directly, so a
            // required name that is absent raises KeyNotFoundException.
            var tables = new Dictionary<string, System.Data.DataTable>();

            // Parse Metadata table data and then fill the internal tables dictionary
            try
            {
                if (ds == null)
                    throw new UserException("The data set is null");
                if (ds.Tables.Count == 0)
                    throw new UserException("The dataset has no tables");
                if (ds.Tables[0].Rows.Count == 0)
                    throw new UserException("The Metadata table has no data");

                // Parse Metadata table to fill the internal tables Dictionary
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    // A repeated NAME makes Dictionary.Add throw ArgumentException, and a
                    // TABLEINDEX past the table count or of another type throws too; the catch
                    // below turns all of these into one UserException.
                    tables.Add(ds.Tables[0].Rows[i][TABLE_METADA_COLUMN_NAME_NAME].ToString(), ds.Tables[(int)ds.Tables[0].Rows[i][TABLE_METADA_COLUMN_NAME_TABLE_INDEX]]);
                }

            }
            catch (Exception e)
            {
                throw new UserException("Failed to parse dataset.\r\n  Error: " + e.Message);
            }


            // ========== PARSE THE OPTIONS ==========
            // Get the "options" table (from the table names index)
            if (tables.ContainsKey(TABLE_NAME_OPTIONS))
            {
                // Parse each row..
                foreach (DataRow option in tables[TABLE_NAME_OPTIONS].Rows)
                {
                    // Names are upper-cased before storing, so "Start" and "START" land on the
                    // same key and the later row wins.
                    string optionName = option["Name"].ToString().ToUpper();

                    // if option is not already there, add..
                    if (!Options.ContainsKey(optionName))
                        Options.Add(optionName, option["Value"].ToString());
                    else // else overwrite with last value
                        Options[optionName] = option["Value"].ToString();
                }
            }

            // ========== EXTRACT LINES and END-START DATES ==========
            try
            {
                // A missing LINES entry raises KeyNotFoundException here, which none of the
                // catches below handle, so it leaves FillChart unwrapped.
                if (tables[TABLE_NAME_LINES].Rows.Count == 0)
                {
                    throw new UserException("The \"LINES\" table is empty");
                }

                try
                {
                    foreach (DataRow rowLine in tables[TABLE_NAME_LINES].Rows)
                    {
                        // The cast needs the Line column to hold a string; a column that is absent
                        // raises IndexOutOfRangeException, which the outer catch handles.
                        Line line = new Line((string)rowLine["Line"]);
                        // A DBNull cell gives an empty dictionary instead of calling
                        // ParseAttributes, which would fail on a null argument.
                        line.Attributes = (rowLine["Attributes"] != DBNull.Value) ? ParseAttributes(rowLine["Attributes"].ToString()) : new Dictionary<string, object>();
                        Lines.Add(line);
                    }
                }
                catch (System.FormatException ex)
                {
                    // Only FormatException and ArgumentException are rewrapped here; the plain
                    // Exception that ParseAttributes throws passes through both this catch and the
                    // outer one.
                    throw new UserException("The \"LINES\" table data is not formatted well.\r\n  Error: " + ex.Message);
                }
                catch (System.ArgumentException e)
                {
                    throw new UserException("The \"LINES\" table data's format or the source table's format doesn't match with correct format of a IndustrialGantt's \"LINES\" table.\r\n  Error: " + e.Message);
                }



                if (tables[TABLE_NAME_HEATS].Rows.Count == 0)
                {
                    throw new UserException("The \"HEATS\" table is empty");
                }
                // Sentinel bounds: any start before 2100 replaces the minimum, and any end after
                // 2000 replaces the maximum.
                DateTime minStartDateTime = new DateTime(2100, 1, 1);
                DateTime maxEndDateTime = new DateTime(2000, 1, 1);
                // Placeholder so the variable is definitely assigned; each loop pass sets it to a
                // real line before using it.
                Line heatLine = new Line("unused");
                bool add;
                foreach (DataRow HeatsRow in tables[TABLE_NAME_HEATS].Rows)
                {
                    add = false;
                    foreach (var line in Lines)
                    {
                        // Names are compared trimmed and case-insensitively, so a heat on " eaf1 "
                        // joins the line "EAF1".
                        if (line.Name.ToUpper().Trim() == ((string)HeatsRow["Line"]).ToUpper().Trim())
                        {
                            add = true;
                            heatLine = line;
                            break;
                        }
                    }
                    // A heat whose line is not listed creates a new line under the heat's raw
                    // name; because the line is added to Lines, later heats with the same name
                    // find it.
                    if (!add)
                        Lines.Add(heatLine = new Line((string)HeatsRow["Line"]));

                    Treatment treatment = new Treatment();
                    treatment.Comments = (HeatsRow["Comments"] != DBNull.Value) ? (string)HeatsRow["Comments"] : "";
                    treatment.HeatNumber = (string)HeatsRow["Heat"];
                    treatment.Ladle = (HeatsRow["Ladle"] != DBNull.Value) ? (string)HeatsRow["Ladle"] : "";
                    // Number is unboxed directly, so the column must be Int32; any other numeric
                    // type throws InvalidCastException, which these catches do not handle.
                    treatment.Number = (int)HeatsRow["Number"];
                    treatment.InitialSteelGrade = (HeatsRow["InitialGrade"] != DBNull.Value) ? (string)HeatsRow["InitialGrade"] : "";
                    treatment.SteelGrade = (HeatsRow["Grade"] != DBNull.Value) ? (string)HeatsRow["Grade"] : "";
                    treatment.SteelWeight = (HeatsRow["SteelWeight"] != DBNull.Value) ? Convert.ToDouble(HeatsRow["SteelWeight"]) : 0;
                    // Convert.ToDateTime accepts both DateTime values and parseable strings; the
                    // result has seven comma-separated fields from year down to milliseconds, with
                    // the month counted from 01.
                    treatment.Start = Convert.ToDateTime(HeatsRow["Start"]).ToString("yyyy,MM,dd,HH,mm,ss,fff");
                    treatment.End = Convert.ToDateTime(HeatsRow["End"]).ToString("yyyy,MM,dd,HH,mm,ss,fff");

                    // Unlike the conversion above, these casts need the Start and End columns to
                    // be typed DateTime, so string columns fail here.
                    if ((DateTime)HeatsRow["Start"] < minStartDateTime)
                        minStartDateTime = (DateTime)HeatsRow["Start"];
                    if ((DateTime)HeatsRow["End"] > maxEndDateTime)
                        maxEndDateTime = (DateTime)HeatsRow["End"];

                    // HeatQuantity goes up together with each added treatment, so it always equals
                    // Treatments.Count for lines filled here.
                    heatLine.HeatQuantity++;
                    heatLine.Treatments.Add(treatment);
                }

                //if options table HAS start and/or endDateTime specified, overwrite the ones retrieved from Heat's Table
                if (Options.ContainsKey("START"))
                    Start = DateTime.Parse(Options["START"]).ToString("yyyy,MM,dd,HH,mm,ss,fff");
                else
                    Start = minStartDateTime.ToString("yyyy,MM,dd,HH,mm,ss,fff");
                // DateTime.Parse uses the server's current culture, so an option value written in
                // a day-first or month-first style may parse differently or throw FormatException,
                // which is caught below.
                if (Options.ContainsKey("END"))
                    End = DateTime.Parse(Options["END"]).ToString("yyyy,MM,dd,HH,mm,ss,fff");
                else
                    End = maxEndDateTime.ToString("yyyy,MM,dd,HH,mm,ss,fff");
            }
            catch (System.IndexOutOfRangeException)
            {
                throw new UserException("The \"HEATS\" table is null");
            }
            catch (System.FormatException e)
            {
                throw new UserException("Some items of the \"HEATS\" table has values with wrong format.\r\n  Error: " + e.Message);
            }
            catch (System.ArgumentException e)
            {
                throw new UserException("The \"HEATS\" table data's format or the source table's format doesn't match with correct format of a IndustrialGantt's \"HEATS\" table.\r\n  Error: " + e.Message);
            }

            try
            {
                // DELAYS is optional; when it is missing or empty, every line keeps an empty
                // Delays list.
                if (tables.ContainsKey(TABLE_NAME_DELAYS) && tables[TABLE_NAME_DELAYS].Rows.Count > 0)
                {
                    // Each delay row scans Lines and attaches only to the first name match (see
                    // the break); delays whose line matches nothing are dropped rather than
                    // creating a new line.
                    foreach (DataRow DelaysRow in tables[TABLE_NAME_DELAYS].Rows)
                        foreach (var line in Lines)
                            if (line.Name.ToUpper().Trim() == DelaysRow["Line"].ToString().ToUpper().Trim())
                            {
                                Delay delay = new Delay();
                                delay.Attributes = (DelaysRow["Attributes"] != DBNull.Value) ? ParseAttributes(DelaysRow["Attributes"].ToString()) : new Dictionary<string, object>();

                                delay.OpCode = (DelaysRow["OpCode"] != DBNull.Value) ? (string)DelaysRow["OpCode"] : "";
                                delay.OpCodeColor = (DelaysRow["OpCodeColor"] != DBNull.Value) ? (string)DelaysRow["OpCodeColor"] : "";
                                delay.OpCodeDescription = (DelaysRow["OpCodeDescription"] != DBNull.Value) ? (string)DelaysRow["OpCodeDescription"] : "";

                                // With no comment value, Comment stays null rather than "", unlike
                                // the other text fields.
                                if (DelaysRow["Comment"] != DBNull.Value)
                                    delay.Comment = (string)DelaysRow["Comment"];

                                delay.OpCodeGroup = (DelaysRow["OpCodeGroup"] != DBNull.Value) ? (string)DelaysRow["OpCodeGroup"] : "";
                                delay.OpCodeGroupDescription = (DelaysRow["OpCodeGroupDescription"] != DBNull.Value) ? (string)DelaysRow["OpCodeGroupDescription"] : "";
                                // Delay times are read only by Convert.ToDateTime and never widen
                                // the chart window; a delay outside Start and End stays outside
                                // it.
                                delay.Start = Convert.ToDateTime(DelaysRow["Start"]).ToString("yyyy,MM,dd,HH,mm,ss,fff");
                                delay.End = Convert.ToDateTime(DelaysRow["End"]).ToString("yyyy,MM,dd,HH,mm,ss,fff");
                                line.Delays.Add(delay);
                                break;
                            }

                }
            }
            catch (System.IndexOutOfRangeException)
            {
                throw new UserException("The \"Delays\" table is null");
            }
            catch (System.FormatException e)
            {
                throw new UserException("Some items of the \"Delays\" table has values with wrong format.\r\n  Error: " + e.Message);
            }
            catch (System.ArgumentException e)
            {
                throw new UserException("The \"Delays\" table data's format or the source table's format doesn't match with correct format of a IndustrialGantt's \"Delays\" table.\r\n  Error: " + e.Message);
            }

            //get legend
            try
            {
                // LEGEND is optional; each row gives one item, with DBNull cells turned into "".
                if (tables.ContainsKey(TABLE_NAME_LEGEND))
                {
                    foreach (DataRow legendRow in tables[TABLE_NAME_LEGEND].Rows)
                    {
                        LegendItem li = new LegendItem();
                        li.Code = (legendRow["Code"] != DBNull.Value) ? (string)legendRow["Code"] : "";
                        li.Color = (legendRow["Color"] != DBNull.Value) ? (string)legendRow["Color"] : "";
                        li.Description = (legendRow["Description"] != DBNull.Value) ? (string)legendRow["Description"] : "";
                        LegendData.Add(li);
                    }
                }
            }
            catch (System.IndexOutOfRangeException)
            {
                throw new UserException("The \"LEGEND\" table is null");
            }
            catch (System.FormatException e)
            {
                throw new UserException("Some items of the \"LEGEND\" table has values with wrong format.\r\n  Error: " + e.Message);
            }
            catch (System.ArgumentException e)
            {
                throw new UserException("The \"LEGEND\" table data's format or the source table's format doesn't match with correct format of a IndustrialGantt's \"LEGEND\" table.\r\n  Error: " + e.Message);
            }
        }

        /// <summary>
        /// Returns milliseconds since the Unix epoch; ToUniversalTime treats a Local or Unspecified
        /// date as local time and shifts it by the server's offset first.
        /// </summary>
        public double MilliTimeStamp(DateTime date)
        {
            DateTime Jan1st1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return (date.ToUniversalTime() - Jan1st1970).TotalMilliseconds;
        }

        #endregion publicMethods


        #region widgetInterfaceImplementation

        /// <summary>
        /// Implementation of the IWidget interface.
        /// Integration point between the data retieval services and the widgets.
        /// Each widgets must be able to return an object from a dataset that when serialized originates a JSON loadable by its corresponding javascript file.
        /// </summary>
        /// <param name="ds">The data set containing the data source to create the chart.</param>
        /// <returns>An IndustrialMeltshopGantt object containing the data.</returns>
        public object GenerateResponse(DataSet ds)
        {
            // Passes a null language through to the two-argument overload.
            return GenerateResponse(ds, null);
        }

        /// <summary>
        /// Not supported by this widget.
        /// </summary>
        public ExcelChunk GetExcelChunk(Stream document)
        {
            LogHelper.Log.Warn("GetExcelChunk() [NotImplementedException]");
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not supported by this widget.
        /// </summary>
        public object GetPDFChunk(Stream document)
        {
            LogHelper.Log.Warn("GetPDFChunk() [NotImplementedException]");
            throw new NotSupportedException();
        }

        /// <summary>
        /// Implementation of the IWidget interface.
        /// Integration point between the data retieval services and the widgets.
        /// Each widgets must be able to return an object from a dataset that when serialized originates a JSON loadable by its corresponding javascript file.
        /// </summary>
        /// <param name="ds">The data set containing the data source to create the chart.</param>
        /// <returns>An IndustrialMeltshopGantt object containing the data.</returns>
        public object GenerateResponse(DataSet ds, String language)
        {
            // Builds and returns a new object; this instance's own fields are left unchanged.
            return new IndustrialMeltshopGantt(ds, language);
        }


        /// <summary>
        /// Not supported by this widget.
        /// </summary>
        public ExcelChunk GetExcelChunk(Stream document, string Language)
        {
            LogHelper.Log.Warn("GetExcelChunk() [NotImplementedException]");
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not supported by this widget.
        /// </summary>
        public object GetPDFChunk(Stream document, string Language)
        {
            LogHelper.Log.Warn("GetPDFChunk() [NotImplementedException]");
            throw new NotSupportedException();
        }
        #endregion widgetInterfaceImplementation

        public Dictionary<string,object> ParseAttributes(string attributes)
        {
            try
            {
                Dictionary<string,object> chartAttributes = new Dictionary<string, object>();

                // The check runs before Trim, so a string of only spaces passes it, trims to "",
                // matches neither form and still returns empty.
                if (attributes != "")
                {
                    attributes = attributes.Trim();

                    // Only the outer braces are tested; malformed JSON inside them makes
                    // DeserializeObject throw, which the outer catch rewraps.
                    if (attributes.StartsWith("{") && attributes.EndsWith("}")) //tests if its a javascript object
                    {
                        System.Web.Script.Serialization.JavaScriptSerializer oSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();

                        // After a successful deserialize,
                        object ret = oSerializer.DeserializeObject(attributes); // Ex: {"Milligram":12500,"UPH":12500,"Centigram":32002}
                        // A JSON object deserializes to Dictionary<string, object>, and its values
                        // keep the types the serializer produced (numbers stay numeric, not
                        // strings).
                        if (typeof(Dictionary<string, object>) == ret.GetType())
                        {
                            Dictionary<string, Object> attributesDict = (Dictionary<string, Object>)ret;
                            foreach (KeyValuePair<string, Object> attribute in attributesDict)
                            {
                                try
                                {
                                    chartAttributes.Add(attribute.Key, attribute.Value);
                                }
                                catch (FormatException e)
                                {
                                    LogHelper.Log.Warn("FormatException", e);
                                    LogHelper.Log.Error("FormatException", e);
                                    throw new UserException("Attribute: \""+attribute.Key+ "\", Value: \"" + attribute.Value + "\".  Error:" + e.Message);
                                }
                            }
                        }
                    }
                    else
                    {
                        // ([^,]+):([^,]+)+ // This regex takes all strings of attributes with values and no commas: Attr:Value,Attr2:Value
                        // ([a-zA-Z0-9._%+-]+):([a-zA-Z0-9._%+-]+)+   It must contain [a-z] or a number or this expression
                        // ([a-zA-Z0-9._%+-]+):([a-zA-Z0-9._%+-<>=']+)+  It can contain <,>,=,' characters in its value as well
                        // @+[a-zA-Z0-9._%+-]+:[a-zA-Z0-9._%+-<>=']+
                        String expression = @"^@+[a-zA-Z0-9._%+-]+:[a-zA-Z0-9._%+-<>='()|@]";
                        // The pattern is anchored only at the start, so only the first pair is
                        // checked; later pairs are split without validation.
                        Regex rg = new Regex(expression);
                        
                        if (rg.IsMatch(attributes))
                        {
                            // Pairs are split on every comma and then on colons, so a value with a
                            // comma or colon is cut at that character.
                            string[] attributesStringArray = attributes.Split(',');
                            foreach (string att in attributesStringArray)
                            {
                                try
                                {
                                    // Every "@" is removed from the key. A pair with no colon
                                    // throws IndexOutOfRangeException, and a repeated key throws
                                    // ArgumentException; the outer catch turns both into a plain
                                    // Exception.
                                    chartAttributes.Add(att.Split(':')[0].Replace("@", ""), att.Split(':')[1]);
                                }
                                catch (FormatException e)
                                {
                                    LogHelper.Log.Warn("FormatException", e);
                                    LogHelper.Log.Error("FormatException", e);
                                    throw new UserException("Attribute: \"" + att + "\", Value: \"" + att.Split(':')[1] + "\".  Error:" + e.Message);
                                }
                            }
                        }
                    }
                }
                return chartAttributes;
            }
            catch (System.Exception e)
            {
                LogHelper.Log.Warn("Problems building the IndustrialGantt's attributes", e);
                LogHelper.Log.Error("Problems building the IndustrialGantt's attributes", e);
                // Rethrown as System.Exception, not UserException, with the source and stack trace
                // folded into the message text.
                throw new System.Exception("Problems building the IndustrialGantt's attributes.  Error:" + e.Message + " [Source: " + e.Source + ". StackTrace: " + e.StackTrace + "].;");
            }
        }

        #region types
        public class LegendItem
        {
            public string Code;
            public string Color;
            public string Description;
        }

        public class Delay
        {
            public Dictionary<string, Object> Attributes;
            public string Comment;
            public string End;
            public string OpCode;
            public string OpCodeColor;
            public string OpCodeDescription;
            public string OpCodeGroup;
            public string OpCodeGroupDescription;
            public string Start;
        }




        /// <summary>
        /// One chart row: its treatments come from HEATS and its delays from DELAYS, matched by
        /// Name.
        /// </summary>
        public class Line
        {
            public Dictionary<string, Object> Attributes;
            public List<Delay> Delays;
            public string DetailsUrl;
            /// <summary>
            /// Kept equal to Treatments.Count by FillChart, which raises the two together.
            /// </summary>
            public int HeatQuantity = 0;
            public string Name;
            public List<Treatment> Treatments;

            /// <summary>
            /// Creates empty Treatments and Delays lists so FillChart can add to them without
            /// checking for null; Attributes stays null until it is assigned.
            /// </summary>
            public Line(string _Name)
            {
                Name = _Name;
                Treatments = new List<Treatment>();
                Delays = new List<Delay>();
            }
        }

        /// <summary>
        /// One heat's treatment on a line; Start and End use the same comma-separated form as the
        /// chart window.
        /// </summary>
        public class Treatment
        {
            public string End;
            public string Comments;
            public string HeatNumber;
            public string InitialSteelGrade;
            public int Number;
            public string Ladle;
            public string Start;
            public string SteelGrade;
            /// <summary>
            /// Set to 0 when the source cell is DBNull.
            /// </summary>
            public double SteelWeight;
        }
        #endregion types
    }
}
