/*
 * Converts an ADO.NET DataSet into a dictionary for the web client, and converts that same
 * structure, posted back as JSON, into SpreadsheetML styles and a rendered table fragment. On the
 * way out, FillIndustrialGrid finds the matrix, metadata, options and layout tables, either by a
 * name map read from the first table or by position. It then flattens the matrix into one list:
 * header names first, then cell text. On the way back, CreateExcelFile deserializes the JSON into
 * a fresh IndustrialGrid, builds one or two header rows from marker tokens in the header names,
 * and adds one row per record with alternating styles. The first Columns entries of the flat
 * matrix are header names, and they steer both passes, so the two must agree on that layout.
 */
using System;
using System.IO;
using System.Text;
using System.Data;
using System.Web;
using System.Web.Mail;
using System.Data.SqlClient;
using System.Web.Script.Serialization;
using System.Collections;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using WidgetInterface;
using LogHelper;
using System.Globalization;

using System.Text.RegularExpressions;

namespace IndustrialDashboard
{
    /// <summary>
    /// Implements IWidget. One instance is either filled from a DataSet through its constructors or
    /// created by JavaScriptSerializer from posted JSON; the public Data field carries the grid in
    /// both cases.
    /// </summary>
    [Serializable]
    public class IndustrialGrid : IWidget
    {
        /// <summary>
        /// Data obtained for Industrial Grid
        /// </summary>
        /// 
        public Dictionary<string, object> Data;

        /// <summary>
        /// Message about the Widget
        /// </summary>
        /// 
        public string Message { get; set; }
        /// <summary>
        /// Maps a table's position in the DataSet to its name, as read from the TableIndex and Name
        /// columns of the first table. GetTableIndex searches it by name; it is null until
        /// FillLinkDictionary creates it.
        /// </summary>
        private Dictionary<int, string> link;

        /// <summary>
        /// Backs GetMessageLog, which returns it unchanged; it starts as an empty string.
        /// </summary>
        private string MsgLog = "";

        /// <summary>
        /// JavaScriptSerializer creates instances through this constructor when CreateExcelFile
        /// deserializes posted JSON, so Data is then filled from the JSON rather than from a
        /// DataSet.
        /// </summary>
        public IndustrialGrid()
        {
        }

        /// <summary>
        /// Fills Data at construction, the same as passing a null language to the two-argument
        /// constructor.
        /// </summary>
        public IndustrialGrid(DataSet ds)
        {
            FillIndustrialGrid(ds, null);
        }

        /// <summary>
        /// GenerateResponse uses this constructor; language is handed on to FillIndustrialGrid.
        /// </summary>
        public IndustrialGrid(DataSet ds, string language)
        {
            FillIndustrialGrid(ds, language);
        }

        /// <summary>
        /// Fills Data from the DataSet. Nothing is assigned, and Data keeps its prior value, when
        /// the DataSet is null, has no tables or its first table has no columns. Any failure inside
        /// is rethrown as a plain Exception carrying only the original message.
        /// </summary>
        public void FillIndustrialGrid(DataSet ds, string language)
        {
            try
            {
                if (ds != null)
                {
                    if (ds.Tables.Count > 0)
                    {
                        if (ds.Tables[0].Columns.Count > 0)
                        {
                            // Table 0 doubles as a name map when it has TableIndex and Name
                            // columns. The link field is passed by ref, so the map is created
                            // straight into the field. A true result switches the lookup below to
                            // names.
                            bool hasNameMap = FillLinkDictionary(ds.Tables[0], ref link);
                            int matrixIndex = -1, metadataindex = -1, attributesIndex = -1, layoutIndex = -1;

                            // With a map, each table is looked up by its exact, case-sensitive
                            // name, and a name absent from the map gives -1, so that part is
                            // skipped. Example: map rows (1, Matrix) and (2, Layout) give
                            // matrixIndex 1 and layoutIndex 2, with no Metadata or Attributes.
                            if (hasNameMap)
                            {
                                //change missing tables from tableindexes
                                matrixIndex = GetTableIndex("Matrix");
                                metadataindex = GetTableIndex("Metadata");
                                attributesIndex = GetTableIndex("Options");
                                layoutIndex = GetTableIndex("Layout");
                            }
                            else
                            {
                                // Without a map, tables are taken by position: 0 matrix, 1
                                // metadata, 2 options, 3 layout, each only if the DataSet has that
                                // many tables. Example: 3 tables give indices 0, 1 and 2, and
                                // layoutIndex stays -1.
                                matrixIndex = 0;
                                if (ds.Tables.Count > 1)
                                {
                                    metadataindex = 1;
                                    if (ds.Tables.Count > 2)
                                    {
                                        attributesIndex = 2;
                                        if (ds.Tables.Count > 3)
                                        {
                                            layoutIndex = 3;
                                        }
                                        else
                                        {
                                            layoutIndex = -1;
                                        }
                                    }
                                    else
                                    {
                                        attributesIndex = -1;
                                    }
                                }
                                else
                                {
                                    metadataindex = -1;
                                }
                            }

                            // Without a matrix table, Data is not assigned and the other tables
                            // are ignored.
                            if (matrixIndex != -1)
                            {
                                Data = new Dictionary<string, object>();
                                // Columns records the matrix width. CreateExcelFile uses it to
                                // split the flat Matrix list back into header names and rows.
                                Data.Add("Columns", ds.Tables[matrixIndex].Columns.Count);
                                Data.Add("Matrix", toStringMatrix(ds.Tables[matrixIndex]));
                                if (metadataindex != -1)
                                {
                                    // Metadata goes out as a list of column-name-to-value
                                    // dictionaries, one per row, with the cell objects unchanged.
                                    Data.Add("Metadata", GetNormalizedRows(ds.Tables[metadataindex]));
                                }

                                if (attributesIndex != -1)
                                {
                                    // The options table must have Name and Value columns. A
                                    // repeated Name makes Dictionary.Add throw, which ends the
                                    // whole fill through the catch below.
                                    Dictionary<string, string> Attributes = new Dictionary<string, string>();
                                    foreach (DataRow dr in ds.Tables[attributesIndex].Rows)
                                    {
                                        Attributes.Add(Convert.ToString(dr["Name"]), Convert.ToString(dr["Value"]));
                                    }
                                    Data.Add("Attributes", Attributes);
                                }

                                if (layoutIndex != -1)
                                {
                                    // Layout values are kept as raw strings; CreateExcelFile later
                                    // splits each one into comma-separated key:value pairs.
                                    Dictionary<string, string> Layout = new Dictionary<string, string>();
                                    foreach (DataRow dr in ds.Tables[layoutIndex].Rows)
                                    {
                                        Layout.Add(Convert.ToString(dr["Name"]), Convert.ToString(dr["Value"]));
                                    }
                                    Data.Add("Layout", Layout);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Reads the map from dt and returns true only when dt has both a TableIndex and a Name
        /// column (compared case-insensitively) and every row was added. Because the caller passes
        /// the link field by ref, l and link are the same variable, so creating link here also
        /// gives l its dictionary; it is created afresh on every fill. A non-numeric or null
        /// TableIndex, or an index that appears twice, is logged and thrown on to the caller.
        /// </summary>
        private bool FillLinkDictionary(DataTable dt, ref Dictionary<int, string> l)
        {
            bool result = false;
            try
            {
                link = new Dictionary<int, string>();
                if (dt != null)
                {
                    bool hasTableIndex = false;
                    int tableIndexIndex = -1;
                    bool hasName = false;
                    int nameIndex = -1;
                    foreach (DataColumn dc in dt.Columns)
                    {
                        // Only the ordinals are kept; the row loop below reads ItemArray by them.
                        if (dc.ColumnName.ToUpper() == "TABLEINDEX")
                        {
                            hasTableIndex = true;
                            tableIndexIndex = dc.Ordinal;
                        }
                        else if (dc.ColumnName.ToUpper() == "NAME")
                        {
                            hasName = true;
                            nameIndex = dc.Ordinal;
                        }
                    }
                    if (hasTableIndex && hasName)
                    {
                        foreach (DataRow row in dt.Rows)
                        {
                            // Each row maps its TableIndex value, converted to int, to its Name
                            // text. For example, a row (2, Options) lets GetTableIndex("Options")
                            // return 2.
                            l.Add(Convert.ToInt32(row.ItemArray[tableIndexIndex]), Convert.ToString(row.ItemArray[nameIndex]));
                        }
                        result = true;
                    }

                }
            }
            catch (Exception e)
            {
                LogHelper.Log.Warn(e.Message, e);
                LogHelper.Log.Error(e.Message, e);
                throw;
            }
            return result;
        }

        /// <summary>
        /// Linear search of link by exact, case-sensitive name. Returns the first matching key, or
        /// -1 when link is null or no entry matches, which FillIndustrialGrid treats as an absent
        /// table.
        /// </summary>
        private int GetTableIndex(string Name)
        {
            if (link != null)
            {
                foreach (KeyValuePair<int, string> item in link)
                {
                    if (item.Value == Name)
                    {
                        return item.Key;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Read-only access to MsgLog.
        /// </summary>
        public string GetMessageLog
        {
            get
            {
                return MsgLog;
            }
        }

        /// <summary>
        /// Flattens dt into one list: first every column name, trimmed, then every cell row by row.
        /// With zero-based r and c, cell (r, c) sits at Columns + r * Columns + c. Example: 3
        /// columns and 2 rows give 9 entries, and row 1, column 2 is at 3 + 3 + 2 = 8.
        /// </summary>
        private List<string> toStringMatrix(DataTable dt)
        {
            try
            {
                string HTMLPatternAH = "&#";
                string HTMLPattern1 = "<";
                string HTMLPattern2 = ">";

                // The &# sequence is replaced before < and >, so the &#60; and &#62; inserted
                // afterwards are not escaped again. Example: a<b&#x becomes a<b&amp#x and then
                // a&#60;b&amp#x.
                string HTMLPatternAHNormalized = "&amp#";
                string HTMLPattern1Normalized = "&#60;";
                string HTMLPattern2Normalized = "&#62;";

                Regex AHre = new Regex(HTMLPatternAH);
                Regex re1 = new Regex(HTMLPattern1);
                Regex re2 = new Regex(HTMLPattern2);

                List<string> Matrix = new List<string>();
                foreach (DataColumn column in dt.Columns)
                {
                    Matrix.Add(column.ColumnName.Trim());
                }
                foreach (DataRow row in dt.Rows)
                {
                    foreach (object field in row.ItemArray)
                    {
                        // Doubles are formatted with the invariant culture, so 1.5 stays 1.5
                        // whatever the server culture. Every other type goes through ToString, so
                        // DBNull becomes an empty string and dates use the current culture's
                        // default format.
                        switch (field.GetType().ToString())
                        {
                            case "System.Double":
                                double d = (double)field;
                                Matrix.Add(AHre.Replace(d.ToString(CultureInfo.InvariantCulture.NumberFormat), HTMLPatternAHNormalized));
                                break;
                            default:
                                string text = AHre.Replace(field.ToString().Trim(), HTMLPatternAHNormalized);
                                if (text != null)
                                {
                                    text = re1.Replace(text, HTMLPattern1Normalized);
                                    if (text != null)
                                    {
                                        text = re2.Replace(text, HTMLPattern2Normalized);
                                    }
                                }
                                Matrix.Add(text);
                                break;
                        }
                    }
                }
                return Matrix;
            }
            catch (Exception e)
            {
                throw new Exception("The Industrial Grid's Matrix has not the correct format. Error: " + e.Message);
            }
        }

        /// <summary>
        /// Turns each row into a dictionary keyed by column name that holds the raw cell object.
        /// Select() with no filter returns all current rows of dt.
        /// </summary>
        private List<Dictionary<string, object>> GetNormalizedRows(DataTable dt)
        {
            try
            {
                List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
                Array.ForEach<DataRow>(dt.Select(), delegate(DataRow row)
                {
                    Dictionary<string, object> data = new Dictionary<string, object>();
                    foreach (DataColumn column in dt.Columns)
                        data.Add(column.ColumnName, row[column]);
                    rows.Add(data);
                });
                return rows;
            }
            catch (Exception e)
            {
                throw new Exception("Problems getting normalized rows. Error: " + e.Message);
            }

        }

        /// <summary>
        /// Produces the spreadsheet pieces from a posted JSON grid. Style receives a fixed block of
        /// SpreadsheetML Style elements and Workbook receives the rendered table. Cells refer to
        /// these styles by ss:StyleID, so a style renamed here must also be renamed where the row
        /// and header code assigns it.
        /// </summary>
        private ExcelChunk CreateExcelFile(Stream document, string language)
        {
            ExcelChunk e = new ExcelChunk();

            StringBuilder Style = new StringBuilder();

            // This one font face and size feed every style below.
            string FontName = "Calibri";
            int FontSize = 11;

            // IndustrialGrid.DH is used for header cells and for data cells under a !he header. It
            // is centred, bordered on all four sides with #99bbe8 and filled #BFD4F0.
            Style.Append("<Style ss:ID=\"IndustrialGrid.DH\" >");
            Style.Append("<Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Center\" />");

            Style.Append("<Borders>");
            Style.Append("<Border ss:Position=\"Left\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("<Border ss:Position=\"Top\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("<Border ss:Position=\"Right\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("<Border ss:Position=\"Bottom\" ss:Color=\"#99bbe8\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("</Borders>");

            Style.Append("<Font ss:Color=\"#000000\" ss:FontName=\"" + FontName + "\" ss:Size=\"" + FontSize + "\" />");
            Style.Append("<Interior ss:Color=\"#BFD4F0\" ss:Pattern=\"Solid\"/>");
            Style.Append("</Style>");

            // DPD and DID are the fallback data styles for columns without an alignment marker.
            // Both are right-aligned and differ only in fill, #FFFFFF versus #F8F8F8; the row loop
            // picks one by the alternating evenRow flag.
            Style.Append("<Style ss:ID=\"IndustrialGrid.DPD\" >");
            Style.Append("<Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Right\" />");
            Style.Append("<Borders>");
            Style.Append("<Border ss:Position=\"Top\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("<Border ss:Position=\"Bottom\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");

            Style.Append("</Borders>");
            Style.Append("<Font ss:Color=\"#000000\" ss:FontName=\"" + FontName + "\" ss:Size=\"" + FontSize + "\" />");
            Style.Append("<Interior ss:Color=\"#FFFFFF\" ss:Pattern=\"Solid\"/>");
            Style.Append("</Style>");

            Style.Append("<Style ss:ID=\"IndustrialGrid.DID\" >");
            Style.Append("<Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Right\" />");
            Style.Append("<Borders>");
            Style.Append("<Border ss:Position=\"Top\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("<Border ss:Position=\"Bottom\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("</Borders>");
            Style.Append("<Font ss:Color=\"#000000\" ss:FontName=\"" + FontName + "\" ss:Size=\"" + FontSize + "\" />");
            Style.Append("<Interior ss:Color=\"#F8F8F8\" ss:Pattern=\"Solid\"/>");
            Style.Append("</Style>");

            Style.Append("<Style ss:ID=\"IndustrialGrid.DPMHAL\" >");
            Style.Append("<Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Left\" />");
            Style.Append("<Borders>");
            Style.Append("<Border ss:Position=\"Top\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("<Border ss:Position=\"Bottom\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("</Borders>");
            Style.Append("<Font ss:Color=\"#FF0000\" ss:FontName=\"" + FontName + "\" ss:Size=\"" + FontSize + "\" />");
            Style.Append("<Interior ss:Color=\"#FFFFFF\" ss:Pattern=\"Solid\"/>");
            Style.Append("</Style>");

            Style.Append("<Style ss:ID=\"IndustrialGrid.DIMHAL\" >");
            Style.Append("<Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Left\" />");
            Style.Append("<Borders>");
            Style.Append("<Border ss:Position=\"Top\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("<Border ss:Position=\"Bottom\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("</Borders>");
            Style.Append("<Font ss:Color=\"#FF0000\" ss:FontName=\"" + FontName + "\" ss:Size=\"" + FontSize + "\" />");
            Style.Append("<Interior ss:Color=\"#C6D2E1\" ss:Pattern=\"Solid\"/>");
            Style.Append("</Style>");


            Style.Append("<Style ss:ID=\"IndustrialGrid.DPMHAR\" >");
            Style.Append("<Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Right\" />");
            Style.Append("<Borders>");
            Style.Append("<Border ss:Position=\"Top\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("<Border ss:Position=\"Bottom\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("</Borders>");
            Style.Append("<Font ss:Color=\"#FF0000\" ss:FontName=\"" + FontName + "\" ss:Size=\"" + FontSize + "\" />");
            Style.Append("<Interior ss:Color=\"#FFFFFF\" ss:Pattern=\"Solid\"/>");
            Style.Append("</Style>");


            Style.Append("<Style ss:ID=\"IndustrialGrid.DIMHAR\" >");
            Style.Append("<Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Right\" />");
            Style.Append("<Borders>");
            Style.Append("<Border ss:Position=\"Top\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("<Border ss:Position=\"Bottom\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("</Borders>");
            Style.Append("<Font ss:Color=\"#FF0000\" ss:FontName=\"" + FontName + "\" ss:Size=\"" + FontSize + "\" />");
            Style.Append("<Interior ss:Color=\"#C6D2E1\" ss:Pattern=\"Solid\"/>");
            Style.Append("</Style>");


            Style.Append("<Style ss:ID=\"IndustrialGrid.DPMHAC\" >");
            Style.Append("<Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Center\" />");
            Style.Append("<Borders>");
            Style.Append("<Border ss:Position=\"Top\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("<Border ss:Position=\"Bottom\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("</Borders>");
            Style.Append("<Font ss:Color=\"#FF0000\" ss:FontName=\"" + FontName + "\" ss:Size=\"" + FontSize + "\" />");
            Style.Append("<Interior ss:Color=\"#FFFFFF\" ss:Pattern=\"Solid\"/>");
            Style.Append("</Style>");

            Style.Append("<Style ss:ID=\"IndustrialGrid.DIMHAC\" >");
            Style.Append("<Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Center\" />");
            Style.Append("<Borders>");
            Style.Append("<Border ss:Position=\"Top\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("<Border ss:Position=\"Bottom\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("</Borders>");
            Style.Append("<Font ss:Color=\"#FF0000\" ss:FontName=\"" + FontName + "\" ss:Size=\"" + FontSize + "\" />");
            Style.Append("<Interior ss:Color=\"#C6D2E1\" ss:Pattern=\"Solid\"/>");
            Style.Append("</Style>");

            Style.Append("<Style ss:ID=\"IndustrialGrid.DPAC\" >");
            Style.Append("<Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Center\" />");
            Style.Append("<Borders>");
            Style.Append("<Border ss:Position=\"Top\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("<Border ss:Position=\"Bottom\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("</Borders>");
            Style.Append("<Font ss:Color=\"#000000\" ss:FontName=\"" + FontName + "\" ss:Size=\"" + FontSize + "\" />");
            Style.Append("<Interior ss:Color=\"#FFFFFF\" ss:Pattern=\"Solid\"/>");
            Style.Append("</Style>");

            Style.Append("<Style ss:ID=\"IndustrialGrid.DIAC\" >");
            Style.Append("<Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Center\" />");
            Style.Append("<Borders>");
            Style.Append("<Border ss:Position=\"Top\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("<Border ss:Position=\"Bottom\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("</Borders>");
            Style.Append("<Font ss:Color=\"#000000\" ss:FontName=\"" + FontName + "\" ss:Size=\"" + FontSize + "\" />");
            Style.Append("<Interior ss:Color=\"#C6D2E1\" ss:Pattern=\"Solid\"/>");
            Style.Append("</Style>");

            Style.Append("<Style ss:ID=\"IndustrialGrid.DPAL\" >");
            Style.Append("<Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Left\" />");
            Style.Append("<Borders>");
            Style.Append("<Border ss:Position=\"Top\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("<Border ss:Position=\"Bottom\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("</Borders>");
            Style.Append("<Font ss:Color=\"#000000\" ss:FontName=\"" + FontName + "\" ss:Size=\"" + FontSize + "\" />");
            Style.Append("<Interior ss:Color=\"#FFFFFF\" ss:Pattern=\"Solid\"/>");
            Style.Append("</Style>");

            Style.Append("<Style ss:ID=\"IndustrialGrid.DIAL\" >");
            Style.Append("<Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Left\" />");
            Style.Append("<Borders>");
            Style.Append("<Border ss:Position=\"Top\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("<Border ss:Position=\"Bottom\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("</Borders>");
            Style.Append("<Font ss:Color=\"#000000\" ss:FontName=\"" + FontName + "\" ss:Size=\"" + FontSize + "\" />");
            Style.Append("<Interior ss:Color=\"#C6D2E1\" ss:Pattern=\"Solid\"/>");
            Style.Append("</Style>");

            Style.Append("<Style ss:ID=\"IndustrialGrid.DPAR\" >");
            Style.Append("<Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Right\" />");
            Style.Append("<Borders>");
            Style.Append("<Border ss:Position=\"Top\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("<Border ss:Position=\"Bottom\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("</Borders>");
            Style.Append("<Font ss:Color=\"#000000\" ss:FontName=\"" + FontName + "\" ss:Size=\"" + FontSize + "\" />");
            Style.Append("<Interior ss:Color=\"#FFFFFF\" ss:Pattern=\"Solid\"/>");
            Style.Append("</Style>");

            Style.Append("<Style ss:ID=\"IndustrialGrid.DIAR\" >");
            Style.Append("<Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Right\" />");
            Style.Append("<Borders>");
            Style.Append("<Border ss:Position=\"Top\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("<Border ss:Position=\"Bottom\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("</Borders>");
            Style.Append("<Font ss:Color=\"#000000\" ss:FontName=\"" + FontName + "\" ss:Size=\"" + FontSize + "\" />");
            Style.Append("<Interior ss:Color=\"#C6D2E1\" ss:Pattern=\"Solid\"/>");
            Style.Append("</Style>");

            // DCS is centred with fill #FBCB39. It replaces a data cell's style when the cell
            // value contains !ft.
            Style.Append("<Style ss:ID=\"IndustrialGrid.DCS\" >");
            Style.Append("<Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Center\" />");
            Style.Append("<Borders>");
            Style.Append("<Border ss:Position=\"Top\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("<Border ss:Position=\"Bottom\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("</Borders>");
            Style.Append("<Font ss:Color=\"#000000\" ss:FontName=\"" + FontName + "\" ss:Size=\"" + FontSize + "\" />");
            Style.Append("<Interior ss:Color=\"#FBCB39\" ss:Pattern=\"Solid\"/>");
            Style.Append("</Style>");


            // DCE is right-aligned with fill #FB2020.
            Style.Append("<Style ss:ID=\"IndustrialGrid.DCE\" >");
            Style.Append("<Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Right\" />");
            Style.Append("<Borders>");
            Style.Append("<Border ss:Position=\"Top\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("<Border ss:Position=\"Bottom\" ss:Color=\"#CECECE\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\" />");
            Style.Append("</Borders>");
            Style.Append("<Font ss:Color=\"#000000\" ss:FontName=\"" + FontName + "\" ss:Size=\"" + FontSize + "\" />");
            Style.Append("<Interior ss:Color=\"#FB2020\" ss:Pattern=\"Solid\"/>");
            Style.Append("</Style>");
            // The style block is stored before the JSON is parsed, so it is returned even when the
            // JSON carries no matrix.
            e.Style = Style.ToString();

            JavaScriptSerializer oSerializer = null;
            IndustrialGrid jsonClass;
            try
            {
                oSerializer = new JavaScriptSerializer();
                // Lifts the serializer's default length limit so a large posted grid is not
                // rejected.
                oSerializer.MaxJsonLength = Int32.MaxValue;
                StreamReader r = new StreamReader(document);
                // Deserializing into IndustrialGrid fills the public Data field. The casts below
                // expect Columns as an int, Matrix as an ArrayList and Layout as a
                // Dictionary<string, object>.
                jsonClass = oSerializer.Deserialize<IndustrialGrid>(r.ReadToEnd());
            }
            catch (Exception ex)
            {
                throw new Exception("Couldn't get proper data to create ExcelChunk. Error: " + ex.Message);
            }
            try
            {
                //A new HTML table and its rows are created. This table will be used for the Excel file generation

                HtmlGenericControl HTMLtable = new HtmlGenericControl("Table");
                // HeadersRow receives every top-level header cell. HeadersRow2 receives the
                // second-level text of headers split by @.
                HtmlGenericControl HeadersRow2 = new HtmlGenericControl("Row");
                HtmlGenericControl HeadersRow = new HtmlGenericControl("Row");

                // MergeColumn and MergeData remember the last top-level cell started for an @
                // header. A following header with the same text before @ widens that cell instead
                // of adding one, and j counts how many were merged.
                HtmlGenericControl MergeColumn = null;
                HtmlGenericControl MergeData = null;

                string col = "";
                int j = 0;

                bool evenRow = true;


                // With no Data or no Matrix, only the style block is returned and Workbook is left
                // unset.
                if (jsonClass.Data == null || !jsonClass.Data.ContainsKey("Matrix"))
                {
                    return e;
                }
                // Columns must equal the number of header names at the start of Matrix, because
                // every later index is computed from it.
                int Columns = (int)jsonClass.Data["Columns"];
                ArrayList Matrix = (ArrayList)jsonClass.Data["Matrix"];



                Dictionary<string, Dictionary<string, string>> Layout = null;
                if (jsonClass.Data.ContainsKey("Layout"))
                {
                    Layout = new Dictionary<string, Dictionary<string, string>>();
                    foreach (KeyValuePair<string, object> item in (Dictionary<string, object>)jsonClass.Data["Layout"])
                    {
                        // Each Layout value is a comma-separated list of key:value pairs. For
                        // example, Type:DateTime,Format:dd/MM/yyyy becomes {Type: DateTime,
                        // Format: dd/MM/yyyy}.
                        string[] pairs = item.Value.ToString().Split(',');
                        Dictionary<string, string> layoutaux = new Dictionary<string, string>();
                        for (int i = 0; i < pairs.Length; i++)
                        {
                            // The value is all the text after the first colon, so a format such
                            // as HH:mm is kept whole. A pair with no colon makes the [1] index
                            // throw, and a repeated key makes Add throw; both end in the catch
                            // below.
                            layoutaux.Add(pairs[i].Split(':')[0], pairs[i].Split(new[] { ':' }, 2)[1]);
                        }

                        Layout.Add(item.Key, layoutaux);
                    }
                }

                Array arrMatrix = Matrix.ToArray();
                if (arrMatrix != null)
                {
                    int colSpan2 = 0;

                    int totalrows = (arrMatrix.Length - Columns) / Columns + 2;

                    //First we create the datastructure for the excel file
                    for (int jm = 0; jm < Columns; jm++)
                    {
                        // Walks only the first Columns entries of the flat matrix, which are the
                        // header names.
                        col = Convert.ToString(arrMatrix.GetValue(jm));
                        // !rs is removed outright wherever it appears in the header.
                        col = col.Replace("!rs", "");
                        // Headers containing !nx produce no Column, no header cell and no data
                        // cells. colSpan2 counts only the kept columns and gives the 1-based
                        // ss:Index. Example: headers A, B!nx and C give C the index 2.
                        if (col.IndexOf("!nx") == -1)
                        {
                            colSpan2++;
                            col = col.Replace("!nx", "");

                            // Column width comes from the upper-cased header by substring. COMMENT
                            // gives 450 and is tested first; GROUP, DESCRIPTION, MSSTEELGRADE, END
                            // or LINE give 120, so a header such as Deadline also gets 120. All
                            // others get 60.
                            HtmlGenericControl TableColumn = new HtmlGenericControl("Column");
                            //Column style for Comments
                            if (col.ToUpper().IndexOf("COMMENT") != -1)
                            {
                                TableColumn.Attributes.Add("ss:Width", "450");
                            }
                            else if (col.ToUpper().IndexOf("GROUP") != -1 || col.ToUpper().IndexOf("DESCRIPTION") != -1 || col.ToUpper().IndexOf("MSSTEELGRADE") != -1 || col.ToUpper().IndexOf("END") != -1 || col.ToUpper().IndexOf("LINE") != -1)
                            {
                                TableColumn.Attributes.Add("ss:Width", "120");
                            }
                            else
                            {
                                TableColumn.Attributes.Add("ss:Width", "60");
                            }
                            HTMLtable.Controls.Add(TableColumn);


                            // A header without @ becomes one cell spanning both header rows
                            // (ss:MergeDown 1), with its text cut at the first !. For example,
                            // Temp!ar shows Temp.
                            if (col.IndexOf("@") == -1)
                            {
                                HtmlGenericControl TableCell = new HtmlGenericControl("Cell");
                                HeadersRow.Controls.Add(TableCell);
                                HtmlGenericControl TableData = new HtmlGenericControl("Data");
                                TableCell.Attributes.Add("ss:StyleID", "IndustrialGrid.DH");
                                TableCell.Attributes.Add("ss:Index", colSpan2.ToString());
                                TableData.Attributes.Add("ss:Type", "String");
                                TableCell.Controls.Add(TableData);

                                TableCell.Attributes.Add("ss:MergeDown", "1");
                                if (col.IndexOf('!') != -1)
                                    TableData.InnerText = col.Substring(0, col.IndexOf('!'));
                                else
                                    TableData.InnerText = col;
                            }
                            else
                            {
                                // A header such as Group@Sub is split: Group goes to the top row
                                // and Sub to the second row, under the same ss:Index.
                                HtmlGenericControl TableCell = new HtmlGenericControl("Cell");
                                HtmlGenericControl TableData = new HtmlGenericControl("Data");

                                TableCell.Attributes.Add("ss:StyleID", "IndustrialGrid.DH");
                                TableData.Attributes.Add("ss:Type", "String");
                                TableCell.Attributes.Add("ss:Index", colSpan2.ToString());
                                TableCell.Controls.Add(TableData);
                                TableData.InnerText = col.Substring(0, col.IndexOf('@'));

                                // When the top text equals that of the previous @ group, that cell
                                // widens instead: ss:MergeAcross is set again with the running
                                // count, replacing the earlier value, and the new cell is not
                                // added. Example: Temp@Min then Temp@Max give one Temp cell with
                                // MergeAcross 1.
                                if (MergeColumn != null && MergeData.InnerHtml == TableData.InnerHtml)
                                {
                                    j++;
                                    MergeColumn.Attributes.Add("ss:MergeAcross", j.ToString());
                                    MergeColumn.Attributes.Add("ss:StyleID", "IndustrialGrid.DH");
                                }
                                else
                                {
                                    // Otherwise this cell starts a new group, is added to the top
                                    // row, and j resets to 0.
                                    MergeColumn = TableCell;
                                    MergeData = TableData;
                                    MergeColumn.Attributes.Add("ss:Index", colSpan2.ToString());
                                    MergeColumn.Attributes.Add("ss:StyleID", "IndustrialGrid.DH");
                                    j = 0;
                                    HeadersRow.Controls.Add(MergeColumn);
                                }

                                //Create a TableCell for the second row of headers
                                TableCell = new HtmlGenericControl("Cell");

                                TableCell.Attributes.Add("ss:Index", colSpan2.ToString());
                                TableCell.Attributes.Add("ss:StyleID", "IndustrialGrid.DH");
                                HeadersRow.Controls.Add(TableCell);
                                TableData = new HtmlGenericControl("Data");

                                TableData.Attributes.Add("ss:Type", "String");

                                TableCell.Controls.Add(TableData);
                                // The second-row text runs from just after @ to the first ! or to
                                // the end. Example: Temp@Min!ar gives start 5 and ! at 8, so
                                // length 3 and text Min; Temp@Min gives length 8 - 5 = 3 as well.
                                int startPoint = col.IndexOf('@') + 1;
                                int stopPoint = col.IndexOf('!');

                                if (stopPoint == -1)
                                    stopPoint = col.Length - startPoint;
                                else
                                    stopPoint = stopPoint - startPoint;

                                TableData.InnerText = col.Substring(startPoint, stopPoint);
                                HeadersRow2.Controls.Add(TableCell);
                            }
                            HTMLtable.Controls.Add(HeadersRow);
                            HTMLtable.Controls.Add(HeadersRow2);
                        }
                    }

                    HtmlGenericControl Row = null;
                    HtmlGenericControl TableFinalCell = null;
                    HtmlGenericControl TableFinalData = null;

                    // primera marks that the next kept cell opens a new Row. colspan is the cell's
                    // column position and starts at -1, so the first data entry lands on 0.
                    bool primera = true;
                    int colspan = -1;
                    int rows = -1;
                    j = 0;
                    for (int jm = Columns; jm < arrMatrix.Length; jm++)
                    {
                        //obtaining the column
                        col = arrMatrix.GetValue(jm).ToString().Trim();
                        // When colspan reaches Columns it wraps to 0 and a new row is due.
                        // Example: with Columns 3, entries 3, 4 and 5 get positions 0, 1 and 2,
                        // and entry 6 wraps to 0 and opens the second row.
                        colspan++;
                        if (colspan >= Columns)
                        {
                            colspan = 0;
                            primera = true;
                        }
                        // StyleCol is this cell's header name, so the markers !nx, !he, !ac, !al,
                        // !ar and !dt in a header steer every cell in that column. !ft, by
                        // contrast, is read from the cell value itself.
                        string StyleCol = arrMatrix.GetValue(colspan).ToString().Trim();
                        // Cells under a !nx header are skipped, which matches the columns dropped
                        // from the header rows.
                        if (StyleCol.IndexOf("!nx") == -1)
                        {
                            //For each new row
                            if (primera)
                            {
                                Row = new HtmlGenericControl("Row");
                                HTMLtable.Controls.Add(Row);
                                primera = false;
                                rows = 1;
                                j++;
                                if (evenRow) evenRow = false;
                                else evenRow = true;

                            }
                            else
                                rows++;

                            TableFinalCell = new HtmlGenericControl("Cell");
                            TableFinalData = new HtmlGenericControl("Data");

                            TableFinalCell.Controls.Add(TableFinalData);
                            // A !he header gives the cell the header style regardless of parity.
                            // Otherwise the parity family is chosen, and within it !ac, !al or
                            // !ar, tested in that order, picks the alignment, with the
                            // right-aligned DPD or DID as fallback.
                            Row.Controls.Add(TableFinalCell);

                            //here the row is colored acording tu the row type
                            if (StyleCol.IndexOf("!he") != -1)
                                TableFinalCell.Attributes.Add("ss:StyleID", "IndustrialGrid.DH");
                            else if (evenRow)
                            {
                                if (StyleCol.IndexOf("!ac") != -1)
                                    TableFinalCell.Attributes.Add("ss:StyleID", "IndustrialGrid.DPAC");
                                else if (StyleCol.IndexOf("!al") != -1)
                                    TableFinalCell.Attributes.Add("ss:StyleID", "IndustrialGrid.DPAL");
                                else if (StyleCol.IndexOf("!ar") != -1)
                                    TableFinalCell.Attributes.Add("ss:StyleID", "IndustrialGrid.DPAR");
                                else
                                    TableFinalCell.Attributes.Add("ss:StyleID", "IndustrialGrid.DPD");
                            }
                            else
                            {
                                if (StyleCol.IndexOf("!ac") != -1)
                                    TableFinalCell.Attributes.Add("ss:StyleID", "IndustrialGrid.DIAC");
                                else if (StyleCol.IndexOf("!al") != -1)
                                    TableFinalCell.Attributes.Add("ss:StyleID", "IndustrialGrid.DIAL");
                                else if (StyleCol.IndexOf("!ar") != -1)
                                    TableFinalCell.Attributes.Add("ss:StyleID", "IndustrialGrid.DIAR");
                                else
                                    TableFinalCell.Attributes.Add("ss:StyleID", "IndustrialGrid.DID");
                            }

                            // A value containing !ft overrides the style chosen above with DCS.
                            // The marker and everything after it are then cut off, so 12.5!ft
                            // becomes 12.5 and can then be typed as a number.
                            if (col.IndexOf("!ft") != -1)
                            {
                                TableFinalCell.Attributes.Add("ss:StyleID", "IndustrialGrid.DCS");
                            }

                            if (col.IndexOf("!ft") != -1)
                            {
                                col = col.Substring(0, col.IndexOf("!ft"));
                            }


                            // These two markers are removed wherever they appear in the value and
                            // do not affect the style.
                            col = col.Replace("!GreenNoClick", "");
                            col = col.Replace("!OrangeNoClick", "");


                            //the layout is applied
                            if (Layout != null)
                            {
                                // Layout formatting runs on the cleaned value, so a date in a !dt
                                // column is reformatted after the markers are gone.
                                col = ApplyLayoutFormat(StyleCol, col, Layout);
                            }

                            // toStringMatrix's escapes are undone, in reverse order, and the
                            // text is written encoded for the markup.
                            TableFinalData.InnerText = col.Replace("&#60;", "<").Replace("&#62;", ">").Replace("&amp#", "&#");
                            // The Data type comes from the final text. A plain invariant number
                            // such as 12.5 is a Number, while 1,234, empty text and words stay
                            // String.
                            if (IsNumeric(col))
                            {
                                TableFinalData.Attributes.Add("ss:Type", "Number");
                            }
                            else
                            {
                                TableFinalData.Attributes.Add("ss:Type", "String");
                            }
                        }
                    }
                }

                // Rendering the control tree writes the Table, Column, Row, Cell and Data elements
                // with their ss: attributes into excelTable, which becomes Workbook.
                StringBuilder excelTable = new StringBuilder();
                StringWriter writer = new StringWriter(excelTable);
                HtmlTextWriter htmlWriter = new HtmlTextWriter(writer);
                //The HTML table object is rendered into a string builder
                HTMLtable.RenderControl(htmlWriter);
                e.Workbook = excelTable.ToString();
                return e;
            }
            catch (Exception ex)
            {
                // Failures while building the table are logged, then rethrown as a plain Exception
                // with the original message appended.
                LogHelper.Log.Error("Couldn't get proper data to create ExcelChunk.", ex);
                throw new Exception("Couldn't get proper data to create ExcelChunk. Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Same as the two-argument overload with a null language.
        /// </summary>
        public object GenerateResponse(DataSet ds)
        {
            return GenerateResponse(ds, null);
        }

        /// <summary>
        /// Builds the spreadsheet fragment from the posted JSON stream through CreateExcelFile.
        /// </summary>
        public ExcelChunk GetExcelChunk(Stream document)
        {
            return CreateExcelFile(document, null);
        }

        /// <summary>
        /// Formats one cell value using the layout entry whose key is DEFAULTCOLUMN, compared
        /// case-insensitively. When that entry's Type is DateTime in any case and the cell's header
        /// name contains !dt, the value is parsed by Convert.ToDateTime under the current culture
        /// and rewritten with Format. With no Format key, the empty format gives the general date
        /// pattern. Other types and other layout keys leave the value unchanged.
        /// </summary>
        private string ApplyLayoutFormat(string columnName, string value, Dictionary<string, Dictionary<string, string>> dLayout)
        {
            try
            {
                foreach (KeyValuePair<string, Dictionary<string, string>> layoutitem in dLayout)
                {
                    if (layoutitem.Key.ToUpper() == "DEFAULTCOLUMN")
                    {
                        string format = "";
                        if (layoutitem.Value.ContainsKey("Format"))
                        {
                            format = layoutitem.Value["Format"];
                        }

                        if (layoutitem.Value.ContainsKey("Type"))
                        {

                            string type = layoutitem.Value["Type"].ToUpper();
                            switch (type)
                            {
                                case "DATETIME":
                                    // An empty or unparsable value makes Convert.ToDateTime throw,
                                    // and the catch turns that into a failure of the whole export.
                                    if (columnName.Contains("!dt"))
                                    {
                                        value = Convert.ToDateTime(value).ToString(format);
                                    }
                                    break;

                                case "STRING":
                                    break;
                            }
                        }
                    }
                    else if (columnName.ToUpper() == layoutitem.Key.ToUpper())
                    {
                    }
                }
            }
            catch (Exception e)
            {
                LogHelper.Log.Error("Couldn't apply ApplyLayoutFormat on ExcelChunk.", e);
                throw new Exception("Couldn't apply ApplyLayoutFormat on ExcelChunk. Error: " + e.Message);
            }

            return value;
        }

        /// <summary>
        /// Logs a warning and throws NotImplementedException, so no PDF output is produced.
        /// </summary>
        public object GetPDFChunk(Stream document)
        {
            LogHelper.Log.Warn("GetPDFChunk() [NotImplementedException]");
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns a new, filled IndustrialGrid rather than changing this instance.
        /// </summary>
        public object GenerateResponse(DataSet ds, string language)
        {
            return new IndustrialGrid(ds, language);
        }

        /// <summary>
        /// Same path as the one-argument overload, with the language passed to CreateExcelFile.
        /// </summary>
        public ExcelChunk GetExcelChunk(Stream document, string language)
        {
            return CreateExcelFile(document, language);
        }

        public object GetPDFChunk(Stream document, string language)
        {
            LogHelper.Log.Warn("GetPDFChunk() [NotImplementedException]");
            throw new NotImplementedException();
        }

        /// <summary>
        /// Parses with NumberStyles.Float and the invariant culture, so signs, exponents and
        /// surrounding spaces are accepted, while thousands separators and parentheses are not,
        /// since a Number cell must hold plain digits.
        /// Convert.ToString turns null into an empty string, which fails to parse and gives false.
        /// </summary>
        private static bool IsNumeric(object Expression)
        {
            try
            {
                bool isNum;
                double retNum;

                isNum = Double.TryParse(Convert.ToString(Expression),
                System.Globalization.NumberStyles.Float, System.Globalization.NumberFormatInfo.InvariantInfo, out retNum);
                return isNum;
            }
            catch
            {
                return false;
            }
        }

    }
}
