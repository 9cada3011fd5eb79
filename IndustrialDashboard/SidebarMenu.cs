/*
 * Builds a four-level menu tree from a DataSet. Rows of the first table become top entries, and
 * rows of each later table are attached under the node whose ID matches their Parent column, found
 * in the tree already built from the table before. FillSidebarMenu reads the tables in index
 * order, so a parent level always exists before its children are placed, and the three private
 * lookups walk MenuItems to find those parents. GenerateResponse is the widget entry point and
 * returns a newly built SidebarMenu rather than filling the instance it is called on. The
 * spreadsheet and PDF members log a warning and throw NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using WidgetInterface;

namespace IndustrialDashboard;

[Serializable]
public class SidebarMenu : IWidget
{
    private static string strSource = "Sidebar   ";

    /// <summary>
    /// Set to a fixed value at the start of every fill, even when the DataSet has no tables.
    /// </summary>
    public string AccordionName;

    /// <summary>
    /// Ends up holding the AppCode of the last row read from any table, trimmed and upper-cased, so
    /// " ab " becomes "AB".
    /// </summary>
    private string AppCode;

    /// <summary>
    /// Root of the tree; every parent lookup starts here, so entries added from outside are also
    /// found by a later fill.
    /// </summary>
    public List<MenuItem> MenuItems;

    public SidebarMenu()
    {
        LogHelper.Log.Info("Initializing SidebarMenu");
        MenuItems = new List<MenuItem>();
    }

    /// <summary>
    /// Builds the whole tree at once; any failure in the fill propagates out of the constructor.
    /// </summary>
    public SidebarMenu(DataSet ds)
    {
        LogHelper.Log.Info("Initializing SidebarMenu");
        MenuItems = new List<MenuItem>();
        FillSidebarMenu(ds, null);
    }

    public SidebarMenu(DataSet ds, string language)
    {
        LogHelper.Log.Info("Initializing SidebarMenu");
        MenuItems = new List<MenuItem>();
        FillSidebarMenu(ds, language);
    }

    /// <summary>
    /// Linear search of top entries only. With duplicate IDs the first entry added wins, and null
    /// means no match, which makes the caller drop the child row.
    /// </summary>
    private MenuItem getMenuItem(int value)
    {
        foreach (var menuItem in MenuItems)
            if (menuItem.ID == value)
                return menuItem;
        return null;
    }

    /// <summary>
    /// Searches sections across all top entries in insertion order and returns the first with the
    /// given ID, or null.
    /// </summary>
    private MenuDefinition getMenuDefinition(int value)
    {
        foreach (var menuItem in MenuItems)
        foreach (var menuDefinition in menuItem.MenuDefinitions)
            if (menuDefinition.ID == value)
                return menuDefinition;
        return null;
    }

    /// <summary>
    /// Looks only at popups directly under sections, not at their SubPopupItems, so a fourth-table
    /// row can hang under a third-table row but never under another fourth-table row.
    /// </summary>
    private PopupItem getPopupItem(int value)
    {
        foreach (var menuItem in MenuItems)
        foreach (var menuDefinition in menuItem.MenuDefinitions)
        foreach (var popupItem in menuDefinition.PopupItems)
            if (popupItem.ID == value)
                return popupItem;
        return null;
    }

    /// <summary>
    /// Appends to MenuItems without clearing it, so calling it twice on the same instance adds a
    /// second copy of every entry.
    /// </summary>
    public void FillSidebarMenu(DataSet ds, string language)
    {
        try
        {
            AccordionName = "SideBarMenu";
            if (ds.Tables.Count > 0)
            {
                // Column positions are looked up by name once per table. A missing column gives a
                // null DataColumn, and reading its Ordinal throws, which aborts the whole fill.
                var idColumn = ds.Tables[0].Columns["ID"].Ordinal;
                var urlColumn = ds.Tables[0].Columns["URL"].Ordinal;
                var targetColumn = ds.Tables[0].Columns["Target"].Ordinal;
                var enabledColumn = ds.Tables[0].Columns["Enabled"].Ordinal;
                var nameColumn = ds.Tables[0].Columns["Name"].Ordinal;
                var appCodeColumn = ds.Tables[0].Columns["AppCode"].Ordinal;
                var visibleColumn = ds.Tables[0].Columns["Visible"].Ordinal;
                var imageColumn = ds.Tables[0].Columns["Image"].Ordinal;
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    // Convert.ToString turns a DBNull cell into an empty string, but
                    // Convert.ToInt32 and Convert.ToBoolean throw on DBNull, so ID, Enabled and
                    // Visible must hold values. At this level Name and Image are kept untrimmed.
                    var menuItem = new MenuItem(Convert.ToInt32(row.ItemArray[idColumn]),
                        Convert.ToString(row.ItemArray[appCodeColumn]), Convert.ToString(row.ItemArray[urlColumn]).Trim(),
                        Convert.ToString(row.ItemArray[nameColumn]), Convert.ToString(row.ItemArray[targetColumn]).Trim(),
                        Convert.ToString(row.ItemArray[imageColumn]), Convert.ToBoolean(row.ItemArray[enabledColumn]),
                        Convert.ToBoolean(row.ItemArray[visibleColumn]));
                    // The entry keeps the raw AppCode cell while the field gets the normalized
                    // copy.
                    AppCode = row.ItemArray[appCodeColumn].ToString().Trim().ToUpper();
                    MenuItems.Add(menuItem);
                }

                // Tables are nested by index: table 1 holds sections whose Parent is a table 0 ID,
                // table 2 holds popups under table 1 IDs, and table 3 holds sub-popups under table
                // 2 IDs. Positions are read again for each table because column order may differ
                // between tables.
                if (ds.Tables.Count > 1)
                {
                    idColumn = ds.Tables[1].Columns["ID"].Ordinal;
                    urlColumn = ds.Tables[1].Columns["URL"].Ordinal;
                    targetColumn = ds.Tables[1].Columns["Target"].Ordinal;
                    enabledColumn = ds.Tables[1].Columns["Enabled"].Ordinal;
                    appCodeColumn = ds.Tables[1].Columns["AppCode"].Ordinal;
                    nameColumn = ds.Tables[1].Columns["Name"].Ordinal;
                    visibleColumn = ds.Tables[1].Columns["Visible"].Ordinal;
                    var parentColumn = ds.Tables[1].Columns["Parent"].Ordinal;
                    imageColumn = ds.Tables[1].Columns["Image"].Ordinal;
                    foreach (DataRow row in ds.Tables[1].Rows)
                    {
                        var menuDefinition = new MenuDefinition(Convert.ToInt32(row.ItemArray[idColumn]),
                            Convert.ToString(row.ItemArray[appCodeColumn]), Convert.ToString(row.ItemArray[urlColumn]).Trim(),
                            Convert.ToString(row.ItemArray[nameColumn]).Trim(),
                            Convert.ToString(row.ItemArray[targetColumn]).Trim(), Convert.ToString(row.ItemArray[imageColumn]),
                            Convert.ToBoolean(row.ItemArray[enabledColumn]), Convert.ToBoolean(row.ItemArray[visibleColumn]));
                        // Parent must convert to an int. A row with Parent 7 is added to the top
                        // entry with ID 7, and if no such entry exists the section is built and
                        // then discarded.
                        var value = Convert.ToInt32(row.ItemArray[parentColumn]);
                        var menuItem = getMenuItem(value);
                        AppCode = row.ItemArray[appCodeColumn].ToString().Trim().ToUpper();
                        if (menuItem != null) menuItem.MenuDefinitions.Add(menuDefinition);
                    }

                    if (ds.Tables.Count > 2)
                    {
                        idColumn = ds.Tables[2].Columns["ID"].Ordinal;
                        urlColumn = ds.Tables[2].Columns["URL"].Ordinal;
                        targetColumn = ds.Tables[2].Columns["Target"].Ordinal;
                        enabledColumn = ds.Tables[2].Columns["Enabled"].Ordinal;
                        parentColumn = ds.Tables[2].Columns["Parent"].Ordinal;
                        appCodeColumn = ds.Tables[2].Columns["AppCode"].Ordinal;
                        imageColumn = ds.Tables[2].Columns["Image"].Ordinal;
                        visibleColumn = ds.Tables[2].Columns["Visible"].Ordinal;
                        nameColumn = ds.Tables[2].Columns["Name"].Ordinal;
                        foreach (DataRow row in ds.Tables[2].Rows)
                        {
                            // Unlike the upper levels, Image is trimmed here and in table 3.
                            var popupItem = new PopupItem(Convert.ToInt32(row.ItemArray[idColumn]),
                                Convert.ToString(row.ItemArray[appCodeColumn]), Convert.ToString(row.ItemArray[urlColumn]).Trim(),
                                Convert.ToString(row.ItemArray[nameColumn]).Trim(),
                                Convert.ToString(row.ItemArray[targetColumn]).Trim(), Convert.ToString(row.ItemArray[imageColumn]).Trim(),
                                Convert.ToBoolean(row.ItemArray[enabledColumn]), Convert.ToBoolean(row.ItemArray[visibleColumn]));
                            var value = Convert.ToInt32(row.ItemArray[parentColumn]);
                            var menuDefinition = getMenuDefinition(value);
                            AppCode = row.ItemArray[appCodeColumn].ToString().Trim().ToUpper();
                            if (menuDefinition != null) menuDefinition.PopupItems.Add(popupItem);
                        }

                        if (ds.Tables.Count > 3)
                        {
                            idColumn = ds.Tables[3].Columns["ID"].Ordinal;
                            urlColumn = ds.Tables[3].Columns["URL"].Ordinal;
                            targetColumn = ds.Tables[3].Columns["Target"].Ordinal;
                            enabledColumn = ds.Tables[3].Columns["Enabled"].Ordinal;
                            parentColumn = ds.Tables[3].Columns["Parent"].Ordinal;
                            appCodeColumn = ds.Tables[3].Columns["AppCode"].Ordinal;
                            imageColumn = ds.Tables[3].Columns["Image"].Ordinal;
                            visibleColumn = ds.Tables[3].Columns["Visible"].Ordinal;
                            nameColumn = ds.Tables[3].Columns["Name"].Ordinal;
                            foreach (DataRow row in ds.Tables[3].Rows)
                            {
                                var subPopupItem = new PopupItem(Convert.ToInt32(row.ItemArray[idColumn]),
                                    Convert.ToString(row.ItemArray[appCodeColumn]), Convert.ToString(row.ItemArray[urlColumn]).Trim(),
                                    Convert.ToString(row.ItemArray[nameColumn]).Trim(),
                                    Convert.ToString(row.ItemArray[targetColumn]).Trim(),
                                    Convert.ToString(row.ItemArray[imageColumn]).Trim(), Convert.ToBoolean(row.ItemArray[enabledColumn]),
                                    Convert.ToBoolean(row.ItemArray[visibleColumn]));
                                var value = Convert.ToInt32(row.ItemArray[parentColumn]);
                                var popupItem = getPopupItem(value);
                                AppCode = row.ItemArray[appCodeColumn].ToString().Trim().ToUpper();
                                // Sub-popups reuse PopupItem, so each one gets its own empty
                                // SubPopupItems list that this loader never fills.
                                if (popupItem != null) popupItem.SubPopupItems.Add(subPopupItem);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LogHelper.Log.Warn(ex.Message, ex);
            LogHelper.Log.Error(ex.Message, ex);
            // The new exception replaces the original type and stack trace; only the message text
            // reaches callers.
            throw new Exception("FillSidebarMenu.  Error: " + ex.Message);
        }
    }

    /// <summary>
    /// Passes a null language through to the two-argument overload.
    /// </summary>
    public object GenerateResponse(DataSet ds)
    {
        return GenerateResponse(ds, null);
    }

    /// <summary>
    /// Export is not supported; each export overload logs a warning and then throws.
    /// </summary>
    public ExcelChunk GetExcelChunk(Stream document)
    {
        LogHelper.Log.Warn("GetExcelChunk() [NotImplementedException]");
        throw new NotImplementedException();
    }

    public object GetPDFChunk(Stream document)
    {
        LogHelper.Log.Warn("GetPDFChunk() [NotImplementedException]");
        throw new NotImplementedException();
    }

    /// <summary>
    /// Builds and returns a separate SidebarMenu from ds; the MenuItems of the instance this is
    /// called on are left untouched.
    /// </summary>
    public object GenerateResponse(DataSet ds, string language)
    {
        return new SidebarMenu(ds, language);
    }

    public ExcelChunk GetExcelChunk(Stream document, string language)
    {
        LogHelper.Log.Warn("GetExcelChunk() [NotImplementedException]");
        throw new NotImplementedException();
    }

    public object GetPDFChunk(Stream document, string language)
    {
        LogHelper.Log.Warn("GetPDFChunk() [NotImplementedException]");
        throw new NotImplementedException();
    }

    /// <summary>
    /// Top-level node. Both constructors create an empty MenuDefinitions list, so the loader can
    /// Add children without a null check.
    /// </summary>
    public class MenuItem
    {
        public MenuItem(int _id, string _AppCode, string _URL, string _Name, string _Target, string _Image, bool _enabled,
            bool _visible)
        {
            LogHelper.Log.Info("Initializing MenuItem");
            ID = _id;
            AppCode = _AppCode;
            URL = _URL;
            Target = _Target;
            Enabled = _enabled;
            Visible = _visible;
            Name = _Name;
            Image = _Image;
            MenuDefinitions = new List<MenuDefinition>();
        }

        /// <summary>
        /// Leaves ID at 0, the flags false and the strings null.
        /// </summary>
        public MenuItem()
        {
            LogHelper.Log.Info("Initializing MenuItem");
            MenuDefinitions = new List<MenuDefinition>();
        }

        public List<MenuDefinition> MenuDefinitions { get; set; }

        public int ID { get; set; }

        public string URL { get; set; }

        public string Image { get; set; }

        public string Target { get; set; }

        public string AppCode { get; set; }

        public bool Enabled { get; set; }

        public bool Visible { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// Second-level node whose PopupItems list is created by both constructors and filled from
    /// table 2.
    /// </summary>
    public class MenuDefinition
    {
        private string sReference = "";

        public MenuDefinition(int _id, string _AppCode, string _URL, string _Name, string _Target, string _Image,
            bool _enabled, bool _visible)
        {
            LogHelper.Log.Info("Initializing MenuDefinition");
            ID = _id;
            AppCode = _AppCode;
            URL = _URL;
            Name = _Name;
            Target = _Target;
            Image = _Image;
            Enabled = _enabled;
            Visible = _visible;
            PopupItems = new List<PopupItem>();
        }

        public MenuDefinition()
        {
            LogHelper.Log.Info("Initializing MenuDefinition");
            PopupItems = new List<PopupItem>();
        }

        public List<PopupItem> PopupItems { get; set; }

        public int ID { get; set; }

        public string AppCode { get; set; }

        public string URL { get; set; }

        public string Target { get; set; }

        public string Image { get; set; }

        public string Name { get; set; }

        public bool Enabled { get; set; }

        public bool Visible { get; set; }
    }

    /// <summary>
    /// Used for both the third and fourth levels; the loader fills SubPopupItems only on
    /// third-level nodes.
    /// </summary>
    public class PopupItem
    {
        public PopupItem(int _id, string _AppCode, string _URL, string _Name, string _Target, string _Image,
            bool _enabled, bool _visible)
        {
            LogHelper.Log.Info("Initializing PopupItem");
            ID = _id;
            AppCode = _AppCode;
            URL = _URL;
            Target = _Target;
            Name = _Name;
            Image = _Image;
            Enabled = _enabled;
            Visible = _visible;
            SubPopupItems = new List<PopupItem>();
        }

        public PopupItem()
        {
            LogHelper.Log.Info("Initializing PopupItem");
            SubPopupItems = new List<PopupItem>();
        }

        public List<PopupItem> SubPopupItems { get; set; }

        public int ID { get; set; }

        public string AppCode { get; set; }

        public string URL { get; set; }

        public string Target { get; set; }

        public string Image { get; set; }

        public string Name { get; set; }

        public bool Enabled { get; set; }

        public bool Visible { get; set; }
    }
}
