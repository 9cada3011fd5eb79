/*
 * Converts an ADO.NET DataSet into a grid widget object. The DataSet constructors and
 * GenerateResponse call FillSlickGrid. FillSlickGrid reads the first table into a string matrix
 * through toStringMatrix. When a second table is present, GetNormalizedRows turns it into a list
 * of column-name-to-value dictionaries. Along the way toStringMatrix appends a SQL-style type name
 * for each recognized column type to the public dataTypesArray. Failures are logged as both
 * warning and error and rethrown, and the Excel and PDF chunk methods only log and throw
 * NotImplementedException.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using LogHelper;
using IndustrialDashboard.AuxClasses;
using WidgetInterface;

namespace IndustrialDashboard
{
    [Serializable]
    public class IndustrialSlickGrid : IWidget
    {
        /// <summary>
        /// Number of columns in the first table, which is also the second dimension of the matrix.
        /// </summary>
        private int _columns;
        /// <summary>
        /// Row 0 holds the trimmed column names and rows 1 through N hold the data rows as text, so
        /// the first dimension is always the row count plus one.
        /// </summary>
        private String[,] _matrix;
        /// <summary>
        /// One dictionary per row of the second table, or null when FillSlickGrid found only one
        /// table alongside a non-empty first table.
        /// </summary>
        private List<Dictionary<string, object>> _metadata;
        private string _message;

        public int columns
        {
            get
            {
                return _columns;
            }
            set
            {
                _columns = value;
            }
        }
        public String[,] matrix
        {
            get
            {
                return _matrix;
            }
            set
            {
                _matrix = value;
            }
        }
        public List<Dictionary<string, object>> metadata
        {
            get 
            {
                return _metadata;
            }
            set
            {
                _metadata = value;
            }
        }
        public string message
        {
            get 
            {
                return _message;
            }
            set 
            {
                _message = value;
            }
        }

        private string MsgLog = "";
        /// <summary>
        /// Filled in column order by toStringMatrix with one entry per column whose .NET type it
        /// recognizes; a column of any other type adds no entry.
        /// </summary>
        public List<string> dataTypesArray = new List<string>();

        /**
         * Constructor by default to Industrial Dashboard Framework
         * [1] IndustrialSlickGrid() Constructor by default to Industrial Dashboard Framework
         * */
        public IndustrialSlickGrid()
        {
            Log.Info("Initializing SlickGrid");
        }

        /**
         * Constructor: Initialize the IndustrialSlickGrid
         * [2] IndustrialSlickGrid(DataSet ds)
         * @param: 
         * DataSet ds: DataSet with all information and the name of each
         * attribute
         * **/
        public IndustrialSlickGrid(System.Data.DataSet ds)
        {
            Log.Info("Initializing SlickGrid");
            // Filling happens inside the constructor, so a bad DataSet makes construction itself
            // throw a UserException.
            FillSlickGrid(ds, null);
        }
        
        /**
         * Constructor: Initialize the IndustrialSlickGrid
         * [3] IndustrialSlickGrid(DataSet ds, string language)
         * @param: 
         * DataSet ds: DataSet with all information and the name of each 
         * attribute
         * String language: It determines the language for response messages 
         * **/
        public IndustrialSlickGrid(System.Data.DataSet ds, string language)
        {
            Log.Info("Initializing SlickGrid");
            FillSlickGrid(ds, language);
        }

        /**
         * FillSlickGrid: Fill the IndustrialSlickGrid
         * FillSlickGrid(DataSet ds, string language)
         * @param: 
         * DataSet ds: DataSet with all information and the name of each 
         * attribute
         * String language: It determines the language for response messages
         * The IndustrialSlickGrid has three main attributes:
         * 1) metadata
         * 2) columns
         * 3) matrix
         * **/
        public void FillSlickGrid(System.Data.DataSet ds, string language)
        {
            try
            {
                // A null DataSet throws here, and the catch below wraps it again, so the caller
                // sees "Exception: The data set is null".
                if (ds != null)
                {
                    if (ds.Tables.Count > 0)
                    {
                        // The main case: a first table with columns and at least one row gets the
                        // matrix and, if present, the metadata.
                        if (ds.Tables[0].Columns.Count > 0 && ds.Tables[0].Rows.Count > 0)
                        {
                            columns = ds.Tables[0].Columns.Count;
                            matrix = toStringMatrix(ds.Tables[0]);

                            if (ds.Tables.Count > 1)
                            {
                                metadata = GetNormalizedRows(ds.Tables[1]);        //Create a list with all rows
                            }
                            else {
                                metadata = null;
                            }
                        }
                        else if (ds.Tables[0].Columns.Count > 0 && ds.Tables[0].Rows.Count == 0)
                        {
                            columns = ds.Tables[0].Columns.Count;
                            matrix = toStringMatrix(ds.Tables[0]);
                        }
                        else
                        {
                            Log.Warn("The data table has no tables columns or tables rows");
                            throw new UserException("The data table has no tables columns or tables rows");
                        }
                    }
                }
                else
                {
                    Log.Warn("The data set is null");
                    throw new UserException("The data set is null");
                }
            }
            catch (Exception e)
            {              
                // Every failure, including the UserExceptions thrown above, is logged twice and
                // rewrapped, so its message gains an "Exception: " prefix.
                Log.Warn(e.Message, e);
                Log.Error(e.Message, e);
                throw new UserException("Exception: " + e.Message);
            }
        }

        /**
         * GetMessageLog: Return the message log
         * **/
        public string GetMessageLog
        {
            get
            {
                return MsgLog;
            }
        }

        /**
         * toStringMatrix: Get a DataTable and return a MATRIX M
         * M : Rows x Columns
         * **/
        private string[,] toStringMatrix(DataTable dt)
        {
            try
            {
                // The regex escapes "&#" so that a value such as "A&#39;B" becomes "A&amp#39;B" in
                // the matrix.
                string pattern_number_entity = "&#";
                string replace_number_entity = "&amp#";
                Regex rgx_number_entity = new Regex(pattern_number_entity);

                // A table with 3 rows and 2 columns gives a 4 by 2 array, with row 0 reserved for
                // the header.
                string[,] matrix = new string[dt.Rows.Count + 1, dt.Columns.Count];

                int rowNumber = 0;
                int columnNumber = 0;
                int columnIndex = 0;

                //First dimension = columns as Strings
                foreach (DataColumn column in dt.Columns){
                    matrix[rowNumber, columnNumber++] = column.ColumnName.Trim();
                    // The .NET type name is upper-cased and mapped, so Double, Single and Decimal
                    // all become float, and Int32 becomes int.
                    switch(dt.Columns[columnIndex].DataType.Name.ToUpper()){
                        case "BOOLEAN":
                            dataTypesArray.Add("bit");
                            break;
                        case "STRING":
                            dataTypesArray.Add("nvarchar");
                            break;
                        case "DATETIME":
                            dataTypesArray.Add("datetime");
                            break;
                        case "DOUBLE":
                            dataTypesArray.Add("float");
                            break;
                        case "SINGLE":
                            dataTypesArray.Add("float");
                            break;
                        case "DECIMAL":
                            dataTypesArray.Add("float");
                            break;
                        case "INT32":
                            dataTypesArray.Add("int");
                            break;
                    }
                    columnIndex++;
                }
                // Moves past the header row so the data rows start at index 1.
                rowNumber++;
                
                foreach (DataRow row in dt.Rows){
                    columnNumber = 0;
                    foreach (var item in row.ItemArray)
                    {
                        // DateTime values get the fixed "yyyy/MM/dd HH:mm:ss" pattern under the
                        // invariant culture, which is 24-hour and independent of the column type
                        // name and of the thread's date and time separators.
                        if (item.GetType() == typeof(DateTime))
                            matrix[rowNumber, columnNumber] = ((DateTime)item).ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                        else if (DBNull.Value == item)
                            matrix[rowNumber, columnNumber] = null;
                        else
                            matrix[rowNumber, columnNumber] = rgx_number_entity.Replace(item.ToString().Trim(),replace_number_entity);

                        columnNumber++;
                    }
                    rowNumber++;
                }

                return matrix;
            }
            catch (FormatException e)
            {
                Log.Warn("The SlickGrid's Matrix has not the correct format", e);
                Log.Error("The SlickGrid's Matrix has not the correct format", e);
                throw new UserException("The SlickGrid's Matrix has not the correct format. Error: " + e.Message);
            }
            catch (Exception e)
            {
                Log.Warn("The SlickGrid's Matrix has not the correct format", e);
                Log.Error("The SlickGrid's Matrix has not the correct format", e);
                throw new Exception("The SlickGrid's Matrix has not the correct format. Error: " + e.Message);
            }

        }

        private List<Dictionary<string, object>> GetNormalizedRows(DataTable dt)
        {            
            try
            {
                var rows = new List<Dictionary<string, object>>();    //Store all rows
                
                // Select with no filter returns the table's rows as an array, and each row becomes
                // its own dictionary.
                Array.ForEach(dt.Select(), row => { 
                    //store columns
                    var normalizedRow = new Dictionary<string, object>();
                    foreach (DataColumn column in dt.Columns)
                        normalizedRow.Add(column.ColumnName, row[column]);
                    
                    rows.Add(normalizedRow);                   
                });

                return rows;
            }
            catch (FormatException e)
            {
                Log.Warn("Problems getting normalized rows", e);
                Log.Error("Problems getting normalized rows", e);
                throw new UserException("Problems getting normalized rows. Error: " + e.Message);
            }
            catch (Exception e)
            {
                Log.Warn("Problems getting normalized rows", e);
                Log.Error("Problems getting normalized rows", e);
                throw new Exception("Problems getting normalized rows. Error: " + e.Message);
            }
            
        }

        /// <summary>
        /// Interface entry point without a language, which forwards null as the language.
        /// </summary>
        public object GenerateResponse(DataSet ds)
        {
            return GenerateResponse(ds, null);
        }

        public ExcelChunk GetExcelChunk(Stream document)
        {
            // Only logs a warning and throws; no Excel chunk is produced.
            Log.Warn("GetExcelChunk() [NotImplementedException]");
            throw new NotImplementedException();
        }

        public object GetPDFChunk(Stream document)
        {
            Log.Warn("GetPDFChunk() [NotImplementedException]");
            throw new NotImplementedException();
        }
        
        /// <summary>
        /// Builds and returns a new filled instance rather than filling this one, so the fields of
        /// the instance called on stay unchanged.
        /// </summary>
        public object GenerateResponse(DataSet ds, string language)
        {
            return new IndustrialSlickGrid(ds, language);
        }

        public ExcelChunk GetExcelChunk(Stream document, string language)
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
