/*
 * Turns a DataSet of chart tables into a map of row lists for a dashboard XY chart, and turns the
 * JSON of that map back into SpreadsheetML styles and a table for Excel export. Table 0 of the
 * DataSet names the other tables by index. FillIndustrialChart reads Options first, so the
 * AxisXIsTime flag is known before AnalogValues decimals are turned into dates. GenerateResponse
 * returns a new instance built this way, and JavaScriptSerializer carries only its public Data
 * field. GetExcelChunk deserializes that JSON, then uses this instance's GetTags and PivotTable to
 * merge analog samples, digital on/off spans and events onto one sorted X axis, one sheet row per
 * X value; PivotTable leaves XAxisIsTime and EventKeys on the instance for the row writer to read
 * afterwards.
 */
using LogHelper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using WidgetInterface;

namespace IndustrialDashboard
{
    /// <summary>
    /// The overloads that take a language ignore it and forward to the ones without.
    /// </summary>
    [Serializable]
    public class IndustrialChartXY : WidgetInterface.IWidget
    {
        /// <summary>
        /// Maps a DataSet table index to that table's name, read from the rows of table 0; it stays
        /// null until FillIndustrialChart runs.
        /// </summary>
        Dictionary<int, string> link;
        /// <summary>
        /// Starts true. An Options row named AxisXIsTime can change it while filling, and
        /// PivotTable sets it to false when the first analog XValue doesn't convert to a DateTime.
        /// It then decides whether pivot keys are tick counts or padded numbers. Being private, it
        /// is not part of the JSON.
        /// </summary>
        bool XAxisIsTime = true;
        /// <summary>
        /// Maps a table name to its rows, each row a column-name-to-value map. It is the only
        /// public member, so it is the only state that survives the JSON round trip into
        /// GetExcelChunk.
        /// </summary>
        public Dictionary<string, List<Dictionary<string, object>>> Data;
        /// <summary>
        /// Holds one key per event, in event order. PivotTable writes it and the Excel row writer
        /// reads it to find the event entries in each pivot row.
        /// </summary>
        string[] EventKeys;

        #region " Constructors "

        /// <summary>
        /// Leaves Data empty and link null; Data is filled later by FillIndustrialChart or by the
        /// serializer.
        /// </summary>
        public IndustrialChartXY()
        {
            Log.LoggerName = "";
            Log.Info("Initializing IndustrialChartXY");
            Data = new Dictionary<string, List<Dictionary<string, object>>>();
        }
        /// <summary>
        /// Fills Data from the DataSet at once. Errors inside the fill are logged, not thrown, so a
        /// bad DataSet yields a partly filled or empty Data.
        /// </summary>
        public IndustrialChartXY(DataSet ds)
        {
            Log.LoggerName = "";
            Log.Info("Initializing IndustrialChartXY");
            Data = new Dictionary<string, List<Dictionary<string, object>>>();
            FillIndustrialChart(ds);
        }

        #endregion

        #region " Helper Methods "

        /// <summary>
        /// Searches the link map linearly for a table name, matched case-sensitively. Returns the
        /// first matching index, or -1 when link is null or has no such name.
        /// </summary>
        private int GetTableIndex(string Name)
        {
            if (link != null)
            {
                foreach (KeyValuePair<int, string> kvp in link)
                {
                    if (kvp.Value == Name)
                        return kvp.Key;
                }
            }
            return -1;
        }
        /// <summary>
        /// Fills Data from a DataSet whose table 0 lists the tables: column 0 holds a table index
        /// and column 1 its name. A null DataSet leaves Data untouched.
        /// </summary>
        public void FillIndustrialChart(DataSet ds)
        {
            try
            {
                if (ds != null)
                {
                    if (ds.Tables.Count > 0)
                    {
                        // The ref parameter aliases the link field, so the map built inside the
                        // call is the one read below.
                        FillLinkDictionary(ds.Tables[0], ref link);

                        // Options is filled ahead of the others because reading it can set
                        // XAxisIsTime, which the AnalogValues case needs when it meets decimal
                        // XValues. Example: with link {2: AnalogValues, 1: Options}, table 1 is
                        // read first, then table 2.
                        int metaIdx = GetTableIndex("Options");
                        if (metaIdx != -1)
                            FillStructObject(ds.Tables[metaIdx], "Options", ref Data);
                        // Options is skipped here because Data already holds that key, and a
                        // second Add of the same name would throw.
                        foreach (KeyValuePair<int, string> kvp in link)
                        {
                            if (kvp.Key != metaIdx)
                                FillStructObject(ds.Tables[kvp.Key], kvp.Value, ref Data);
                        }
                    }
                    else
                    {
                        // A DataSet with no tables lands here. This method's own catch takes the
                        // exception, so the caller sees only the log entries.
                        Log.Warn("Metada is required.");
                        throw new NotImplementedException("Metada is required.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a listed index past the last table, stops the fill at that
                // point; tables already read stay in Data.
                Log.Warn(ex.Message, ex);
                Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Adds one entry per row of the index table. The parameter aliases the link field, so the
        /// map created when it is null is the same one the rows are added to. A repeated index, or
        /// a value that doesn't convert to int, throws; the exception is logged and the map keeps
        /// the rows read so far.
        /// </summary>
        private void FillLinkDictionary(DataTable dt, ref Dictionary<int, string> l)
        {
            try
            {
                if (l == null)
                    link = new Dictionary<int, string>();
                if (dt != null)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        l.Add(Convert.ToInt32(dr.ItemArray[0]), Convert.ToString(dr.ItemArray[1]));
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
        /// Copies a table into md under the given name as a list of column-name-to-value maps, in
        /// row order. The name selects extra handling: Options may set XAxisIsTime and AnalogValues
        /// may turn decimal XValues into dates; any other name is copied as is. A null table stores
        /// null under the name. A name already in md makes Add throw, which is logged, and md gets
        /// no new rows.
        /// </summary>
        private void FillStructObject(DataTable dt, string name, ref Dictionary<string, List<Dictionary<string, object>>> md)
        {
            try
            {
                if (dt != null)
                {
                    List<Dictionary<string, object>> d = new List<Dictionary<string, object>>();
                    // Column names are gathered once, so each row's ItemArray positions can be
                    // matched to names by index.
                    List<string> columnNames = new List<string>();
                    foreach (DataColumn dc in dt.Columns)
                    { 
                        columnNames.Add(dc.ColumnName); 
                    }
                    // Names are compared upper-cased, so AnalogValues and ANALOGVALUES take the
                    // same case, but md keeps the name as given.
                    switch (name.ToUpper())
                    {
                        case "OPTIONS":
                            {
                                foreach (DataRow dr in dt.Rows)
                                {
                                    Dictionary<string, object> row = new Dictionary<string, object>();
                                    for (int i = 0; i < dr.ItemArray.Length; i++)
                                    {
                                        switch (columnNames[i].ToUpper())
                                        {
                                            case "NAME":
                                                // A row whose Name cell reads AxisXIsTime in any
                                                // casing sets the flag from that row's
                                                // IndustrialChart.Value column. Each Options row is
                                                // still stored in full below.
                                                if (dr.ItemArray[i].ToString().ToUpper() == "AXISXISTIME") 
                                                    XAxisIsTime = Convert.ToBoolean(dr["IndustrialChart.Value"]); 
                                                break;
                                            default:
                                                break;
                                        }
                                        row.Add(columnNames[i], dr.ItemArray[i]);
                                    }
                                    d.Add(row);
                                }
                                md.Add(name, d);
                                break;
                            }
                        case "ANALOGVALUES":
                            {   
                                foreach (DataRow dr in dt.Rows)
                                {
                                    Dictionary<string, object> row = new Dictionary<string, object>();  
                                    for (int i = 0; i < dr.ItemArray.Length; i++)
                                    {
                                        // Only the XValue column gets converted; ID, YValue and
                                        // any other column are stored unchanged.
                                        if (columnNames[i].ToUpper() == "XVALUE")
                                        {
                                            switch (dr.ItemArray[i].GetType().ToString().ToUpper())
                                            {
                                                // The label is the upper-cased full runtime type
                                                // name.
                                                case "SYSTEM.DECIMAL": //If we receive a decimal like date, convert it back to date
                                                    // A decimal XValue is read as milliseconds counted
                                                    // from DateTime.MinValue: multiplying by 10000 gives
                                                    // ticks, since one millisecond is 10000 ticks.
                                                    // Example: 1500 becomes 15,000,000 ticks, 1.5
                                                    // seconds after midnight of 1 January 0001.
                                                    // ToLocalTime treats the Unspecified result as UTC.
                                                    // On a numeric axis the decimal is kept as it is.
                                                    if (XAxisIsTime)
                                                        row.Add(columnNames[i], (new DateTime(Convert.ToInt64(dr.ItemArray[i]) * 10000)).ToLocalTime());
                                                    else
                                                        row.Add(columnNames[i], dr.ItemArray[i]);
                                                    break;
                                                // A value of any other runtime type, such as
                                                // DateTime or double, passes through unchanged.
                                                default:
                                                    row.Add(columnNames[i], dr.ItemArray[i]);
                                                    break;
                                            }
                                        }
                                        else
                                            row.Add(columnNames[i], dr.ItemArray[i]);
                                    }
                                    d.Add(row);
                                }
                                md.Add(name, d);
                                break;
                            }
                        // Every other table name, for example Variables, DigitalValues and Events
                        // as read by GetExcelChunk, is copied cell for cell.
                        default:
                            {
                                foreach (DataRow dr in dt.Rows)
                                {
                                    Dictionary<string, object> row = new Dictionary<string, object>();
                                    for (int i = 0; i < dr.ItemArray.Length; i++)
                                    {
                                        row.Add(columnNames[i], dr.ItemArray[i]);
                                    }
                                    d.Add(row);
                                }
                                md.Add(name, d);
                                break;
                            }
                    }
                }
                else
                    md.Add(name, null);
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message, ex);
                Log.Error(ex.Message, ex);
            }
        }
        /// <summary>
        /// Builds a new instance from ds instead of filling this one, and returns it for the caller
        /// to serialize. The JSON made here serves only to measure its UTF-8 byte length for the
        /// debug log. MaxJsonLength is raised to Int32.MaxValue so that large tables don't go past
        /// the serializer's default limit and throw.
        /// </summary>
        public object GenerateResponse(DataSet ds)
        {
            IndustrialChartXY model = new IndustrialChartXY(ds);
            Log.LoggerName = "";
            Log.DisplayMethods = true;
            Log.Debug("     -GenerateResponse IndustrialChart");
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = Int32.MaxValue;
            MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(serializer.Serialize(model)));
            Log.Debug("     -GenerateResponse IndustrialChart Length: [" + stream.Length + "]");
            return model;
        }

        /// <summary>
        /// The language is not used.
        /// </summary>
        public object GenerateResponse(DataSet ds, string language)
        {
            return GenerateResponse(ds);
        }

        #endregion



        #region " Excel "

        /// <summary>
        /// Scans the tag list linearly for an ID, compared case-sensitively.
        /// </summary>
        private bool Contains(List<Tag> tags, string ID)
        {
            for (int i = 0; i < tags.Count; i++)
            {
                if (tags[i].ID == ID)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns 1 whatever it is given.
        /// </summary>
        private int CompareKey(IComparer<KeyValuePair<string, Dictionary<string, string>>> Key1, IComparer<KeyValuePair<string, Dictionary<string, string>>> Key2)
        {
            return 1;
        }

        /// <summary>
        /// Merges analog, digital and event rows into one map from an X key to the cells at that X,
        /// keyed by tag ID or event key. Keys are tick counts when XAxisIsTime is true; otherwise
        /// they are numbers formatted with #000.0#, e.g. 7 gives 007.0 and 12.5 gives 012.5. Only
        /// tags found in the tag list are kept, while events are kept whatever their type. Any
        /// exception, such as one tag with two analog values at the same X, is logged and the
        /// result is null.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> PivotTable(List<Tag> tags, List<Dictionary<string, object>> analogs, List<Dictionary<string, object>> digitals, List<Dictionary<string, object>> events, List<Dictionary<string, object>> sections)
        {
            try
            {
                Dictionary<string, Dictionary<string, string>> pivot = new Dictionary<string, Dictionary<string, string>>();

                // lastKey and contains cache the Contains lookup. The lookup is repeated only when
                // the tag ID differs from the previous row's, which saves scans when rows come
                // grouped by tag and gives the same answer either way.
                string lastKey = "";
                bool contains = false;
                if (analogs != null)
                {
                    if (analogs.Count > 0)
                    {
                        // Probes only the first XValue: if its text doesn't convert to a DateTime,
                        // the whole axis is treated as numeric. The flag is never set to true
                        // here, so otherwise it keeps whatever value it already had.
                        try
                        {
                            string cmp = analogs[0]["XValue"].ToString();
                            DateTime y = Convert.ToDateTime(cmp);
                        }
                        catch (Exception ex)
                        {
                            XAxisIsTime = false;
                        }
                    }
                    for (int i = 0; i < analogs.Count; i++)
                    {
                        string x = analogs[i]["XValue"].ToString();
                        // On a time axis the value must be a DateTime object, and its Ticks become
                        // the key; the ticks of present-day dates all have 18 digits.
                        if (XAxisIsTime)
                            x = ((DateTime)analogs[i]["XValue"]).Ticks.ToString();
                        else
                        {
                            double nbr = Convert.ToDouble(x);
                            x = nbr.ToString("#000.0#", CultureInfo.InvariantCulture); //Muy importante para que lleguen en orden acendente
                        }                            
                        
                        // An existing key gets this tag's value added. A second value of the same
                        // tag at the same key throws, which ends the pivot with null.
                        if (pivot.ContainsKey(x))
                        {
                            string tagID = analogs[i]["ID"].ToString();
                            if (tagID != lastKey)
                            {
                                lastKey = tagID;
                                if (Contains(tags, tagID))
                                    contains = true;
                                else
                                    contains = false;
                            }
                            if (contains)
                            {
                                // A null YValue is stored as an empty string, so the tag still has
                                // an entry at this X.
                                string y = analogs[i]["YValue"] != null ? analogs[i]["YValue"].ToString() : "";
                                pivot[x].Add(tagID, y);
                            }
                        }
                        else
                        {
                            // A new key is created only when the tag is in the list, so samples of
                            // unlisted tags leave no rows behind.
                            Dictionary<string, string> row = new Dictionary<string, string>();
                            string tagID = analogs[i]["ID"].ToString();
                            if (tagID != lastKey)
                            {
                                lastKey = tagID;
                                if (Contains(tags, tagID)) contains = true;
                                else contains = false;
                            }
                            if (contains)
                            {
                                string y = analogs[i]["YValue"] != null ? analogs[i]["YValue"].ToString() : "";
                                row.Add(tagID, y);
                                pivot.Add(x, row);
                            }
                        }
                    }
                }
                // The cache is reset so that the first digital row always looks up its tag.
                lastKey = "";
                contains = false;
                // Each digital row is a span with a Start and an End. An entry for a tag at a key
                // marks a change of state, and the row writer flips the tag on or off at each key
                // that holds one. So both the Start and the End add an entry that carries the
                // Description.
                if (digitals != null)
                {
                    for (int i = 0; i < digitals.Count; i++)
                    {
                        string x = digitals[i]["Start"].ToString();

                        if (XAxisIsTime) x = ((DateTime)digitals[i]["Start"]).Ticks.ToString();
                        else x = Convert.ToDouble(x).ToString("#000.0#", CultureInfo.InvariantCulture);
                        bool containsKey = pivot.ContainsKey(x);

                        string tagID = digitals[i]["ID"].ToString();
                        if (tagID != lastKey)
                        {
                            lastKey = tagID;
                            if (Contains(tags, tagID)) contains = true;
                            else contains = false;
                        }
                        if (contains)
                        {
                            string desc = digitals[i]["Description"] != null ? digitals[i]["Description"].ToString() : "";
                            if (containsKey)
                            {
                                // The same tag already has a mark at this X, so this Start is
                                // moved one tick, or 1.0 on a numeric axis, later to keep both
                                // marks.
                                if (pivot[x].ContainsKey(tagID))
                                {
                                    // Example on a numeric axis: key 012.0 already holds this tag,
                                    // as happens when its previous span ended at 12. The new Start
                                    // is then stored under 013.0, so the off and the new on fall
                                    // in separate rows.
                                    x = XAxisIsTime ? (Convert.ToInt64(x) + 1).ToString() : (Convert.ToDouble(x, CultureInfo.InvariantCulture) + 1).ToString("#000.0#", CultureInfo.InvariantCulture);
                                    Dictionary<string, string> row = new Dictionary<string, string>();
                                    row.Add(tagID, desc);
                                    pivot.Add(x, row);
                                }
                                else
                                {
                                    pivot[x].Add(tagID, desc);
                                }
                            }
                            else
                            {
                                Dictionary<string, string> row = new Dictionary<string, string>();
                                row.Add(tagID, desc);
                                pivot.Add(x, row);
                            }
                        }

                        // The End is keyed the same way. If the key already holds this tag, as
                        // when a span's Start and End share one X, the entry is removed, so the
                        // two changes cancel and nothing toggles there.
                        x = digitals[i]["End"].ToString();
                        if (XAxisIsTime) x = ((DateTime)digitals[i]["End"]).Ticks.ToString();
                        else x = Convert.ToDouble(x).ToString("#000.0#", CultureInfo.InvariantCulture);

                        if (pivot.ContainsKey(x))
                        {
                            // lastKey was set to this tag at the Start, so contains still holds
                            // the Start's answer for the End.
                            if (tagID != lastKey)
                            {
                                lastKey = tagID;
                                if (Contains(tags, tagID)) contains = true;
                                else contains = false;
                            }
                            if (contains)
                            {
                                string desc = digitals[i]["Description"] != null ? digitals[i]["Description"].ToString() : "";
                                if (pivot[x].ContainsKey(tagID))
                                {
                                    pivot[x].Remove(tagID);
                                }
                                else
                                {
                                    pivot[x].Add(tagID, desc);
                                }
                            }
                        }
                        else
                        {
                            Dictionary<string, string> row = new Dictionary<string, string>();
                            if (tagID != lastKey)
                            {
                                lastKey = tagID;
                                if (Contains(tags, tagID)) contains = true;
                                else contains = false;
                            }
                            if (contains)
                            {
                                string desc = digitals[i]["Description"] != null ? digitals[i]["Description"].ToString() : "";
                                row.Add(tagID, desc);
                                pivot.Add(x, row);
                            }
                        }
                    }
                }
                // Events are added for every row, with no tag filter.
                lastKey = "";
                contains = false;
                if (events != null)
                {
                    // EventKeys is replaced on each pivot and sized to the event count.
                    EventKeys = new string[events.Count];
                    for (int i = 0; i < events.Count; i++)
                    {

                        string x = events[i]["XValue"].ToString();
                        if (XAxisIsTime) x = ((DateTime)events[i]["XValue"]).Ticks.ToString();
                        else x = Convert.ToDouble(x).ToString("#000.0#", CultureInfo.InvariantCulture);
                        // The row index makes each key unique, so two events of the same type at
                        // one X both stay; e.g. the third event of type Alarm gets the key
                        // Alarm_Event_2.
                        string key = events[i]["EventType"].ToString() + "_Event_" + i;
                        // A null Description becomes an empty string, so the event still shows in
                        // its row.
                        string y = events[i]["Description"] != null ? events[i]["Description"].ToString() : "";
                        // Events share keys with analog and digital entries, so an event at an
                        // existing X joins that row rather than adding one.
                        if (pivot.ContainsKey(x))
                            pivot[x].Add(key, y);
                        else
                        {
                            Dictionary<string, string> row = new Dictionary<string, string>();
                            row.Add(key, y);
                            pivot.Add(x, row);
                        }
                        EventKeys[i] = key;
                    }
                }
                return pivot;
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message, ex);
                Log.Error(ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// Holds per-variable state for the Excel rows. ID and Type come from Variables, while
        /// Active and Value track a digital tag's on/off state and last description as rows are
        /// written. As a struct, a copy taken from a list must be written back for changes to
        /// stick.
        /// </summary>
        private struct Tag
        {
            public string ID { get { return _id; } set { _id = value; } }
            public eType Type { get { return _type; } set { _type = value; } }
            public bool Active { get { return _active; } set { _active = value; } }
            public string Value { get { return _value; } set { _value = value; } }

            private string _id;
            private eType _type;
            private bool _active;
            private string _value;
        }

        /// <summary>
        /// GetTags assigns only Analog and Digital.
        /// </summary>
        private enum eType
        {
            Analog = 0,
            Digital = 1,
            Event = 2,
            Section = 3
        }

        /// <summary>
        /// Builds one tag per Variables row in table order, which is also the column order of the
        /// sheet. A row is Digital only when IsDigital is present, not null and converts to true;
        /// otherwise it is Analog. A null table gives null, and a row without an ID is logged and
        /// also gives null.
        /// </summary>
        private List<Tag> GetTags(List<Dictionary<string, object>> table)
        {
            try
            {
                if (table != null)
                {
                    List<Tag> tags = new List<Tag>();
                    for (int i = 0; i < table.Count; i++)
                    {
                        Tag t = new Tag();
                        t.ID = table[i]["ID"].ToString();
                        t.Type = (table[i].ContainsKey("IsDigital") && table[i]["IsDigital"] != null && Convert.ToBoolean(table[i]["IsDigital"])) ? eType.Digital : eType.Analog;
                        tags.Add(t);
                    }

                    return tags;
                }
                else
                    return null;

            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message, ex);
                Log.Error(ex.Message, ex);
                return null;
            }

        }

        /// <summary>
        /// Reads the JSON of a serialized instance from the stream and returns SpreadsheetML: Style
        /// holds the cell styles and Workbook a Table with a two-row header followed by one row per
        /// X key. Only Data comes from the stream; the pivot is built with this instance's methods
        /// and state. Read or build errors are rethrown as Exception with the original message
        /// added.
        /// </summary>
        public ExcelChunk GetExcelChunk(Stream document)
        {
            ExcelChunk excelChunk = new ExcelChunk();
            StringBuilder sb = new StringBuilder();
            string FontFamily = "Calibri";
            int FontSize = 11;

            IndustrialChartXY model;
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = Int32.MaxValue;
                StreamReader sr = new StreamReader(document);
                // The serializer creates the model with the parameterless constructor and restores
                // only public members, so Data is the table map and the private fields keep their
                // defaults.
                model = serializer.Deserialize<IndustrialChartXY>(sr.ReadToEnd());
            }
            catch (Exception ex)
            {
                throw new Exception("Couldn't get proper data to create ExcelChunk. Error: " + ex.Message);
            }
            Dictionary<string, string> colorTags = new Dictionary<string, string>();
            // Collects one fill colour per digital variable that has a non-null LineColor; the
            // first entry for an ID wins.
            if (model != null && model.Data != null)
            {
                // Collects one fill colour per digital variable with a LineColor. These become
                // styles named "IndustrialChart." plus the tag ID, which the digital cells use
                // while the tag is on; a tag without one uses DigitalOn.
                if (model.Data.ContainsKey("Variables"))
                {
                    int i = 0;
                    for (i = 0; i < model.Data["Variables"].Count; i++)
                    {
                        if (model.Data["Variables"][i].ContainsKey("IsDigital") && model.Data["Variables"][i].ContainsKey("IsDigital") 
                            && Convert.ToBoolean(model.Data["Variables"][i]["IsDigital"]) && model.Data["Variables"][i].ContainsKey("LineColor"))
                        {
                            string key = model.Data["Variables"][i]["ID"].ToString();
                            if (!colorTags.ContainsKey(key) && model.Data["Variables"][i]["LineColor"] != null)
                                colorTags.Add(key, model.Data["Variables"][i]["LineColor"].ToString());
                        }
                    }
                }
            }
            
            // Seven fixed styles follow; cells below refer to them by name: Header for headings,
            // Value for analog cells, AxisX for the X column, Event for the event column,
            // DigitalOn and DigitalOff for digital cells.
            sb.Append("<Style ss:ID=\"IndustrialChart.Header\" >");
            sb.Append("<Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Center\" />");
            sb.Append("<Borders>");
            sb.Append("<Border ss:Position=\"Left\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Top\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Right\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Bottom\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("</Borders>");
            sb.Append("<Font ss:Color=\"#000000\" ss:FontName=\"" + FontFamily + "\" ss:Size=\"" + FontSize + "\" />");
            sb.Append("<Interior ss:Color=\"#BFD4F0\" ss:Pattern=\"Solid\"/>");
            sb.Append("</Style>");

            sb.Append("<Style ss:ID=\"IndustrialChart.Empty\" >");
            sb.Append("<Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Center\" />");
            sb.Append("<Borders>");
            sb.Append("<Border ss:Position=\"Left\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Top\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Right\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Bottom\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("</Borders>");
            sb.Append("<Font ss:Color=\"#000000\" ss:FontName=\"" + FontFamily + "\" ss:Size=\"" + FontSize + "\" />");
            sb.Append("<Interior/>");
            sb.Append("</Style>");

            sb.Append("<Style ss:ID=\"IndustrialChart.Value\" >");
            sb.Append("<Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Center\" />");
            sb.Append("<Borders>");
            sb.Append("<Border ss:Position=\"Left\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Top\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Right\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Bottom\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("</Borders>");
            sb.Append("<Font ss:Color=\"#000000\" ss:FontName=\"" + FontFamily + "\" ss:Size=\"" + FontSize + "\" />");
            sb.Append("<Interior ss:Color=\"#FFFFFF\" ss:Pattern=\"Solid\"/>");
            sb.Append("</Style>");

            sb.Append("<Style ss:ID=\"IndustrialChart.AxisX\" >");
            sb.Append("<Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Center\" />");
            sb.Append("<Borders>");
            sb.Append("<Border ss:Position=\"Left\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Top\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Right\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Bottom\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("</Borders>");
            sb.Append("<Font ss:Color=\"#000000\" ss:FontName=\"" + FontFamily + "\" ss:Size=\"" + FontSize + "\" />");
            sb.Append("<Interior ss:Color=\"#dbe5f1\" ss:Pattern=\"Solid\"/>");
            sb.Append("</Style>");

            sb.Append("<Style ss:ID=\"IndustrialChart.Event\" >");
            sb.Append("<Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Center\" />");
            sb.Append("<Borders>");
            sb.Append("<Border ss:Position=\"Left\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Top\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Right\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Bottom\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("</Borders>");
            sb.Append("<Font ss:Color=\"#000000\" ss:FontName=\"" + FontFamily + "\" ss:Size=\"" + FontSize + "\" />");
            sb.Append("<Interior ss:Color=\"#d7e4bc\" ss:Pattern=\"Solid\"/>");
            sb.Append("</Style>");

            // DigitalOn fills solid green, and its top and bottom borders use the same green as
            // the fill.
            sb.Append("<Style ss:ID=\"IndustrialChart.DigitalOn\" >");
            sb.Append("<Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Center\" />");
            sb.Append("<Borders>");
            sb.Append("<Border ss:Position=\"Left\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Top\" ss:Color=\"#09af1d\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Right\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Bottom\" ss:Color=\"#09af1d\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("</Borders>");
            sb.Append("<Font ss:Color=\"#000000\" ss:FontName=\"" + FontFamily + "\" ss:Size=\"" + FontSize + "\" />");
            sb.Append("<Interior ss:Color=\"#09af1d\" ss:Pattern=\"Solid\"/>");
            sb.Append("</Style>");

            // DigitalOff has no fill, so an off digital cell shows only the blue borders.
            sb.Append("<Style ss:ID=\"IndustrialChart.DigitalOff\" >");
            sb.Append("<Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Center\" />");
            sb.Append("<Borders>");
            sb.Append("<Border ss:Position=\"Left\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Top\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Right\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Bottom\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("</Borders>");
            sb.Append("<Font ss:Color=\"#000000\" ss:FontName=\"" + FontFamily + "\" ss:Size=\"" + FontSize + "\" />");
            sb.Append("<Interior/>");
            sb.Append("</Style>");

            // Adds one style per coloured digital tag, with its LineColor as fill. The ID and the
            // colour are XML-escaped because both come from the data.
            foreach (KeyValuePair<string, string> kvp in colorTags)
            {
                sb.Append("<Style ss:ID=\"IndustrialChart." + System.Security.SecurityElement.Escape(kvp.Key) + "\" >");
                sb.Append("<Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Center\" />");
                sb.Append("<Borders>");
                sb.Append("<Border ss:Position=\"Left\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
                sb.Append("<Border ss:Position=\"Top\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
                sb.Append("<Border ss:Position=\"Right\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
                sb.Append("<Border ss:Position=\"Bottom\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
                sb.Append("</Borders>");
                sb.Append("<Font ss:Color=\"#000000\" ss:FontName=\"" + FontFamily + "\" ss:Size=\"" + FontSize + "\" />");
                sb.Append("<Interior ss:Color=\"" + System.Security.SecurityElement.Escape(kvp.Value) + "\" ss:Pattern=\"Solid\"/>");
                sb.Append("</Style>");
            }

            // The styles are stored before the table is built, so Style is already set on the
            // chunk returned early when there are no variables.
            excelChunk.Style = sb.ToString();

            try
            {
                // The table is built from generic HTML controls whose tag names are SpreadsheetML
                // elements, and is rendered to text at the end.
                HtmlGenericControl table = new HtmlGenericControl("Table");
                if (model.Data != null)
                {
                    List<Dictionary<string, object>> variables = model.Data.ContainsKey("Variables") ? model.Data["Variables"] : null;
                    List<Dictionary<string, object>> analogs = model.Data.ContainsKey("AnalogValues") ? model.Data["AnalogValues"] : null;
                    List<Dictionary<string, object>> digitals = model.Data.ContainsKey("DigitalValues") ? model.Data["DigitalValues"] : null;
                    List<Dictionary<string, object>> events = model.Data.ContainsKey("Events") ? model.Data["Events"] : null;
                    List<Dictionary<string, object>> sections = model.Data.ContainsKey("Sections") ? model.Data["Sections"] : null;
                    // Column widths follow column order: 150 for the X column, then 140 for each
                    // analog variable or 80 for each digital one, then 140 each for events and
                    // sections when present. Example: two analogs, one digital and some events
                    // give 150, 140, 140, 80, 140. Without variables the chunk is returned with
                    // only Style set.
                    if (variables != null && variables.Count > 0)
                    {
                        if (variables.Count > 0)
                        {
                            HtmlGenericControl column = new HtmlGenericControl("Column");
                            column.Attributes.Add("ss:Width", "150");
                            table.Controls.Add(column);
                            for (int i = 0; i < variables.Count; i++)
                            {
                                column = new HtmlGenericControl("Column");
                                // A missing or false IsDigital counts as analog and gets the wider
                                // column.
                                if (!(variables[i].ContainsKey("IsDigital") && Convert.ToBoolean(variables[i]["IsDigital"])))
                                    column.Attributes.Add("ss:Width", "140");
                                else
                                    column.Attributes.Add("ss:Width", "80");
                                table.Controls.Add(column);
                            }
                            if (events != null && events.Count > 0)
                            {
                                column = new HtmlGenericControl("Column");
                                column.Attributes.Add("ss:Width", "140");
                                table.Controls.Add(column);
                            }
                            if (sections != null && sections.Count > 0)
                            {
                                column = new HtmlGenericControl("Column");
                                column.Attributes.Add("ss:Width", "140");
                                table.Controls.Add(column);
                            }
                        }
                    }
                    else
                        return excelChunk;
                    // When there are no analog values only the column definitions are written,
                    // even if digitals or events exist.
                    if (analogs != null && analogs.Count > 0)
                    {
                        HtmlGenericControl tr = new HtmlGenericControl("Row");
                        // idx is the 1-based ss:Index column position of the next heading cell.
                        int idx = 1;
                        HtmlGenericControl td = new HtmlGenericControl("Cell");
                        HtmlGenericControl data = new HtmlGenericControl("Data");
                        td.Attributes.Add("ss:StyleID", "IndustrialChart.Header");
                        td.Attributes.Add("ss:Index", idx.ToString());
                        // MergeDown 1 makes each heading span two rows; the empty Row added below
                        // is the second of them.
                        td.Attributes.Add("ss:MergeDown", "1");
                        data.Attributes.Add("ss:Type", "String");
                        data.InnerHtml = "AxisX";
                        td.Controls.Add(data);
                        tr.Controls.Add(td);
                        idx++;
                        for (int i = 0; i < variables.Count; i++)
                        {
                            td = new HtmlGenericControl("Cell");
                            data = new HtmlGenericControl("Data");
                            td.Attributes.Add("ss:StyleID", "IndustrialChart.Header");
                            td.Attributes.Add("ss:Index", idx.ToString());
                            td.Attributes.Add("ss:MergeDown", "1");
                            data.Attributes.Add("ss:Type", "String");
                            // A variable without a Name is headed Col_ plus its position, e.g.
                            // Col_0.
                            string name = variables[i].ContainsKey("Name") ? variables[i]["Name"].ToString() : "Col_" + i.ToString();
                            data.InnerText = name;
                            td.Controls.Add(data);
                            tr.Controls.Add(td);
                            idx++;
                        }
                        // The row object is already in the table, so the Events heading added to
                        // it next still appears in that row.
                        table.Controls.Add(tr);
                        if (events != null && events.Count > 0)
                        {
                            td = new HtmlGenericControl("Cell");
                            data = new HtmlGenericControl("Data");
                            td.Attributes.Add("ss:StyleID", "IndustrialChart.Header");
                            td.Attributes.Add("ss:Index", idx.ToString());
                            td.Attributes.Add("ss:MergeDown", "1");
                            data.Attributes.Add("ss:Type", "String");
                            data.InnerHtml = "Events";
                            td.Controls.Add(data);
                            tr.Controls.Add(td);
                        }
                        idx++;

                        tr = new HtmlGenericControl("Row");

                        table.Controls.Add(tr);

                        if (analogs != null && analogs.Count > 0)
                        {
                            // The tags and the pivot come from this instance's methods, which also
                            // set XAxisIsTime and EventKeys for the loop below.
                            List<Tag> tags = GetTags(variables);

                            Dictionary<string, Dictionary<string, string>> pivot = PivotTable(tags, analogs, digitals, events, sections);

                            // Keys are ordered as strings. The padding from PivotTable makes this
                            // follow the axis, e.g. 007.0 before 012.5, and tick counts of equal
                            // length compare the same way numbers do.
                            var sortPivot = from x in pivot orderby x.Key select x;

                            foreach (KeyValuePair<string, Dictionary<string, string>> kvp in sortPivot)
                            {
                                tr = new HtmlGenericControl("Row");

                                HtmlGenericControl td1 = new HtmlGenericControl("Cell");
                                HtmlGenericControl data1 = new HtmlGenericControl("Data");
                                td1.Attributes.Add("ss:StyleID", "IndustrialChart.AxisX");
                                if (XAxisIsTime)
                                {
                                    // A time key is turned back into a DateTime from its ticks.
                                    // ToLocalTime treats that value as UTC, and the text uses the
                                    // current culture, typed as String.
                                    data1.InnerText = (new DateTime(Convert.ToInt64(kvp.Key))).ToLocalTime().ToString();
                                    data1.Attributes.Add("ss:Type", "String");
                                }
                                else
                                {
                                    // A numeric key such as 012.5 is typed Number, so Excel shows
                                    // 12.5 without the padding.
                                    data1.InnerText = kvp.Key;
                                    if (IsNumeric(kvp.Key))
                                        data1.Attributes.Add("ss:Type", "Number");
                                    else
                                        data1.Attributes.Add("ss:Type", "String");
                                }
                                td1.Controls.Add(data1);
                                tr.Controls.Add(td1);
                                // Writes one cell per tag in Variables order, matching the heading
                                // columns.
                                for (int i = 0; i < tags.Count; i++)
                                {
                                    Tag tag = tags[i];
                                    td = new HtmlGenericControl("Cell");
                                    data = new HtmlGenericControl("Data");
                                    if (tag.Type == eType.Analog)
                                    {
                                        td.Attributes.Add("ss:StyleID", "IndustrialChart.Value");
                                        // An analog tag with no sample at this X gets an empty
                                        // String cell.
                                        if (kvp.Value.ContainsKey(tag.ID))
                                        {
                                            string value = kvp.Value[tag.ID].ToString();
                                            if (IsNumeric(value))
                                                data.Attributes.Add("ss:Type", "Number");
                                            else
                                                data.Attributes.Add("ss:Type", "String");
                                            data.InnerText = value;
                                        }
                                        else
                                        {
                                            data.Attributes.Add("ss:Type", "String");
                                            data.InnerHtml = "";
                                        }
                                    }
                                    else if (tag.Type == eType.Digital)
                                    {
                                        // An entry for a digital tag at this key flips its state:
                                        // the first entry, a Start, turns it on and shows the
                                        // description, the next, an End, turns it off, and so on.
                                        // Example: spans 10 to 20 and 30 to 40 give on at 10, off
                                        // at 20, on at 30 and off at 40, and the rows in between
                                        // repeat the last state.
                                        if (kvp.Value.ContainsKey(tag.ID))
                                        {
                                            string value = kvp.Value[tag.ID].ToString();
                                            data.Attributes.Add("ss:Type", "String");
                                            tag.Active = !tag.Active;
                                            tag.Value = value;
                                            if (tag.Active)
                                            {
                                                // A tag with its own LineColor uses the style named
                                                // after its ID; any other tag uses DigitalOn.
                                                td.Attributes.Add("ss:StyleID", colorTags.ContainsKey(tag.ID) ? "IndustrialChart." + tag.ID : "IndustrialChart.DigitalOn");
                                                data.InnerText = value;
                                                tag.Value = value;
                                            }
                                            else
                                            {
                                                td.Attributes.Add("ss:StyleID", "IndustrialChart.DigitalOff");
                                            }
                                            // Tag is a struct, so the changed copy must be stored
                                            // back, or the next row would see the old state.
                                            tags[i] = tag;
                                        }
                                        else
                                        {
                                            // A row without an entry for this tag carries its
                                            // current state: while the tag is on, the cell repeats
                                            // the last description in the tag's style.
                                            if (tag.Active)
                                            {
                                                td.Attributes.Add("ss:StyleID", colorTags.ContainsKey(tag.ID) ? "IndustrialChart." + tag.ID : "IndustrialChart.DigitalOn");
                                                data.InnerText = tag.Value;
                                            }
                                            else
                                            {
                                                td.Attributes.Add("ss:StyleID", "IndustrialChart.DigitalOff");
                                                data.InnerHtml = "";
                                            }
                                            data.Attributes.Add("ss:Type", "String");
                                        }
                                    }

                                    td.Controls.Add(data);
                                    tr.Controls.Add(td);
                                }
                                // Events at this X are joined into one cell in EventKeys order,
                                // separated by a comma and a space, e.g. A, B.
                                bool anyEvent = false;
                                bool eventCellAdded = false;

                                if (EventKeys != null)
                                {
                                    for (int i = 0; i < EventKeys.Length; i++)
                                    {
                                        if (kvp.Value.ContainsKey(EventKeys[i]))
                                        {
                                            // A later event at the same X is appended to the data
                                            // element of the cell already added, which the data
                                            // variable still refers to.
                                            if (!eventCellAdded)
                                            {
                                                td = new HtmlGenericControl("Cell");
                                                data = new HtmlGenericControl("Data");
                                                data.Attributes.Add("ss:Type", "String");
                                                td.Attributes.Add("ss:StyleID", "IndustrialChart.Event");
                                                data.InnerText = kvp.Value[EventKeys[i]].ToString();
                                                td.Controls.Add(data);
                                                tr.Controls.Add(td);
                                                anyEvent = true;
                                                eventCellAdded = true;
                                            }
                                            else
                                                data.InnerText = data.InnerText + ", " + kvp.Value[EventKeys[i]].ToString();
                                        }
                                    }
                                }
                                // When the sheet has an event column, rows without events still
                                // get an empty event cell so the columns stay aligned.
                                if (!anyEvent && events != null && events.Count > 0)
                                {
                                    td = new HtmlGenericControl("Cell");
                                    data = new HtmlGenericControl("Data");
                                    data.Attributes.Add("ss:Type", "String");
                                    td.Attributes.Add("ss:StyleID", "IndustrialChart.Event");
                                    data.InnerHtml = "";
                                    td.Controls.Add(data);
                                    tr.Controls.Add(td);
                                }
                                table.Controls.Add(tr);
                            }
                        }
                    }
                }
                // The table is rendered through an HtmlTextWriter into a new builder, and the
                // markup becomes Workbook.
                sb = new StringBuilder();
                StringWriter sw = new StringWriter(sb);
                HtmlTextWriter htmlWriter = new HtmlTextWriter(sw);
                table.RenderControl(htmlWriter);
                excelChunk.Workbook = sb.ToString();
                return excelChunk;
            }
            catch (Exception ex)
            {
                // Errors while building the table are logged and rethrown as Exception with the
                // message added.
                Log.Error("Couldn't get proper data to create ExcelChunk.", ex);
                throw new Exception("Couldn't get proper data to create ExcelChunk. Error: " + ex.Message);
            }
        }

        /// <summary>
        /// The language is not used.
        /// </summary>
        public ExcelChunk GetExcelChunk(Stream document, string language)
        {
            return GetExcelChunk(document);
        }

        /// <summary>
        /// Parses with the invariant culture and the plain float style, so the result matches the
        /// invariant formatting used for the pivot keys and text such as 1,234 stays a String.
        /// </summary>
        private static bool IsNumeric(object Expression)
        {
            try
            {
                double val;
                // Convert.ToString turns null into an empty string, which fails to parse, so null
                // gives false.
                bool ret = double.TryParse(Convert.ToString(Expression),
                System.Globalization.NumberStyles.Float,
                System.Globalization.NumberFormatInfo.InvariantInfo,
                out val);
                return ret;
            }
            catch { return false; }
        }

        #endregion

        #region " PDF "

        /// <summary>
        /// PDF output is not supported: this logs a warning and always throws
        /// NotImplementedException.
        /// </summary>
        public object GetPDFChunk(Stream document)
        {
            Log.Warn("GetPDFChunk() [NotImplementedException]");
            throw new NotImplementedException();
        }

        /// <summary>
        /// The language is not used; this throws the same way.
        /// </summary>
        public object GetPDFChunk(Stream document, string language)
        {
            return GetPDFChunk(document);
        }

        #endregion
    }
}
