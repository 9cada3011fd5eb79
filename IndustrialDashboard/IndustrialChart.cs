/*
 * Turns a DataSet of plant signal tables into a name-keyed dictionary model for a chart widget,
 * and turns the JSON form of that model back into SpreadsheetML styles and a worksheet table. On
 * the way in, table 0 maps table indexes to names, and the Options table is read first so its
 * AxisXIsTime row can switch the time conversion. Every other listed table becomes a list of
 * column-name-to-value dictionaries under its name, but only when a Variables table is listed;
 * otherwise the model carries error fields instead of data. On the way out, PivotTable merges
 * analog, digital and event rows into one map keyed by X value (ticks or a padded number), and the
 * writer emits one sorted sheet row per key, flipping each digital column's on/off state each time
 * its ID recurs. PivotTable leaves the event column IDs in EventKeys and may switch XAxisIsTime
 * off, and the row writer reads both, so it must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Web.Script.Serialization;
using WidgetInterface;
using System.IO;
using System.Web.UI.WebControls;
using System.Web.UI;
using LogHelper;
using System.Web.UI.HtmlControls;
using System.Globalization;
using Translate;


namespace IndustrialDashboard
{
    /// <summary>
    /// Class IndustrialChart
    /// </summary>
    [Serializable]
    public class IndustrialChart : IWidget
    {
        /*Constructores*/
        #region Constructores
        public IndustrialChart()
        {
            // The parameterless form only resets the logger name and leaves Data as an empty
            // dictionary; it is also the constructor JavaScriptSerializer needs when
            // CreateExcelFile rebuilds a model from JSON.
            LogHelper.Log.LoggerName = "";
            Log.Info("Initializing IndustrialChart");
            Data = new Dictionary<string, List<Dictionary<string, object>>>();
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="ds"></param>
        public IndustrialChart(DataSet ds)
        {
            LogHelper.Log.LoggerName = "";
            Log.Info("Initializing IndustrialChart");
            Data = new Dictionary<string, List<Dictionary<string, object>>>();
            // Passes a null language. FillIndustrialChart catches and logs its own failures, so a
            // bad DataSet yields a partly filled or error-marked model instead of an exception
            // from this constructor.
            FillIndustrialChart(ds,null);

        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="language"></param>
        public IndustrialChart(DataSet ds,string language)
        {
            LogHelper.Log.LoggerName = "";
            Log.Info("Initializing IndustrialChart");
            Data = new Dictionary<string, List<Dictionary<string, object>>>();
            // The language is forwarded, but FillIndustrialChart's body never reads it;
            // translation happens only in CreateExcelFile, for the header labels.
            FillIndustrialChart(ds, language);

        }
        #endregion

        //link es un Dictionary generico con un valor int y un valor string
        //El objetivo de link es asociar los datos del mismo tipo que vienen en la variable DataSet
        //coincidencia 0 a 0=AnalogValue,1 a 1=Events,2 a 2=MMU, ... etc...
        private Dictionary<int, string> link;

        //variables that contain the columns name of the secods and digitals Tables.
        private string[] EventKeys;
        private string[] SectionKeys;
        /// <summary>
        /// Public so JavaScriptSerializer writes and reads it. Each key is a table name taken from
        /// the metadata (the code looks up Options, Variables, AnalogValues, DigitalValues, Events
        /// and Sections), and each value is that table's rows as column-name-to-value dictionaries.
        /// It becomes null when FillIndustrialChart finds no data series.
        /// </summary>
        public Dictionary<string, List<Dictionary<string, object>>> Data;
        //Properties for project XFORMER
        public string Message = null;
        /// <summary>
        /// Number, Message and ErrorType stay null unless FillIndustrialChart finds no data series;
        /// then they come from table 0's first row or take their defaults, with Number falling back
        /// on -99.
        /// </summary>
        public int? Number = null;
        public string ErrorType = null;

        //Variable configuration or Axis.X for time or number
        private bool XAxisIsTime = true;
        /// <summary>
        /// Shared Translate instance; its Value method takes the key by ref and replaces it with
        /// the text for the given language, as used for the time and events header labels.
        /// </summary>
        private Translate.Translate translate = Translate.Translate.Instance;
        /// <summary>
        /// Used by CreateExcelFile when no language is given, which is the case for the
        /// one-argument GetExcelChunk.
        /// </summary>
        private string DefaultLanguage = "en-US";
              
        #region Metodos
        /// <summary>
        /// Clase que recibe en su constructor un objeto del tipo DATATABLE de .NET y 
        /// llena sus variables miembros, por su naturaleza estatica, con los valores de
        /// las columnas y filas recibidas, para ser usada como modelo de datos en la MVC 
        /// de este widget. Condiciones que debe cumplir la tabla recibida:
        ///    1.- Debe venir el objeto metadata. Debe tener al menos una tabla de metadata (siempre es la posicion 0).
        ///    2.- La columa id de la tabla metadata debe venir primero es decir en el indice 0.
        /// </summary>
        /// <param name="ds">DATATABLE</param>
        /// <param name="language">El lenguaje en que se debe Serializar los datos</param>
        public void FillIndustrialChart(DataSet ds , string language)
        {
            // Becomes true once any linked table other than Options has been handed to
            // FillStructObject; it decides whether the model keeps its Data or is turned into an
            // error result below.
            bool dataSeries = false;
            try
            {                          
                // A null DataSet skips everything, leaving Data as the empty dictionary from the
                // constructor and the error fields null.
                if (ds !=  null)
                {                              
                    // An empty table collection goes to the else branch, which throws inside this
                    // try.
                    if (ds.Tables.Count > 0)
                    {
                        // Table 0 is the metadata: each row maps a table index to the name under
                        // which that table is stored in Data. link is passed by ref so
                        // FillLinkDictionary can create the dictionary when it is still null.
                        FillLinkDictionary(ds.Tables[0], ref link);
                        int indexOptions = GetTableIndex("Options");
                        // Options is stored before any series table because its AxisXIsTime row
                        // sets XAxisIsTime, which FillStructObject reads while converting
                        // AnalogValues and DigitalValues. The lookup here matches the name exactly
                        // and case-sensitively, unlike the upper-cased switch inside
                        // FillStructObject.
                        if(indexOptions != -1)
                          FillStructObject(ds.Tables[indexOptions], "Options", ref Data);
                        // A Variables entry in the metadata is the gate: without it no table
                        // besides Options is stored, dataSeries stays false and the model becomes
                        // an error result below.
                        int indexVariables = GetTableIndex("Variables");
                        if (indexVariables != -1)
                        {                            
                            // Walks the metadata entries in the dictionary's enumeration order.
                            // Variables itself is stored here like any other listed name, and so
                            // is table 0 if the metadata lists index 0. An index past the last
                            // table makes ds.Tables throw, which the outer catch logs, keeping the
                            // tables stored so far.
                            foreach (KeyValuePair<int, string> pair in link)
                            {
                                if (pair.Key != indexOptions)
                                {
                                    // Each call adds a new key to Data; a name listed twice makes
                                    // the second Add throw inside FillStructObject, which logs it
                                    // and skips that table.
                                    FillStructObject(ds.Tables[pair.Key], pair.Value, ref Data);
                                    // Set even if FillStructObject swallowed an exception for this
                                    // table, so dataSeries means a table was attempted, not that
                                    // it was stored.
                                    dataSeries = true;
                                }
                            }
                        }                     
                    }
                    else
                    {
                        // An empty DataSet throws inside the try, so the catch below logs it and
                        // the no-series block is skipped; the caller sees Data still empty and the
                        // error fields null.
                        LogHelper.Log.Warn("Metada is required.");
                        throw new NotImplementedException("Metada is required.");
                    }
                    if (!dataSeries)
                    {
                        // Clearing Data leaves only the error fields in the serialized model. Each
                        // field is then taken from table 0's first row when that table has a
                        // column of the same name, and otherwise falls back on its own default.
                        Data = null;
                        
                        // ds and the table count were already checked above; what matters here is
                        // whether table 0 has a first row. With no metadata rows, all three fields
                        // take their defaults.
                        if (ds != null && ds.Tables != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 && ds.Tables[0].Rows[0].ItemArray != null)
                        {
                            // Properties for project XFORMER
                            if (ds.Tables[0].Columns["ErrorNumber"] != null)
                            {
                                // Convert.ToInt32 throws on a DBNull or non-numeric ErrorNumber,
                                // which ends in the catch with Number, ErrorType and Message still
                                // unset.
                                Number = Convert.ToInt32(ds.Tables[0].Rows[0]["ErrorNumber"]);
                            }
                            else
                            {
                                // -99 marks an error without a number, used whenever table 0 has
                                // no ErrorNumber column.
                                Number = -99;
                            }
                            if (ds.Tables[0].Columns["ErrorType"] != null)
                            {
                                ErrorType = Convert.ToString(ds.Tables[0].Rows[0]["ErrorType"]);
                            }
                            else
                            {
                                ErrorType = "Invalid Variables";
                            }
                            if (ds.Tables[0].Columns["Message"] != null)
                            {
                                Message = Convert.ToString(ds.Tables[0].Rows[0]["Message"]);
                            }
                            else
                            {
                                Message = "The current view do not have availables variables.";
                            }
                        }
                        else 
                        {
                            // The same defaults as the per-column fallbacks above, used when table
                            // 0 has no rows at all.
                            Number = -99;
                            ErrorType = "Invalid Variables";
                            Message = "The current view do not have availables variables.";
                        }
                    }                 
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged at both warn and error level and not rethrown, so the
                // model is left in whatever state it had reached.
                Log.Warn(ex.Message, ex);
                Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Linear search of link by exact, case-sensitive name. Returns the table index of the
        /// first match in enumeration order, or -1 when link is null or lists no such name; callers
        /// test for -1 before indexing ds.Tables.
        /// </summary>
        private int GetTableIndex(string Name)
        {
            if (link != null)
            {
                foreach (KeyValuePair<int, string> pair in link)
                    if (pair.Value == Name)
                        return pair.Key;
            }
            return -1;
        }

        /// <summary>
        /// Fill linkDictionary by a Table in a Dictionary
        /// </summary>
        /// <param name="dt">DataTable with 2 columns</param>
        /// <param name="l">New Dictionary with int,string values</param>
        private void FillLinkDictionary(DataTable dt, ref Dictionary<int, string> l)
        {
            // Only the first two columns of each row are read, by position: column 0 converted to
            // int as the table index and column 1 to string as the name.
            try 
            {
                // l is a ref alias of the field the caller passes, which is link, so creating link
                // here also makes l non-null for the Add calls below.
                if (l == null)
                    link = new Dictionary<int, string>();
                // A duplicate index or an id that cannot be converted throws from Add or Convert;
                // the catch logs it and the rows after it are not read, so link keeps only the
                // earlier entries.
                if (dt != null)
                {
                    // Fills Dictionary with Values located in the metadata table. 
                    // where: 
                    //        [int]    IDs , 
                    //        [string] Names that are going to be used as index in the Data Diccionary.
                    foreach (DataRow row in dt.Rows)
                        l.Add(Convert.ToInt32(row.ItemArray[0]), Convert.ToString(row.ItemArray[1]));
                }
            }
            catch(Exception ex)
            {
                Log.Warn(ex.Message, ex);
                Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        ///  Crea una estructura que representa el modelo de datos requerido por este Widget para su funcionamiento.
        ///  Opciones: 
        ///             1.- Debe venir una tabla de opciones con el valor de AxisY (double) y AxisX (bool) y 
        ///               LegendsVisible (bool) y el timebox
        ///             2.- Debe venir una tabla por cada una de las variables
        /// </summary>
        /// <param name="dt">Datatable con los valores de un grupo de datos a mostrar (Estructura datos variables por ejemplo)</param>
        /// <param name="name">Tipo de la estructura de datos en este caso dt Variables.</param>
        /// <param name="md">Diccionario con la Metadata del Rango.</param>
        private void FillStructObject(DataTable dt, string name, ref Dictionary<string, List<Dictionary<string, object>>> md)
        {
            // Each branch copies every column of every row into a dictionary keyed by column name
            // and adds the resulting list under name; the branches differ only in which columns
            // get special treatment. md.Add throws when name is already present, and the catch
            // then drops the table apart from the log entry.
            try
            {               
                // A fresh list per call, so each table's rows end up in their own Data entry.
                List<Dictionary<string, object>> ldata = new List<Dictionary<string, object>>();
                // A null table is still registered, with a null list, so the name is present in
                // Data but has no rows.
                if (dt != null)
                {
                    // Column names are collected in column order, so names[i] lines up with
                    // row.ItemArray[i] in the loops below.
                    List<string> names = new List<string>();
                    //Recupera los nombres de las columnas
                    switch (name.ToUpper())
                    {
                        // AnalogValues: only the XValue column gets converted; every other column,
                        // such as ID, YValue, YMinValue and YMaxValue read by PivotTable, is
                        // copied unchanged.
                        case "ANALOGVALUES":
                            foreach (DataColumn c in dt.Columns)
                                names.Add(c.ColumnName);
                            foreach (DataRow row in dt.Rows)
                            {
                                Dictionary<string, object> varData = new Dictionary<string, object>();
                                for (int i = 0; i < row.ItemArray.Length; i++)
                                {
                                    // The column name is compared upper-cased, so xvalue or XVALUE
                                    // also match; the stored key keeps the table's own spelling,
                                    // while PivotTable later reads it as XValue exactly.
                                    if (names[i].ToUpper() == "XVALUE")
                                    {
                                        switch (row.ItemArray[i].GetType().ToString().ToUpper())
                                        {
                                            case "SYSTEM.DECIMAL":  //Value is milliseconds
                                                //The X Axis is a time , so, it is transformed from ticks to DateTime
                                                if (XAxisIsTime)
                                                    varData.Add(names[i], new DateTime(Convert.ToInt64(row.ItemArray[i]) * 10000));
                                                else
                                                    varData.Add(names[i], row.ItemArray[i]);
                                                break;
                                            default:
                                                // A cell whose runtime type name contains DATETIME
                                                // is stored as text in yyyy/MM/dd HH:mm:ss.fff form,
                                                // keeping milliseconds; PivotTable later parses it
                                                // back with Convert.ToDateTime. DBNull and numeric
                                                // cells keep their original value.
                                                if (row.ItemArray[i].GetType().ToString().ToUpper().IndexOf("DATETIME") != -1)
                                                    varData.Add(names[i], Convert.ToDateTime(row.ItemArray[i]).ToString("yyyy/MM/dd HH:mm:ss.fff"));
                                                else
                                                    varData.Add(names[i], row.ItemArray[i]);
                                                break;
                                        }
                                    }
                                    else
                                        varData.Add(names[i], row.ItemArray[i]);
                                }
                                // One dictionary per source row, in row order, so list position
                                // matches the table's row order.
                                ldata.Add(varData);
                            }
                            md.Add(name, ldata);
                            break;                            
                        // DigitalValues: Start and End get the same conversion that XValue gets
                        // for analogs; ID, Description and every other column are copied
                        // unchanged.
                        case "DIGITALVALUES":
                            foreach (DataColumn c in dt.Columns)
                                names.Add(c.ColumnName);
                            foreach (DataRow row in dt.Rows)
                            {
                                Dictionary<string, object> varData = new Dictionary<string, object>();
                                for (int i = 0; i < row.ItemArray.Length; i++)
                                {
                                    // Both boundary columns are matched upper-cased, like XValue
                                    // above; PivotTable reads them back as Start and End exactly.
                                    if ((names[i].ToUpper() == "START") || (names[i].ToUpper() == "END"))
                                    {
                                        switch (row.ItemArray[i].GetType().ToString().ToUpper())
                                        {
                                            case "SYSTEM.DECIMAL":  //Value is milliseconds
                                                //The X Axis is a time , so, it is transformed from ticks to DateTime
                                                if (XAxisIsTime)
                                                    varData.Add(names[i], new DateTime(Convert.ToInt64(row.ItemArray[i]) * 10000));
                                                else
                                                    varData.Add(names[i], row.ItemArray[i]);
                                                break;
                                            default:
                                                // As for analogs, a DateTime boundary becomes
                                                // millisecond-precision text and any other value is
                                                // kept as it came.
                                                if (row.ItemArray[i].GetType().ToString().ToUpper().IndexOf("DATETIME") != -1)
                                                    varData.Add(names[i], Convert.ToDateTime(row.ItemArray[i]).ToString("yyyy/MM/dd HH:mm:ss.fff"));
                                                else
                                                    varData.Add(names[i], row.ItemArray[i]);
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        varData.Add(names[i], row.ItemArray[i]);                                                           
                                    }
                                }
                                ldata.Add(varData);
                            }
                            md.Add(name, ldata);
                            break ;
                        // Options: each row is copied whole; a row naming AxisXIsTime also updates
                        // XAxisIsTime.
                        case "OPTIONS":
                            foreach (DataColumn c in dt.Columns)
                                names.Add(c.ColumnName);
                            foreach (DataRow row in dt.Rows)
                            {
                                Dictionary<string, object> varData = new Dictionary<string, object>();
                                for (int i = 0; i < row.ItemArray.Length; i++)
                                {
                                    // Only a column named NAME, in any case, is inspected; every
                                    // other column is just copied by the Add after the switch.
                                    switch (names[i].ToUpper())
	                                {
		                                case "NAME":
                                                // A Name of AxisXIsTime in any case sets XAxisIsTime
                                                // from that row's IndustrialChart.Value column.
                                                // Convert.ToBoolean must accept that value; a
                                                // failure ends in the catch before md.Add, so
                                                // Options then does not appear in Data at all.
                                                if (row.ItemArray[i].ToString().ToUpper() == "AXISXISTIME")
                                                    XAxisIsTime = Convert.ToBoolean(row["IndustrialChart.Value"]);
                                            break;
	                                }   
                                    // The Name column is copied too, so the serialized Options
                                    // rows keep both the name and its value.
                                    varData.Add(names[i], row.ItemArray[i]);                        
                                }
                                ldata.Add(varData);
                            }
                            md.Add(name, ldata);
                            break;
                        // Events, Sections, Variables and any other name land here and are copied
                        // without conversion, so an event XValue keeps whatever type the query
                        // returned.
                        default: //Events and Sections
                            foreach (DataColumn c in dt.Columns)
                                names.Add(c.ColumnName);
                            foreach (DataRow row in dt.Rows)
                            {
                                Dictionary<string, object> varData = new Dictionary<string, object>();
                                for (int i = 0; i < row.ItemArray.Length; i++)
	                                {
                                        varData.Add(names[i], row.ItemArray[i]);
	                                }
                                ldata.Add(varData);
                            }
                            md.Add(name, ldata);
                            break;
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
        /// Verify if the tags contains the ID 
        /// </summary>
        /// <param name="tags">List of tags</param>
        /// <param name="ID">Tag ID </param>
        /// <returns>True or False</returns>
        private bool Contains(List<Tag> tags, string ID) 
        {
            // Linear scan by exact, case-sensitive ID; PivotTable uses it to decide whether a
            // series row belongs to a listed variable.
            for (int i = 0; i < tags.Count; i++)
	        {
		    if (tags[i].ID == ID)
                return true ;
	        }

            return false;
        }

        private int CompareKey(IComparer<KeyValuePair<string, Dictionary<string, string>>> Key1, IComparer<KeyValuePair<string, Dictionary<string, string>>> Key2)
        {
            return 1 ;
        }

        /// <summary>
        /// Este metodo estructura los valores para enviarlos en el modelo de datos
        /// toma los valores y crea una estructura para enviar todos los datos
        /// en una tabla pivote organizados en llave y valores
        /// </summary>
        /// <param name="tags"></param>
        /// <param name="analogs"></param>
        /// <param name="digitals"></param>
        /// <param name="events"></param>
        /// <param name="sections"></param>
        /// <returns>Valores pivoteados para enviar en la estructura</returns>
        private Dictionary<string, Dictionary<string, string>> PivotTable(List<Tag> tags, List<Dictionary<string, object>> analogs,
                                        List<Dictionary<string, object>> digitals, List<Dictionary<string, object>> events, List<Dictionary<string, object>> sections)
        {
            // Builds a map from X key to a small map of column ID to cell text. Keys are ticks
            // when XAxisIsTime holds, otherwise X values formatted as #000.0# in the invariant
            // culture. Analog and digital rows are kept only when their ID is in tags,
            // while event rows are always kept. Any exception returns null, which makes
            // CreateExcelFile write headers without data rows.
            try
            {
                Dictionary<string, Dictionary<string, string>> p_table = new Dictionary<string, Dictionary<string, string>>();
                // tagID caches the last ID looked up, and Display and tag hold the lookup result
                // for it; they are recomputed only when the ID changes, so rows grouped by ID keep
                // lookups rare.
                string tagID = "";

                bool Display = false;
                // Decides whether the current analog reading is stored; it is set at the start of
                // each reading, cleared by a key collision and set again by a successful retry.
                bool OriginalKeyNotModified = true;
                Tag tag=null;
                #region Analogs
                if (analogs != null)
                {
                    // Probes only the first analog XValue; later rows are assumed to be of the
                    // same kind.
                    if (analogs.Count > 0)
                    {
                        try
                        {
                            string xasDate = analogs[0]["XValue"].ToString();
                            DateTime x = Convert.ToDateTime(xasDate);
                           }
                        catch (Exception ex)
                        {
                            // XAxisIsTime is switched off for this instance and nothing here turns
                            // it back on, so the digital and event keys below and the time column
                            // in CreateExcelFile all follow it.
                            XAxisIsTime = false;
                        }
                    }

                    for (int i = 0; i < analogs.Count; i++)
                    {
                        OriginalKeyNotModified = true;
                        string key = analogs[i]["XValue"].ToString();
                        // On a time axis the key is the tick count, which sorts correctly as a
                        // string since ticks of ordinary timestamps share a digit count.
                        if(XAxisIsTime)
                            key = Convert.ToDateTime(analogs[i]["XValue"]).Ticks.ToString();
                        else
                        {
                            double k = Convert.ToDouble(key);
                            // Example: XValue 7.5 becomes 007.5 and 1234 becomes 1234.0. Padding
                            // to three integer digits makes string order match numeric order for
                            // values from 0 up to 999.99.
                            key = k.ToString("#000.0#", CultureInfo.InvariantCulture);
                        }
                        // Each analog reading gets its own key. When an earlier reading of any tag
                        // already holds it, the key is moved forward one unit at a time for up to
                        // 20 tries: one tick on a time axis, 1.0 on a numeric one. Example: 005.0
                        // taken, then 006.0 is tried, then 007.0, and so on.
                        if (p_table.ContainsKey(key))
                        {
                            OriginalKeyNotModified = false ;
                            for (int j = 0; j < 20; j++)
                            {
                                if(XAxisIsTime)
                                {
                                    key = ( Convert.ToInt64(key) + 1).ToString();
                                }
                                else
                                {
                                    key = (Convert.ToDouble(key, CultureInfo.InvariantCulture) + 1).ToString("#000.0#", CultureInfo.InvariantCulture);
                                }
                                // The first free key ends the search; if all 20 are taken, the
                                // flag stays false and this reading is not stored.
                                if (!p_table.ContainsKey(key))
                                {
                                    OriginalKeyNotModified = true ;
                                    break;
                                }
                            }
                        }

                        // The reading is written only while the flag holds; the key used is either
                        // the original one or the shifted free one.
                        if(OriginalKeyNotModified)
                        {
                            Dictionary<string, string> dic = new Dictionary<string, string>();
                            string ID = analogs[i]["ID"].ToString() ;
                            // The tag lookup runs only when the ID differs from the previous
                            // row's, so Display and tag are reused across consecutive readings of
                            // one variable.
                            if (ID != tagID )
                            {
                                tagID = ID;
                                if (Contains(tags,ID))
                                    Display = true;
                                else
                                    Display = false;

                                for (int k = 0; k < tags.Count; k++)
                                {
                                    if (tags[k].ID == ID)
                                    {
                                        tag = tags[k];
                                        break;
                                    }
                                }
                            }
                            
                            if (Display)
                            {
                                // Cloud tags store the band as min|max, for example YMinValue 2
                                // and YMaxValue 5 give 2|5, and CreateExcelFile splits that into
                                // its Min and Max columns. Each row must have YMinValue and
                                // YMaxValue keys; a missing one throws and the whole pivot returns
                                // null.
                                if (tag != null && 
                                        (tag.Mode == eMode.Cloud || tag.Mode == eMode.HeavyCloud))
                                {
                                    string YMinValue;
                                    string YMaxValue;
                                    if (analogs[i]["YMinValue"] != null)
                                        YMinValue = analogs[i]["YMinValue"].ToString();
                                    else
                                        YMinValue = "";

                                    if (analogs[i]["YMaxValue"] != null)
                                        YMaxValue = analogs[i]["YMaxValue"].ToString();
                                    else
                                        YMaxValue = "";

                                    dic.Add(ID, YMinValue +"|"+ YMaxValue);
                                    // Safe to add because the key was either free or replaced by a
                                    // free one above; each entry holds only this one ID.
                                    p_table.Add(key, dic);
                                }
                                else
                                {
                                    string value;
                                    // Curve tags store the YValue as text; a missing YValue key
                                    // throws like the cloud keys above.
                                    if (analogs[i]["YValue"] != null)
                                        value = analogs[i]["YValue"].ToString();
                                    else
                                        value = "";
                                    dic.Add(ID, value);
                                    p_table.Add(key, dic);
                                }
                            }

                        }
                    }
                }
                #endregion

                #region Digitals
                // The lookup cache is reset so the first digital row is looked up afresh.
                tagID = "";
                Display = false;
                if(digitals != null)
                {
                    for (int i = 0; i < digitals.Count; i++)
                    {
                        bool ContainsKey;

                        // Like analog keys, digital keys on a numeric axis are run through the
                        // #000.0# format, so readings at the same X share a row.
                        string key = digitals[i]["Start"].ToString() ;
                        if (XAxisIsTime)
                            key = Convert.ToDateTime(digitals[i]["Start"]).Ticks.ToString();
                        else
                            key = Convert.ToDouble(key).ToString("#000.0#", CultureInfo.InvariantCulture);
                        // Checked before the lookup; the Start entry marks the point where the
                        // signal turns on.
                        ContainsKey = p_table.ContainsKey(key);

                        string ID = digitals[i]["ID"].ToString();
                        if (ID != tagID)
                        {
                            tagID = ID;
                            if (Contains(tags, ID))
                                Display = true;
                            else
                                Display = false;
                        }

                        // Hidden digital variables still have their End key processed below, but
                        // nothing is written for them there either, because Display is checked
                        // again.
                        if (Display)
                        {
                            string value;
                            if (digitals[i]["Description"] != null)
                                value = digitals[i]["Description"].ToString();
                            else
                                value = "";
                            // When the key is shared with another series, this ID joins its map.
                            // If the same ID is already at that key, the Start moves one unit
                            // later into a new map, one tick or 1.0 as for analogs; Add throws if
                            // the shifted key is also taken, ending in the catch and a null
                            // result.
                            if (ContainsKey )
                            {
                                if (p_table[key].ContainsKey(ID))
                                {
                                    key = XAxisIsTime ? (Convert.ToInt64(key) + 1).ToString() : (Convert.ToDouble(key, CultureInfo.InvariantCulture) + 1).ToString("#000.0#", CultureInfo.InvariantCulture);
                                    Dictionary<string, string> dic = new Dictionary<string, string>();
                                    dic.Add(ID, value);
                                    p_table.Add(key, dic);
                                }
                                else
                                {
                                    p_table[key].Add(ID, value);
                                } 
                            }
                            else
                            {
                                Dictionary<string, string> dic = new Dictionary<string, string>();
                                dic.Add(ID, value);
                                p_table.Add(key, dic);
                            }
                        }



                        // The End entry marks where the signal turns off. CreateExcelFile flips a
                        // digital column's state each time its ID appears in a row, so the Start
                        // and End entries together bound the on span.
                        key = digitals[i]["End"].ToString();
                        if (XAxisIsTime)
                            key = Convert.ToDateTime(digitals[i]["End"]).Ticks.ToString();
                        else
                            key = Convert.ToDouble(key).ToString("#000.0#", CultureInfo.InvariantCulture);
                        // The ID check inside repeats the one above; tagID already equals ID at
                        // this point, so Display carries over from the Start step.
                        if (p_table.ContainsKey(key))
                        {
                            if (ID != tagID)
                            {
                                tagID = ID;
                                if (Contains(tags, ID))
                                    Display = true;
                                else
                                    Display = false;
                            }
                            if (Display)
                            {
                                string value;
                                if (digitals[i]["Description"] != null)
                                    value = digitals[i]["Description"].ToString();
                                else
                                    value = "";
                                // If the End lands on a key already holding this ID, for example a
                                // Start at the same instant, the ID is removed instead of added,
                                // so the two flips cancel and a zero-length pulse leaves no on
                                // cell.
                                if (p_table[key].ContainsKey(ID))
                                {
                                    p_table[key].Remove(ID);
                                }
                                else
                                {
                                    p_table[key].Add(ID, value);
                                }
                            }
                        }
                        else
                        {
                            // A new key gets its own map holding only this ID, written only for
                            // displayed variables.
                            Dictionary<string, string> dic = new Dictionary<string, string>();
                            if (ID != tagID)
                            {
                                tagID = ID;
                                if (Contains(tags, ID))
                                    Display = true;
                                else
                                    Display = false;
                            }
                            if (Display)
                            {
                                string value;
                                if (digitals[i]["Description"] != null)
                                    value = digitals[i]["Description"].ToString();
                                else
                                    value = "";
                                dic.Add(ID, value);
                                p_table.Add(key, dic);
                            }
                        }
                    }
                }
                #endregion

                #region Events
                // Events are not filtered by tags, so this reset only keeps the variables
                // consistent with the other sections.
                tagID = "";
                Display = false;
                if(events != null)
                {
                    // EventKeys is rebuilt with one slot per event and kept on the instance;
                    // CreateExcelFile walks it in order to collect the event texts of each row.
                    EventKeys = new string[events.Count];
                        for (int i = 0; i < events.Count; i++)
                        {
                            string key = events[i]["XValue"].ToString();
                            if (XAxisIsTime)
                                key = Convert.ToDateTime(events[i]["XValue"]).Ticks.ToString();
                            else
                                key = Convert.ToDouble(key).ToString("#000.0#", CultureInfo.InvariantCulture);
                            // The row index makes each ID unique even when types repeat, for
                            // example type Alarm at index 3 gives Alarm_Event_3. That is why
                            // adding to an existing key's map cannot collide and why events never
                            // need shifted keys.
                            string ID = events[i]["EventType"].ToString() + "_Event_" + i;

                            
                            string value;
                            if (events[i]["Description"] != null)
                                value = events[i]["Description"].ToString();
                            else
                                value = "";

                            // An event sharing an X value with analog or digital readings joins
                            // that key's map, so it appears on the same sheet row.
                            if (p_table.ContainsKey(key))
                                p_table[key].Add(ID, value);
                            else
                            {
                                Dictionary<string, string> Desc = new Dictionary<string, string>();
                                Desc.Add(ID, value);
                                p_table.Add(key, Desc);
                            }
                            EventKeys[i] = ID;
                        }
                }
                #endregion

                // The map is unordered; CreateExcelFile sorts the keys before writing rows.
                return p_table;
                
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message, ex);
                Log.Error(ex.Message, ex);
                return null;
            }
        }


        /// <summary>
        /// Este metodo retorna una lista con todos los ID TIPOS
        /// que se mostraran en la estructura
        /// Filtros (En el caso del Excel solo se imprimiran los puntos que se muestreen en el documento
        /// </summary>
        /// <param name="table">Tabla de donde salen los datos que se van a presntar</param>
        /// <returns>Lista de los Tags de determinado tipo</returns>
        private List<Tag> GetTags(List<Dictionary<string, object>> table)
        {
            // Builds one Tag per Variables row, in row order, which fixes the order of the value
            // cells in each sheet row; the column widths and headers follow the same row order.
            // Returns null for a null table or on any exception, such as a row without an ID key.
            try
            {
                if(table!= null)
                {
                    List<Tag> tags = new List<Tag>();
                    for (int j = 0; j < table.Count; j++)
                    {
                        // Type is Digital only when IsDigital is present, non-null and converts to
                        // true; anything else counts as Analog.
                        Tag tag = new Tag { ID = table[j]["ID"].ToString(),
                                Type = (table[j].ContainsKey("IsDigital") && table[j]["IsDigital"] != null && Convert.ToBoolean(table[j]["IsDigital"]) ? eType.Digital : eType.Analog)
                           };
                        // Mode defaults to CURVE when the column is absent, so the initial POINT
                        // is always overwritten. POINT, CURVE and unknown text become Curve, CLOUD
                        // and HEAVYCLOUD become Cloud, so eMode.Point and eMode.HeavyCloud are
                        // never assigned here.
                        string mode = "POINT";
                        
                        if(table[j].ContainsKey("Mode"))
                            mode =Convert.ToString( table[j]["Mode"]);
                         else
                            mode = "CURVE";

                        switch (mode.ToUpper())
                        {
                            case "POINT":
                                tag.Mode = eMode.Curve;
                                break;
                            case "CURVE":
                                tag.Mode = eMode.Curve;
                                break;
                            case "CLOUD":
                                tag.Mode = eMode.Cloud;
                                break;
                            case "HEAVYCLOUD":
                                tag.Mode = eMode.Cloud;
                                break;
                            default:
                                tag.Mode = eMode.Curve;
                                break;
                        }

                        // Each Tag starts inactive with no value; the digital on/off state is
                        // built up only while CreateExcelFile writes rows.
                        tags.Add(tag);
                    }
                    return tags;
                }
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
        /// Busca si un valor es un numero
        /// </summary>
        /// <param name="Expression"> </param>
        /// <returns>Devuelve un true o false</returns>
        private static bool IsNumeric(object Expression)
        {
            // Variable to collect the Return value of the TryParse method.
            try
            {
                // Parses with NumberStyles.Float under the invariant culture, so text like 1.5 or
                // a value with surrounding spaces counts as a number, while text like 1,234 or abc
                // does not. The result decides whether a cell is typed Number or String.
                bool isNum;

                // Define variable to collect out parameter of the TryParse method. If the conversion fails, the out parameter is zero.
                double retNum;

                // The TryParse method converts a string in a specified style and culture-specific format to its double-precision floating point number equivalent.
                // The TryParse method does not generate an exception if the conversion fails. If the conversion passes, True is returned. If it does not, False is returned.
                isNum = Double.TryParse(Convert.ToString(Expression), System.Globalization.NumberStyles.Float, System.Globalization.NumberFormatInfo.InvariantInfo, out retNum);
                return isNum;
            }
            catch
            {
                // Any failure in the conversion reads as not numeric, so the cell is typed String.
                return false;
            }
        }

        /// <summary>
        /// Reads the whole stream as JSON, rebuilds a model through the parameterless constructor,
        /// then fills two strings on the returned ExcelChunk: Style with SpreadsheetML Style
        /// elements and Workbook with the rendered Table. The model only supplies Data; GetTags,
        /// PivotTable and the row writer run on this instance, so its XAxisIsTime and EventKeys are
        /// the ones changed and read.
        /// </summary>
        private ExcelChunk CreateExcelFile(Stream document, string language)
        {
            ExcelChunk excelFile = new ExcelChunk();
            // A null language falls back on en-US for the translated header labels.
            if (language == null)
            {
                language = DefaultLanguage;
            }
            //Aqui convertimos la informacion en una tabla simple
            StringBuilder sb = new StringBuilder();
            // Every style below uses this font, so changing it here changes all cells.
            string fontName = "Calibri";
            int fontSize = 11;
            IndustrialChart model;
            try
            {
                // MaxJsonLength is raised to Int32.MaxValue so long series are not rejected by the
                // serializer's default length limit.
                var m_serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                StreamReader sr = new StreamReader(document);

                //Deserializar estructura
                model = m_serializer.Deserialize<IndustrialChart>(sr.ReadToEnd());
                //aqui en model ya se tiene la estructura de la data requerida.

            }
            catch (Exception e)
            {
                // Read or JSON errors surface as a plain Exception whose message includes the
                // original one.
                throw new Exception("Couldn't get proper data to create ExcelChunk. Error: " + e.Message);

            }

            #region XML_Format

            //Estilo de la celda del encabezado , este estilo tambien viene despues en la hoja de excel 
            //porque ahi se vuelve a construir para tener las propiedade de la hoja
            Dictionary<string, string> variableColors = new Dictionary<string, string>();
            // Collects one fill color per digital variable ID, preferring LineColor over
            // FillColor; the first row for an ID wins. Each entry becomes a style named
            // IndustrialChart.<ID> that the digital cells use for their on state.
            if (model != null && model.Data != null && model.Data.ContainsKey("Variables")) 
            {
                for (int i = 0; i < model.Data["Variables"].Count; i++)
                {
                    if (model.Data["Variables"][i].ContainsKey("IsDigital") && model.Data["Variables"][i].ContainsKey("IsDigital")
                            && Convert.ToBoolean(model.Data["Variables"][i]["IsDigital"])
                            && (model.Data["Variables"][i].ContainsKey("LineColor") || model.Data["Variables"][i].ContainsKey("FillColor")))
                    {
                        string varName = model.Data["Variables"][i]["ID"].ToString() ;
                        if (!variableColors.ContainsKey(varName))
                        {
                            if (model.Data["Variables"][i].ContainsKey("LineColor") && model.Data["Variables"][i]["LineColor"] != null)
                                variableColors.Add(varName, model.Data["Variables"][i]["LineColor"].ToString());
                            else if (model.Data["Variables"][i].ContainsKey("FillColor") && model.Data["Variables"][i]["FillColor"] != null)
                                variableColors.Add(varName, model.Data["Variables"][i]["FillColor"].ToString());
                        }
                    }
                }
            }


            // Each style ID defined here is referenced by the cells below through ss:StyleID. The
            // styles share borders, font and centering and differ mainly in fill: header, value,
            // time axis, event and digital off.
            sb.Append("<Style ss:ID=\"IndustrialChart.Header\" >");
            sb.Append("<Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Center\" />");
            sb.Append("<Borders>");
            sb.Append("<Border ss:Position=\"Left\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Top\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Right\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Bottom\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("</Borders>");
            sb.Append("<Font ss:Color=\"#000000\" ss:FontName=\"" + fontName + "\" ss:Size=\"" + fontSize + "\" />");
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
            sb.Append("<Font ss:Color=\"#000000\" ss:FontName=\"" + fontName + "\" ss:Size=\"" + fontSize + "\" />");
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
            sb.Append("<Font ss:Color=\"#000000\" ss:FontName=\"" + fontName + "\" ss:Size=\"" + fontSize + "\" />");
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
            sb.Append("<Font ss:Color=\"#000000\" ss:FontName=\"" + fontName + "\" ss:Size=\"" + fontSize + "\" />");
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
            sb.Append("<Font ss:Color=\"#000000\" ss:FontName=\"" + fontName + "\" ss:Size=\"" + fontSize + "\" />");
            sb.Append("<Interior ss:Color=\"#d7e4bc\" ss:Pattern=\"Solid\"/>");
            sb.Append("</Style>");

            sb.Append("<Style ss:ID=\"IndustrialChart.DigitalOn\" >");
            sb.Append("<Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Center\" />");
            sb.Append("<Borders>");
            sb.Append("<Border ss:Position=\"Left\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Top\" ss:Color=\"#09af1d\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Right\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Bottom\" ss:Color=\"#09af1d\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("</Borders>");
            sb.Append("<Font ss:Color=\"#000000\" ss:FontName=\"" + fontName + "\" ss:Size=\"" + fontSize + "\" />");
            sb.Append("<Interior ss:Color=\"#09af1d\" ss:Pattern=\"Solid\"/>");
            sb.Append("</Style>");

            // Used for every digital cell in the off state, whatever the variable.
            sb.Append("<Style ss:ID=\"IndustrialChart.DigitalOff\" >");
            sb.Append("<Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Center\" />");
            sb.Append("<Borders>");
            sb.Append("<Border ss:Position=\"Left\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Top\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Right\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("<Border ss:Position=\"Bottom\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            sb.Append("</Borders>");
            sb.Append("<Font ss:Color=\"#000000\" ss:FontName=\"" + fontName + "\" ss:Size=\"" + fontSize + "\" />");
            sb.Append("<Interior/>");
            sb.Append("</Style>");

            // Dynamic variables colors
            foreach (var variable in variableColors)
            {
                // The style ID is built the same way as in the digital cell code below,
                // IndustrialChart followed by the variable ID, so the two must stay in step.
                sb.Append("<Style ss:ID=\"IndustrialChart." + variable.Key + "\" >");
                sb.Append("<Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Center\" />");
                sb.Append("<Borders>");
                sb.Append("<Border ss:Position=\"Left\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
                sb.Append("<Border ss:Position=\"Top\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
                sb.Append("<Border ss:Position=\"Right\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
                sb.Append("<Border ss:Position=\"Bottom\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
                sb.Append("</Borders>");
                sb.Append("<Font ss:Color=\"#000000\" ss:FontName=\"" + fontName + "\" ss:Size=\"" + fontSize + "\" />");
                // The color text is written into ss:Color unchanged, so it has to be in the
                // #RRGGBB form the fixed styles use.
                sb.Append("<Interior ss:Color=\"" + variable.Value + "\" ss:Pattern=\"Solid\"/>");
                sb.Append("</Style>");
            }
            #endregion

            // Only the Style elements are stored here; the chunk carries no surrounding Styles or
            // Workbook element.
            excelFile.Style = sb.ToString();

            //Ensamblar el Workbook
            try
            {
                // Root element of the sheet: Column elements first, then Row elements. Nothing is
                // rendered until RenderControl at the end, so children added to a row after it
                // joined the table still come out.
                HtmlGenericControl Table = new HtmlGenericControl("Table");

                if (model.Data != null)
                {
                    // Keys are looked up case-sensitively; a table listed under another spelling
                    // counts as missing.
                    List<Dictionary<string, object>> tableVariables = model.Data.ContainsKey("Variables") ? model.Data["Variables"] : null;
                    List<Dictionary<string, object>> tableAnalogs = model.Data.ContainsKey("AnalogValues") ? model.Data["AnalogValues"] : null;
                    List<Dictionary<string, object>> tableDigitals = model.Data.ContainsKey("DigitalValues") ? model.Data["DigitalValues"] : null;
                    List<Dictionary<string, object>> tableEvents = model.Data.ContainsKey("Events") ? model.Data["Events"] : null;
                    List<Dictionary<string, object>> tableSections = model.Data.ContainsKey("Sections") ? model.Data["Sections"] : null;

                    if (tableVariables != null && tableVariables.Count > 0)
                    {
                        //Crear los elementos Columnas para Variables
                        if (tableVariables.Count > 0)
                        {
                            // The first Column is the X axis, 150 wide. Each cloud variable then
                            // gets two 80-wide columns for Min and Max, other analogs 140 and
                            // digitals 80; event and section columns are added only when those
                            // tables have rows.
                            HtmlGenericControl column = new HtmlGenericControl("Column");
                            column.Attributes.Add("ss:Width", "150");
                            Table.Controls.Add(column);
                            //Argregar las columnas de las variables
                            for (int i = 0; i < tableVariables.Count; i++)
                            {
                                // Every Variables row must carry a Mode key here; a missing one
                                // throws and the export fails with the wrapped exception below.
                                if (tableVariables[i]["Mode"] != System.DBNull.Value && (tableVariables[i]["Mode"].ToString().ToUpper() == "CLOUD" ||
                                                            tableVariables[i]["Mode"].ToString().ToUpper() == "HEAVYCLOUD"))
                                {
                                    column = new HtmlGenericControl("Column");
                                    column.Attributes.Add("ss:Width", "80");
                                    Table.Controls.Add(column);
                                    column = new HtmlGenericControl("Column");
                                    column.Attributes.Add("ss:Width", "80");
                                    Table.Controls.Add(column);
                                    // Skips the single-column case, so a cloud variable never adds
                                    // a third column.
                                    continue;
                                }
                                //recupera la columna de la tabla
                                column = new HtmlGenericControl("Column");
                                // width attribute
                                if (!(tableVariables[i].ContainsKey("IsDigital") && Convert.ToBoolean(tableVariables[i]["IsDigital"])))
                                {
                                    // As in GetTags, a missing IsDigital means Analog.
                                    column.Attributes.Add("ss:Width", "140");
                                }
                                else
                                {
                                    column.Attributes.Add("ss:Width", "80");
                                }

                                Table.Controls.Add(column);
                            }
                            if (tableEvents != null && tableEvents.Count > 0)
                            {
                                column = new HtmlGenericControl("Column");
                                column.Attributes.Add("ss:Width", "140");
                                Table.Controls.Add(column);
                            }

                            if (tableSections != null && tableSections.Count > 0)
                            {
                                column = new HtmlGenericControl("Column");
                                column.Attributes.Add("ss:Width", "140");
                                Table.Controls.Add(column);
                            }

                        }
                    }
                    else
                    {
                        // Without variables the chunk carries only styles and Workbook is left
                        // unset.
                        return excelFile;
                    }

                    // Headers and rows are written only when there are analog or digital values;
                    // otherwise the table holds column definitions only.
                    if ((tableAnalogs != null && tableAnalogs.Count > 0) || (tableDigitals != null && tableDigitals.Count > 0))
                    {
                        //Pintar el Header
                        #region Headers
                        HtmlGenericControl row = new HtmlGenericControl("Row");
                        //Pintar la primera columna del header Tiempo
                        List<SubHeader> subheaders = new List<SubHeader>();
                        // Tracks the 1-based sheet column written into ss:Index; it starts at 1
                        // for the time column and advances by one or two per variable.
                        int index = 1;
                        HtmlGenericControl cell = new HtmlGenericControl("Cell");
                        HtmlGenericControl data = new HtmlGenericControl("Data");
                        cell.Attributes.Add("ss:StyleID", "IndustrialChart.Header");
                        cell.Attributes.Add("ss:Index", index.ToString());
                        // MergeDown 1 makes the cell span this row and the next, leaving room for
                        // the Min/Max subheader row.
                        cell.Attributes.Add("ss:MergeDown", "1");
                        data.Attributes.Add("ss:Type", "String");
                        string axisX = "Chart.AxisX";
                        // The key is replaced in place by its translation for the requested
                        // language.
                        translate.Value(ref axisX, language);
                        data.InnerHtml = axisX;


                        cell.Controls.Add(data);
                        row.Controls.Add(cell);
                        index++;

                        //Recorrido de cada variable para pintar su encabezado con su nombre
                        //y verificar si la variable es de tipo mincloud o maxcloud                
                        for (int i = 0; i < tableVariables.Count; i++)
                        {
                            // A cloud header needs a non-digital variable with Mode CLOUD or
                            // HEAVYCLOUD; it spans two columns with MergeAcross 1 and queues Min
                            // and Max subheaders at those exact columns. Example: time at 1,
                            // analog A at 2, cloud B at 3 gives subheaders at 3 and 4, and the
                            // next variable starts at 5.
                            if (!(tableVariables[i].ContainsKey("IsDigital") && tableVariables[i]["IsDigital"] != null &&  Convert.ToBoolean(tableVariables[i]["IsDigital"])) &&
                            (tableVariables[i]["Mode"] != System.DBNull.Value && (tableVariables[i]["Mode"].ToString().ToUpper() == "CLOUD" ||
                                                             tableVariables[i]["Mode"].ToString().ToUpper() == "HEAVYCLOUD")))
                            {
                                cell = new HtmlGenericControl("Cell");
                                data = new HtmlGenericControl("Data");
                                cell.Attributes.Add("ss:StyleID", "IndustrialChart.Header");
                                cell.Attributes.Add("ss:Index", index.ToString());
                                cell.Attributes.Add("ss:MergeAcross", "1");
                                data.Attributes.Add("ss:Type", "String");

                                // A variable without a Name key gets a positional label, for
                                // example the third variable becomes Col_2.
                                var col = tableVariables[i].ContainsKey("Name") ? tableVariables[i]["Name"].ToString() : "Col_" + i;
                                data.InnerText = col;
                                cell.Controls.Add(data);
                                row.Controls.Add(cell);

                                subheaders.Add(new SubHeader { Index = index, Name = "Min" });
                                subheaders.Add(new SubHeader { Index = index + 1, Name = "Max" });
                                // Advances past both merged columns so the next header lands after
                                // the Max column.
                                index += 2;
                            }
                            else
                            {
                                cell = new HtmlGenericControl("Cell");
                                data = new HtmlGenericControl("Data");
                                cell.Attributes.Add("ss:StyleID", "IndustrialChart.Header");
                                cell.Attributes.Add("ss:Index", index.ToString());
                                cell.Attributes.Add("ss:MergeDown", "1");
                                data.Attributes.Add("ss:Type", "String");

                                var col = tableVariables[i].ContainsKey("Name") ? tableVariables[i]["Name"].ToString() : "Col_" + i;
                                data.InnerText = col;
                                cell.Controls.Add(data);
                                row.Controls.Add(cell);
                                // A single-column header advances by one; its MergeDown covers the
                                // subheader row below it.
                                index++;
                            }
                        }
                        Table.Controls.Add(row);
                        //Pintar la sub cabecera del header
                        if (subheaders.Count > 0)
                        {
                            // Subheader cells carry an explicit ss:Index so they sit under their
                            // cloud header, skipping the columns covered by the merged cells
                            // above.
                            HtmlGenericControl subheaderRow = new HtmlGenericControl("Row");
                            foreach (SubHeader subheader in subheaders)
                            {

                                cell = new HtmlGenericControl("Cell");
                                data = new HtmlGenericControl("Data");
                                cell.Attributes.Add("ss:StyleID", "IndustrialChart.Header");
                                cell.Attributes.Add("ss:Index", subheader.Index.ToString());
                                data.Attributes.Add("ss:Type", "String");
                                data.InnerHtml = subheader.Name;
                                cell.Controls.Add(data);
                                subheaderRow.Controls.Add(cell);
                            }
                            Table.Controls.Add(subheaderRow);
                        }

                        // The events header is added to the first header row even though the
                        // subheader row has already been appended to the table; since rendering
                        // happens only at RenderControl, it still appears at the end of the first
                        // row, in the column after the last variable.
                        cell = new HtmlGenericControl("Cell");
                        data = new HtmlGenericControl("Data");
                        cell.Attributes.Add("ss:StyleID", "IndustrialChart.Header");
                        cell.Attributes.Add("ss:Index", index.ToString());
                        cell.Attributes.Add("ss:MergeDown", "1");
                        data.Attributes.Add("ss:Type", "String");
                        string events = "Chart.Events";
                        translate.Value(ref events, language);
                        data.InnerHtml = events;

                        cell.Controls.Add(data);
                        row.Controls.Add(cell);
                        index++;
                        // This empty Row follows the header rows; when there is no subheader row,
                        // it is the second row that the MergeDown cells cover.
                        row = new HtmlGenericControl("Row");
                        Table.Controls.Add(row);
                        #endregion Header

                        //Pintar filas        

                        //Pintar las columas                
                        List<Tag> tags = GetTags(tableVariables);
                        // PivotTable runs before any data row is written because it fills
                        // EventKeys and may turn XAxisIsTime off, and the loop below reads both.
                        Dictionary<string, Dictionary<string, string>> PT = PivotTable(tags, tableAnalogs, tableDigitals, tableEvents, tableSections);
                        // A null pivot, from any exception inside PivotTable, leaves the table
                        // with headers only.
                        if (PT != null)
                        {
                            // Keys are sorted as strings with the default comparer. Tick keys from
                            // 10^17 up to 10^18-1 all have 18 digits, so their string order is
                            // chronological; numeric keys rely on the three-digit padding.
                            var PTSorts = from x in PT
                                          orderby x.Key
                                          select x;

                            int rowIndex = 1;

                            foreach (KeyValuePair<string, Dictionary<string, string>> pair in PTSorts)
                            {
                                // One sheet row per pivot key, in sorted order, each with the same
                                // column layout as the headers.
                                row = new HtmlGenericControl("Row");

                                //Columna del Tiempo
                                cell = new HtmlGenericControl("Cell");
                                data = new HtmlGenericControl("Data");
                                cell.Attributes.Add("ss:StyleID", "IndustrialChart.AxisX");
                                // Tick keys are shown with DateTime.ToString() in the current
                                // culture and typed String, so the sheet holds date text, not a
                                // date value.
                                if (XAxisIsTime)
                                {
                                    data.InnerHtml = new DateTime(Convert.ToInt64(pair.Key)).ToString() ;
                                    data.Attributes.Add("ss:Type", "String");
                                }
                                else
                                {
                                    data.InnerHtml = pair.Key;
                                    // On a numeric axis the padded key itself is shown, typed
                                    // Number when it parses.
                                    if (IsNumeric(pair.Key))
                                        data.Attributes.Add("ss:Type", "Number");
                                    else
                                        data.Attributes.Add("ss:Type", "String");
                                }

                                cell.Controls.Add(data);
                                row.Controls.Add(cell);

                                //Analogs y digitals    
                                int indexTag;
                                // One or two cells per tag, in the same order as the headers,
                                // blank where the tag has no entry at this key.
                                for (indexTag = 0; indexTag < tags.Count; indexTag++)
                                {
                                    Tag tag = tags[indexTag];
                                    if (tag.Type == eType.Analog)
                                    {
                                        if (tag.Mode == eMode.Cloud || tag.Mode == eMode.HeavyCloud)                                            
                                        {
                                            HtmlGenericControl cellMin = new HtmlGenericControl("Cell");
                                            HtmlGenericControl dataMin = new HtmlGenericControl("Data");
                                            HtmlGenericControl cellMax = new HtmlGenericControl("Cell");
                                            HtmlGenericControl dataMax = new HtmlGenericControl("Data");
                                            cellMin.Attributes.Add("ss:StyleID", "IndustrialChart.Value");
                                            cellMax.Attributes.Add("ss:StyleID", "IndustrialChart.Value");
                                            if (pair.Value.ContainsKey(tag.ID))
                                            { 
                                                // Splits the min|max text written by PivotTable for
                                                // cloud tags; values[1] is the Max part after the
                                                // separator.
                                                string[] values=pair.Value[tag.ID].ToString().Split('|');
                                                string Min = values[0] ;
                                                string Max = values[1] ;
                                                if (IsNumeric(Min))
                                                    dataMin.Attributes.Add("ss:Type", "Number");
                                                else
                                                    dataMin.Attributes.Add("ss:Type", "String");
                                                dataMin.InnerHtml = Min;

                                                if (IsNumeric(Max))
                                                    dataMax.Attributes.Add("ss:Type", "Number");
                                                else
                                                    dataMax.Attributes.Add("ss:Type", "String");
                                                dataMax.InnerHtml = Max;
                                            }
                                            else
                                            {
                                                // A cloud tag without a reading at this key still
                                                // gets two empty cells, so the columns stay aligned.
                                                dataMin.Attributes.Add("ss:Type", "String");
                                                dataMin.InnerHtml = "";
                                                dataMax.Attributes.Add("ss:Type", "String");
                                                dataMax.InnerHtml = "";

                                            }
                                            cellMin.Controls.Add(dataMin);
                                            row.Controls.Add(cellMin);
                                            cellMax.Controls.Add(dataMax);
                                            row.Controls.Add(cellMax);
                                        }
                                        else
                                        {
                                            cell = new HtmlGenericControl("Cell");
                                            data = new HtmlGenericControl("Data");
                                            cell.Attributes.Add("ss:StyleID", "IndustrialChart.Value");
                                            if (pair.Value.ContainsKey(tag.ID))
                                            {                                                
                                                string value = pair.Value[tag.ID].ToString();
                                                if (IsNumeric(value))
                                                    data.Attributes.Add("ss:Type", "Number");
                                                else
                                                    data.Attributes.Add("ss:Type", "String");
                                                data.InnerHtml = value;
                                            }
                                            else
                                            {
                                                // A curve tag without a reading at this key gets an
                                                // empty String cell.
                                                data.Attributes.Add("ss:Type", "String");
                                                data.InnerHtml = "";
                                            }
                                            cell.Controls.Add(data);
                                            row.Controls.Add(cell);
                                        }


                                    }
                                    else if (tag.Type == eType.Digital)
                                    {
                                        cell = new HtmlGenericControl("Cell");
                                        data = new HtmlGenericControl("Data");
                                        if (pair.Value.ContainsKey(tag.ID))
                                        {
                                            string Data = pair.Value[tag.ID].ToString();

                                            data.Attributes.Add("ss:Type", "String");

                                            // Each appearance of the ID flips the state: the Start
                                            // entry turns it on and the End entry turns it off,
                                            // while rows in between keep the last state. Example:
                                            // Start at key A, End at key C, nothing at B: A shows
                                            // the description in the variable's color, B repeats
                                            // it (or 1 when empty), C shows 0 in the DigitalOff
                                            // style.
                                            tag.Active = !tag.Active;
                                            tag.Value = Data;

                                            // The on state uses the per-variable style from
                                            // variableColors, or DigitalOn for a variable without
                                            // a color there.
                                            if (tag.Active)
                                            {
                                                cell.Attributes.Add("ss:StyleID", variableColors.ContainsKey(tag.ID) ? "IndustrialChart." + tag.ID : "IndustrialChart.DigitalOn");
                                                data.InnerText = Data;
                                                tag.Value = Data;
                                            }

                                            else
                                            {
                                                // The off cell shows 0 whatever the description was.
                                                cell.Attributes.Add("ss:StyleID", "IndustrialChart.DigitalOff");
                                                data.InnerHtml = "0";
                                            }

                                            tags[indexTag] = tag;
                                        }
                                        else
                                        {

                                            // No entry at this key: the cell repeats the state
                                            // left by the last flip, since Tag objects keep Active
                                            // and Value from row to row within this export.
                                            if (tag.Active)
                                            {
                                                cell.Attributes.Add("ss:StyleID", variableColors.ContainsKey(tag.ID) ? "IndustrialChart." + tag.ID : "IndustrialChart.DigitalOn");
                                                // A remembered description is repeated; without one
                                                // the on state is shown as 1.
                                                data.InnerText = (tag.Value != null && tag.Value != "") ? tag.Value : "1";
                                            }
                                            else
                                            {
                                                cell.Attributes.Add("ss:StyleID", "IndustrialChart.DigitalOff");
                                                data.InnerHtml = "0";
                                            }
                                            data.Attributes.Add("ss:Type", "String");
                                        }
                                        cell.Controls.Add(data);
                                        row.Controls.Add(cell);
                                    }
                                }

                                //Events
                                bool any = false, header = false;
                                // All event texts at this key go into one cell, joined with a
                                // comma and a space in EventKeys order, for example Start and Stop
                                // give Start, Stop. After the first hit, data still points at that
                                // cell's Data element, which is what lets the later += append to
                                // it.
                                if (EventKeys != null)
                                {
                                    for (int i = 0; i < EventKeys.Length; i++)
                                    {
                                        if (pair.Value.ContainsKey(EventKeys[i]))
                                        {
                                            if (!header)
                                            {
                                                cell = new HtmlGenericControl("Cell");
                                                data = new HtmlGenericControl("Data");
                                                data.Attributes.Add("ss:Type", "String");
                                                cell.Attributes.Add("ss:StyleID", "IndustrialChart.Event");

                                                data.InnerText = pair.Value[EventKeys[i]].ToString();
                                                cell.Controls.Add(data);
                                                row.Controls.Add(cell);
                                                any = true;
                                                header = true;
                                            }
                                            else
                                                data.InnerText += ", " + pair.Value[EventKeys[i]].ToString();
                                        }
                                    }
                                }
                                // Rows without events still get an empty event cell so every row
                                // ends with the same column.
                                if (!any)
                                {
                                    cell = new HtmlGenericControl("Cell");
                                    data = new HtmlGenericControl("Data");
                                    data.Attributes.Add("ss:Type", "String");
                                    cell.Attributes.Add("ss:StyleID", "IndustrialChart.Event");
                                    data.InnerHtml = "";
                                    cell.Controls.Add(data);
                                    row.Controls.Add(cell);
                                }

                                Table.Controls.Add(row);
                            }
                        }


                    }

                }

                // Renders the Table with all its Column and Row children as markup into the
                // Workbook string.
                StringBuilder docContents = new StringBuilder();
                StringWriter stringWriter = new StringWriter(docContents);
                HtmlTextWriter htmlWriter = new HtmlTextWriter(stringWriter);
                Table.RenderControl(htmlWriter);
                excelFile.Workbook = docContents.ToString();
                return excelFile;
            }
            catch (Exception e)
            {
                // The failure is logged with its stack and then rethrown as a plain Exception
                // carrying the original message.
                Log.Error("Couldn't get proper data to create ExcelChunk.", e);
                throw new Exception("Couldn't get proper data to create ExcelChunk. Error: " + e.Message);
            }
        }
        #endregion

        #region IWidget

        #region Methodos
        /// <summary>
        /// Column position and label of one Min or Max cell in the second header row; Index is the
        /// 1-based ss:Index of that column.
        /// </summary>
        private struct SubHeader
        {
            private int i;
            private string name;

            public int Index { get { return i; } set { i = value; } }
            public string Name { get { return name; } set { name = value; } }
        }

        #endregion

        #region IWidget functions definition

        /// <summary>
        /// 
        /// </summary>
        /// <param name="ds"></param>
        /// <returns></returns>
        public Object GenerateResponse(DataSet ds)
        {
            // Same as the two-argument form with a null language.
            return this.GenerateResponse(ds,null);
        }
        /// <summary>
        /// Creates an Excel file form the data stream sent 
        /// </summary>
        /// <param name="document">Stream provided to the Data Source to create this representation</param>
        /// <returns>The Excel document created</returns>
        public ExcelChunk GetExcelChunk(Stream document)
        {
            // Without a language, CreateExcelFile falls back on DefaultLanguage for the translated
            // labels.
            return CreateExcelFile(document, null);
        }

        /// <summary>
        /// Method to create a PDFChunk 
        /// </summary>
        /// <param name="document">Stream provided to the Data Source to create this representation</param>
        /// <returns></returns>
        public Object GetPDFChunk(Stream document)
        {
            // PDF output is not supported; every call logs a warning and throws
            // NotImplementedException.
            Log.Warn("GetPDFChunk() [NotImplementedException]");
            throw new NotImplementedException();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="language"></param>
        /// <returns></returns>
        public Object GenerateResponse(DataSet ds, string language)
        {
            // Builds a fresh model rather than filling this instance, so this object's Data is
            // left untouched.
            IndustrialChart model = new IndustrialChart(ds, language);
            LogHelper.Log.LoggerName = "";
            LogHelper.Log.DisplayMethods = true;
            LogHelper.Log.Debug("     -GenerateResponse IndustrialChart");
            JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
            jsonSerializer.MaxJsonLength = Int32.MaxValue;
            // The JSON built here is used only to log its byte length; the caller gets the model
            // object itself.
            MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(jsonSerializer.Serialize(model)));
            LogHelper.Log.Debug("     -GenerateResponse IndustrialChart Length: [" + memoryStream.Length + "]");
            return model;
        }

        /// <summary>
        /// Creates an Excel file form the data stream sent 
        /// </summary>
        /// <param name="document">Stream provided to the Data Source to create this representation</param>
        /// <returns>The Excel document created</returns>
        public ExcelChunk GetExcelChunk(Stream document, string language)
        {
            // Same path as the one-argument form, with the caller's language used for the
            // translated labels.
            return CreateExcelFile(document, language);            
        }

        /// <summary>
        /// Method to create a PDFChunk 
        /// </summary>
        /// <param name="document">Stream provided to the Data Source to create this representation</param>
        /// <returns></returns>
        public Object GetPDFChunk(Stream document, string language)
        {
            // Same as the one-argument form: logs a warning and throws NotImplementedException for
            // every call.
            Log.Warn("GetPDFChunk() [NotImplementedException]");
            throw new NotImplementedException();
        }
        #endregion IWidget function definition
        #endregion IWidget

        /// <summary>
        /// GetTags assigns only Curve and Cloud; Point and HeavyCloud are tested in PivotTable and
        /// CreateExcelFile but not produced there.
        /// </summary>
        private enum eMode
        {
            Point = 0 ,
            Curve = 1 ,
            Cloud = 2 ,
            HeavyCloud = 3
        }

        /// <summary>
        /// Only Analog and Digital are assigned, by GetTags from IsDigital, and the row writer
        /// emits cells for those two types only.
        /// </summary>
        private enum eType
        {
            Analog = 0 ,
            Digital = 1 ,
            Event = 2 ,
            Section = 3
        }
        /// <summary>
        /// Per-variable state for one export: ID and Type decide the columns, Mode picks the cloud
        /// or curve layout, and Active and Value carry a digital column's on/off state and last
        /// description from one sheet row to the next. Because Tag is a class, the flips made in
        /// the row loop persist on the list items.
        /// </summary>
        private class Tag
        {
            private string id ;
            private eType type ;
            private bool active;
            private string value;
            private eMode mode;

            public string ID { get { return id; } set { id = value; } }
            public eType Type { get { return type; } set { type = value; } }
            public bool Active { get { return active; } set { active = value; } }
            public string Value { get { return value; } set { this.value = value; } }
            public eMode Mode { get { return mode; } set { mode = value; } }
        }

    }
}
