/*
 * Builds the response for a drop-down widget from a DataSet whose first table holds one metadata
 * row per picker and whose other tables hold each picker's options. GenerateResponse reads each
 * metadata row, parses its Type column as JSON and its Attrib column through ParseAttributes, then
 * uses the PickerID as the index of the option table it passes to fillPicker. Each finished Picker
 * is appended to pickerList, and the widget itself is returned so its public properties can be
 * serialized. Data problems are logged and rethrown as UserException or Exception with the
 * original message attached, so one failing picker aborts the whole call.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Data;
using System.Collections.Generic;
using WidgetInterface;
using LogHelper;
using IndustrialDashboard.AuxClasses;
using System.Text.RegularExpressions;
namespace IndustrialDashboard
{
    public class DropDownPicker : IWidget
    {
        /// <summary>
        /// One drop-down, built per metadata row in GenerateResponse; options comes from the
        /// DataSet table whose index equals id.
        /// </summary>
        public struct Picker
        {
            public int? id;
            public string title;
            public string name;
            /// <summary>
            /// Read from the Type column, which must hold a JSON object of string values, for
            /// example {"kind":"single"} gives one entry kind → single.
            /// </summary>
            public Dictionary<string, string> typesList;
            public string legend;
            /// <summary>
            /// Copied from ParentID; a DBNull there makes Convert.ToInt32 throw
            /// InvalidCastException, which GenerateResponse does not rewrap.
            /// </summary>
            public int parentID;
            public Dictionary<string, object> Attrib;
            public List<pickerOption> options;
        }
        public struct pickerOption
        {
            /// <summary>
            /// Null when column 0 is DBNull, so an option may carry no value.
            /// </summary>
            public int? value;
            public string legend;
            /// <summary>
            /// Taken from column 2 with no null check; a DBNull there throws InvalidCastException,
            /// which fillPicker rethrows as a plain Exception.
            /// </summary>
            public int defaultSelected;
            /// <summary>
            /// Null when column 3 is DBNull.
            /// </summary>
            public int? parentValue;
        }


        /// <summary>
        /// Creates the one list that GenerateResponse appends to; it is never cleared, so a second
        /// call on the same instance adds its pickers after those of the first call.
        /// </summary>
        public DropDownPicker()
        {
            Log.Info("Initializing DropDownPicker");
            pickerList = new List<Picker>();
        }
        /// <summary>
        /// Maps each row of an option table to a pickerOption by column position, not by name: 0
        /// value, 1 legend, 2 defaultSelected, 3 parentValue. Options keep row order, and a table
        /// with fewer than four columns fails on ItemArray indexing.
        /// </summary>
        List<pickerOption> fillPicker(DataTable dt)
        {
            try
            {
                List<pickerOption> options_aux = new List<pickerOption>();
                foreach (DataRow row in dt.Rows)
                {
                    pickerOption option = new pickerOption();
                    // Convert.ToInt32 accepts numeric types and numeric strings; a string such as
                    // "abc" throws FormatException, which is reported below as UserException.
                    option.value = row.ItemArray[0] is DBNull ? (int?)null : Convert.ToInt32(row.ItemArray[0]);
                    // A DBNull legend becomes "" because DBNull.ToString returns an empty string.
                    option.legend = row.ItemArray[1].ToString();
                    option.defaultSelected = Convert.ToInt32(row.ItemArray[2]);
                    option.parentValue = row.ItemArray[3] is DBNull ? (int?)null : Convert.ToInt32(row.ItemArray[3]);

                    options_aux.Add(option);
                }

                return options_aux;
            }
            catch (IndexOutOfRangeException e)
            {
                // Raised when a row has fewer than four columns.
                Log.Warn("Some data of the option's data is empty or null.", e);
                Log.Error("Some data of the option's data is empty or null.", e);
                throw new UserException("Some data of the option's data is empty or null.  Error: " + e.Message);
            }
            catch (FormatException e)
            {
                Log.Warn("Incorrect option's data format.", e);
                Log.Error("Incorrect option's data format.", e);
                throw new UserException("Incorrect option's data format.  Error: " + e.Message);
            }
            catch (Exception e)
            {
                // Catches every other failure, such as InvalidCastException from a DBNull in
                // column 2, and rethrows it as a plain Exception that GenerateResponse wraps again
                // with picker context.
                Log.Warn("Problems building the picker's option.", e);
                Log.Error("Problems building the picker's option.", e);
                throw new Exception("Problems building the picker's option.  Error: " + e.Message);
            }
        }
        /// <summary>
        /// Filled by GenerateResponse and serialized together with the widget it returns.
        /// </summary>
        public List<Picker> pickerList { get; set; }
        public string message { get; set; }
        /// <summary>
        /// Used only by the JSON branch of ParseAttributes; GenerateResponse creates its own
        /// serializer.
        /// </summary>
        private JavaScriptSerializer jss = new JavaScriptSerializer();
        public Dictionary<string, object> ParseAttributes(string attributes)
        {

            try
            {
                Dictionary<string, object> attribData = new Dictionary<string, object>();
                // Due to an undefine amount of widgets whoose parameters can have manifold formats or number of inputs, the dropdown
                //	one of the simplest widget which doesn't has a fix size parameters JSON.  So the widget's Attrib variable deserialization
                //	needs to be created manually.
                //	1.- Is it an empty or format unknown string? if so, the attribData variable at the end of the function
                //		will be returned empty and so will the Attrib variable assigned to the picker widget.
                //	2.- "{"JSON"}" format. The JSON object is deserialized and its
                //		data is converted in to a set of pairs <key, value>.
                //	3.- "@key:value" format (AngularJS params), a comma separated list of pairs <key, value>.

                //	1.- The format is empty or unknown, so the attribData variable will be returned empty
                if (attributes != "")
                {
                    // Trimming lets " {...} " be recognized as JSON; whitespace-only text trims to
                    // "" and matches neither branch.
                    attributes = attributes.Trim();
                    //	2.- It is a JSON object.
                    if (attributes.StartsWith("{") && attributes.EndsWith("}"))
                    {
                        // Braces alone do not make valid JSON; malformed text throws from the
                        // serializer and reaches the outer catch.
                        object deserialized = jss.DeserializeObject(attributes);
                        // Only a top-level object is copied; nested objects, arrays and numbers
                        // are stored exactly as the serializer produced them.
                        if (typeof(Dictionary<string, object>) == deserialized.GetType())
                        {
                            Dictionary<string, object> dict = (Dictionary<string, object>)deserialized;
                            foreach (KeyValuePair<string, object> item in dict)
                            {
                                try
                                {
                                    attribData.Add(item.Key, item.Value);
                                }
                                catch (FormatException e)
                                {
                                    Log.Warn("FormatException", e);
                                    Log.Error("FormatException", e);
                                    throw new UserException("Attribute: \"" + item.Key + "\", " +
                                        "Value: \"" + item.Value + "\".  Error:" + e.Message);
                                }
                            }
                        }
                    }
                    //	3.- It is a AngularJS params data.
                    else
                    {
                        // Only the start of the string is checked: one or more @, a name, a colon
                        // and one more character. Later pairs are not validated, so "@a:1,junk"
                        // passes.
                        string expresion = @"^@+[a-zA-Z0-9._%+-]+:[a-zA-Z0-9._%+-<>='()|@]"; //@var_name:var_value
                        Regex regex = new Regex(expresion);
                        if (regex.IsMatch(attributes))
                        {
                            // Splitting on every comma means a value cannot contain a comma.
                            foreach (string keyValue in attributes.Split(','))
                            {
                                try
                                {
                                    // The key is the text before the first colon with every @
                                    // removed, and the value is all the text after the first
                                    // colon, kept as a string. "@time:10:30" gives time →
                                    // "10:30", and " @b:2" after a comma gives the key " b" with its
                                    // leading space. A piece with no colon, such as "junk", throws
                                    // IndexOutOfRangeException, and a repeated key throws
                                    // ArgumentException; both reach the outer catch, not the
                                    // FormatException handler.
                                    attribData.Add(keyValue.Split(':')[0].Replace("@", ""),
                                    keyValue.Split(new[] { ':' }, 2)[1]);
                                }
                                catch (FormatException e)
                                {
                                    Log.Warn("FormatException", e);
                                    Log.Error("FormatException", e);
                                    throw new UserException("Attribute: \"" + keyValue + "\", " +
                                        "Value: \"" + keyValue.Split(':')[1] + "\".  Error:" + e.Message);
                                }
                            }

                        }
                    }
                }
                return attribData;
            }
            catch (Exception e)
            {
                // Catches everything, including the UserException raised above, so callers always
                // receive a plain Exception that carries the source and stack trace.
                Log.Warn("Problems building the Picker's attributes", e);
                Log.Error("Problems building the Picker's attributes", e);
                throw new Exception("Problems building the Picker's attributes." +
                    "  Error:" + e.Message +
                    " [Source: " + e.Source + ". StackTrace: " +
                    e.StackTrace + "].;");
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
        /// Throws UserException unless ds exists, has at least one table, and table 0 has at least
        /// one row. Each metadata row needs the columns PickerID, Title, Name, Type, ParentID and
        /// Attrib, and a missing column makes the DataRow indexer throw ArgumentException, which is
        /// reported below as a format mismatch.
        /// </summary>
        public object GenerateResponse(DataSet ds, string language)
        {
            if (ds != null)
            {
                if (ds.Tables.Count > 0)
                {
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        try
                        {
                            JavaScriptSerializer js = new JavaScriptSerializer();
                            foreach (DataRow metaRow in ds.Tables[0].Rows)
                            {
                                Picker picker = new Picker();
                                // A DBNull PickerID throws InvalidCastException, which none of the
                                // handlers here rewrap.
                                picker.id = Convert.ToInt32(metaRow["PickerID"]);
                                picker.title = metaRow["Title"].ToString();
                                picker.name = metaRow["Name"].ToString();
                                picker.typesList = js.Deserialize<Dictionary<string, string>>(metaRow["Type"].ToString());
                                picker.parentID = Convert.ToInt32(metaRow["ParentID"]);
                                // A DBNull Attrib becomes "" through ToString and so gives an
                                // empty dictionary; ParseAttributes failures arrive as plain
                                // Exception and pass the handlers below unchanged.
                                picker.Attrib = ParseAttributes(metaRow["Attrib"].ToString());
                                // The PickerID doubles as the table index, so PickerID 2 reads
                                // ds.Tables[2]; an id of 0 would point back at the metadata table.
                                int enlace = Convert.ToInt32(metaRow["PickerID"]);
                                // An empty option table stops the whole call with UserException,
                                // while pickers added earlier stay in pickerList.
                                if (ds.Tables[enlace] != null && ds.Tables[enlace].Rows.Count > 0)
                                {
                                    try
                                    {
                                        picker.options = fillPicker(ds.Tables[enlace]);
                                        // A picker is added only after its options are built, so a
                                        // failing picker is never added.
                                        pickerList.Add(picker);
                                    }
                                    catch (UserException e)
                                    {
                                        Log.Warn("Problems building the picker's option.", e);
                                        Log.Error("Problems building the picker's option.", e);
                                        throw new UserException("Problems building the picker (ID: \"" +
                                            metaRow["ParentID"] + "\").  Error: " + e.Message);
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Warn("Problems building the picker's option.", e);
                                        Log.Error("Problems building the picker's option.", e);
                                        throw new Exception("Problems building the picker (ID: \"" +
                                            metaRow["ParentID"] + "\").  Error: " + e.Message);
                                    }
                                }
                                else
                                {
                                    Log.Warn("The picker's data tables (ID: " + metaRow["ParentID"] + ") is null or empty]");
                                    throw new UserException("The picker's data tables (ID: " + metaRow["ParentID"] + ") is null or empty");
                                }
                            }

                        }
                        catch (FormatException e)
                        {
                            // Reached when Convert.ToInt32 gets non-numeric text in a metadata
                            // column.
                            Log.Warn("The meta data table is not formatted well", e);
                            Log.Error("The meta data table is not formatted well", e);
                            throw new UserException("The meta data table is not formatted well.  Error: " + e.Message);
                        }
                        catch (ArgumentException e)
                        {
                            // This ArgumentException comes from the metadata row itself, for
                            // example a missing column, because fillPicker and ParseAttributes
                            // rewrap their own errors.
                            Log.Warn("The meta data table data's format or the source table's format " +
                                "doesn't match with correct format of a Drop Down Picker's \"Data\" table", e);
                            Log.Error("The meta data table data's format or the source table's format " +
                                "doesn't match with correct format of a Drop Down Picker's \"Data\" table", e);
                            throw new UserException("The meta data table data's format or the source table's format " +
                                "doesn't match with correct format of a Drop Down Picker's \"Data\" table.  Error: " + e.Message);
                        }
                    }
                    else
                    {
                        Log.Warn("The meta data table has no tables rows");
                        throw new UserException("The meta data table has no tables rows");
                    }
                }
                else
                {
                    Log.Warn("The dbo's data has no data tables");
                    throw new UserException("The dbo's data has no data tables");
                }
                // Returns the widget itself rather than just the list, so the serializer sees both
                // pickerList and message.
                return this;
            }
            else
            {
                Log.Warn("The data set is null");
                throw new UserException("The data set is null");
            }
        }

        public ExcelChunk GetExcelChunk(Stream document, string language)
        {
            {
                Log.Warn("GetExcelChunk() [NotImplementedException]");
                throw new NotImplementedException();
            }
        }

        public object GetPDFChunk(Stream document, string language)
        {
            {
                Log.Warn("GetPDFChunk() [NotImplementedException]");
                throw new NotImplementedException();
            }
        }
    }
}
