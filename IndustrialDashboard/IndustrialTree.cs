/*
 * Turns a query result DataSet into a list of tree nodes, new node ids or categories, chosen by
 * the ObjectType value in the first table. GenerateResponse builds a fresh IndustrialTree from the
 * DataSet. Its constructor calls FillIndustrialTree, which reads that type and passes the second
 * table to one of three row readers, each appending to its own list. GenerateResponse then reads
 * the type again and returns the matching list, or the whole new object when no type matches.
 * Errors while filling are logged and thrown on to the caller, so bad input is never mistaken for
 * an empty result.
 */
using System;
using System.Collections.Generic;
using WidgetInterface;
using System.Data;
using LogHelper;
using System.IO;

namespace IndustrialDashboard
{
    [Serializable]
    public class IndustrialTree:IWidget
    {
        /// <summary>
        /// One row of the node table; columns that are DBNull leave their fields at the defaults
        /// (0, false or null), while text columns become empty strings.
        /// </summary>
        public class Node
        {
            private int _ID;
            private int _ParentID;
            private string _Code;
            private string _Description;
            private string _Color;
            private bool _isActive;
            /// <summary>
            /// Filled from the ChildrenActive column, not from counting child rows.
            /// </summary>
            private int _ChildrenCount;
            /// <summary>
            /// Kept as the text Convert.ToString produces, so a date value's format follows the
            /// current culture rather than being a DateTime.
            /// </summary>
            private string _LastUpdated;
            private int _CategoryID;

            public int ID
            {
                get { return _ID; }
                set { _ID = value; }
            }
            public int ParentID
            {
                get { return _ParentID; }
                set { _ParentID = value; }
            }
            public string Code
            {
                get { return _Code; }
                set { _Code = value; }
            }
            public string Description
            {
                get { return _Description; }
                set { _Description = value; }
            }
            public string Color
            {
                get { return _Color; }
                set { _Color = value; }
            }
            public bool isActive
            {
                get { return _isActive; }
                set { _isActive = value; }
            }
            public int ChildrenCount
            {
                get { return _ChildrenCount; }
                set { _ChildrenCount = value; }
            }
            public string LastUpdated
            {
                get { return _LastUpdated; }
                set { _LastUpdated = value; }
            }
            public int CategoryID
            {
                get { return _CategoryID; }
                set { _CategoryID = value; }
            }


        }
        /// <summary>
        /// Holds one NodeID read from the second table of an add-node request.
        /// </summary>
        public class Response
        {
            private int _NodeID;

            public int NodeID
            {
                get { return _NodeID; }
                set { _NodeID = value; }
            }
        }
        public class Category
        {
            private int _CategoryID;
            private string _Name;
            private string _Description;
            private string _Color;

            public int CategoryID
            {
                get { return _CategoryID; }
                set { _CategoryID = value; }
            }
            public string Name
            {
                get { return _Name; }
                set { _Name = value; }
            }
            public string Description
            {
                get { return _Description; }
                set { _Description = value; }
            }
            public string Color
            {
                get { return _Color; }
                set { _Color = value; }
            }
        }

        private List<Node> _Nodes;
        public List<Node> Nodes
        {
            get { return _Nodes; }
            set { _Nodes = value; }
        }

        private List<Response> _Responses;
        public List<Response> Responses
        {
            get { return _Responses; }
            set { _Responses = value; }
        }

        private List<Category> _Categories;
        public List<Category> Categories
        {
            get { return _Categories; }
            set { _Categories = value; }
        }
        /// <summary>
        /// All three lists start empty, so the getters return a usable list unless a caller assigns
        /// null through a setter.
        /// </summary>
        public IndustrialTree()
        {
            Nodes = new List<Node>();
            Responses = new List<Response>();
            Categories = new List<Category>();

        }
        /// <summary>
        /// Same as the language overload with a null language.
        /// </summary>
        public IndustrialTree(DataSet ds)
        {
            Nodes = new List<Node>();
            Responses = new List<Response>();
            Categories = new List<Category>();

            FillIndustrialTree(ds,null);
        }
        public IndustrialTree(DataSet ds,string language)
        {
            Nodes = new List<Node>();
            Responses = new List<Response>();
            Categories = new List<Category>();

            FillIndustrialTree(ds, language);
        }

        private void FillIndustrialTree(DataSet ds, string language)
        {
            try
            {
                // Starts empty so that a null DataSet or an empty first table falls through the
                // switch without matching any case.
                string ObjectType = "";
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows != null && ds.Tables[0].Rows.Count > 0)
                {
                    // Each row overwrites ObjectType, so with several rows the last one decides;
                    // rows "TreeAddNode" then "TreeGetNodeChildren" give a children request.
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        ObjectType = Convert.ToString(dr["ObjectType"]);
                    }
                }

                // ToUpper makes the match case-insensitive, so "TreeAddNode" selects the add-node
                // case. A missing second table makes Tables[1] throw, which the catch below
                // logs and throws on.
                switch (ObjectType.ToUpper())
                {
                    case "TREEGETNODECHILDREN":
                        TreeGetNodeChildren(ds.Tables[1]);
                        break;
                    case "TREEADDNODE":
                        TreeAddNode(ds.Tables[1]);
                        break;
                    // Uses the same reader as the children request because its rows carry the same
                    // node columns and fill the same Nodes list.
                    case "TREESELECTLASTUPDATED":
                        TreeGetNodeChildren(ds.Tables[1]);
                        break;
                    case "TREEGETNODESCATEGORIES":
                        TreeGetNodesCategories(ds.Tables[1]);
                        break;
                }
            }
            catch (Exception ex) { Log.Error(ex.Message, ex); throw; }
        }

        /// <summary>
        /// Rows with a DBNull CategoryID are skipped. A missing column or a value that does not
        /// convert throws on to the caller.
        /// </summary>
        private void TreeGetNodesCategories(DataTable dt)
        {
            try
            {
                foreach (DataRow dr in dt.Rows)
                {
                    Category c = new Category();

                    if (dr["CategoryID"] != DBNull.Value)
                    {
                        c.CategoryID = Convert.ToInt32(dr["CategoryID"]);
                        // Convert.ToString turns DBNull into an empty string, so Trim does not
                        // fail on null columns.
                        c.Color = Convert.ToString(dr["Color"]).Trim();
                        c.Name = Convert.ToString(dr["Name"]).Trim();
                        c.Description = Convert.ToString(dr["Description"]).Trim();

                        Categories.Add(c);
                    }
                }
            }
            catch (Exception) { throw; }
        }
        /// <summary>
        /// Collects the NodeID of every row whose NodeID is not DBNull; GenerateResponse returns
        /// these ids for add-node requests.
        /// </summary>
        private void TreeAddNode(DataTable dt)
        {
            try
            {
                foreach (DataRow dr in dt.Rows)
                {
                    Response r = new Response();

                    if (dr["NodeID"] != DBNull.Value)
                    {
                        r.NodeID = Convert.ToInt32(dr["NodeID"]);

                        Responses.Add(r);
                    }
                }
            }
            catch (Exception) { throw; }
        }
        /// <summary>
        /// Reads full node rows into Nodes, serving both the children and last-updated requests; a
        /// null or empty table adds nothing.
        /// </summary>
        private void TreeGetNodeChildren(DataTable dt)
        {
            try
            {
                if (dt != null && dt.Rows != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        Node n = new Node();

                        // A row without a NodeID is dropped entirely, since a node cannot be
                        // identified without it.
                        if (dr["NodeID"] != DBNull.Value)
                        {
                            n.ID = Convert.ToInt32(dr["NodeID"]);
                            // A DBNull ParentID leaves 0, so a root node and a node with parent 0
                            // look the same to callers.
                            if (dr["ParentID"] != DBNull.Value)
                                n.ParentID = Convert.ToInt32(dr["ParentID"]);
                            n.Description = Convert.ToString(dr["Description"]).Trim();
                            n.Color = Convert.ToString(dr["Color"]).Trim();
                            if (dr["ChildrenActive"] != DBNull.Value)
                            {
                                n.ChildrenCount = Convert.ToInt32(dr["ChildrenActive"]);
                            }
                            if (dr["LastUpdated"] != DBNull.Value)
                            {
                                n.LastUpdated = Convert.ToString(dr["LastUpdated"]);
                            }
                            n.Code = Convert.ToString(dr["Code"]).Trim();
                            // DBNull is set to false explicitly, giving a defined value when the
                            // column is empty.
                            if (dr["isActive"] != DBNull.Value)
                                n.isActive = Convert.ToBoolean(dr["isActive"]);
                            else n.isActive = false;
                            if (dr["CategoryID"] != DBNull.Value)
                            {
                                n.CategoryID = Convert.ToInt32(dr["CategoryID"]);
                            }
                            Nodes.Add(n);
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        #region Implementation of IWidget

        /// <summary>
        /// Forwards with a null language, matching the one-argument constructor.
        /// </summary>
        public object GenerateResponse(DataSet ds)
        {
            return GenerateResponse(ds, null);

        }

        /// <summary>
        /// Returns an empty chunk after logging, so its Style, Workbook and Title are null.
        /// </summary>
        public ExcelChunk GetExcelChunk(Stream document)
        {
            Log.Warn("GetExcelChunk() [NotImplementedException]");
            return new ExcelChunk();
        }

        public object GetPDFChunk(Stream document)
        {
            Log.Warn("GetPDFChunk() [NotImplementedException]");
            return null;
        }

        /// <summary>
        /// Fills a separate instance rather than this one, so this object's lists stay untouched
        /// and every call starts from empty lists.
        /// </summary>
        public object GenerateResponse(DataSet ds, string language)
        {
            IndustrialTree thisNodes = new IndustrialTree(ds, language);

            string ObjectType = "";
            // Repeats the last-row rule of FillIndustrialTree so the returned list matches the one
            // that was filled. Unlike there, a first table lacking an ObjectType column throws out
            // of this method to the caller.
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows != null && ds.Tables[0].Rows.Count > 0)
            {
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    ObjectType = Convert.ToString(dr["ObjectType"]);
                }
            }

            switch (ObjectType.ToUpper())
            {
                // Each case returns only the list its reader filled; for example an add-node
                // request yields a list of Response objects holding node ids.
                case "TREEGETNODECHILDREN":
                    return thisNodes.Nodes;
                    
                case "TREEADDNODE":
                    return thisNodes.Responses;
                    
                case "TREESELECTLASTUPDATED":
                    return thisNodes.Nodes;
                case "TREEGETNODESCATEGORIES":
                    return thisNodes.Categories;
            }

            // An unknown or empty type returns the new IndustrialTree itself, with all three lists
            // empty.
            return thisNodes;

        }

        /// <summary>
        /// Behaves like the overload without a language: logs a warning and returns an empty chunk.
        /// </summary>
        public ExcelChunk GetExcelChunk(Stream document, string language)
        {
            Log.Warn("GetExcelChunk() [NotImplementedException]");
            return new ExcelChunk();
        }

        /// <summary>
        /// Logs a warning and returns null, the same as the overload without a language.
        /// </summary>
        public object GetPDFChunk(Stream document, string language)
        {
            Log.Warn("GetPDFChunk() [NotImplementedException]");
            return null;
        }

        #endregion Implementation of IWidget
    }
}
