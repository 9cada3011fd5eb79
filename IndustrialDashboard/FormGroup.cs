/*
 * Turns a DataSet into named form widget entries. The first table maps NAME to TABLEINDEX so that
 * Fill can find the WIDGETS and MODE tables through GetTablesCollection. Each column of the
 * WIDGETS table's first row then becomes a FormWidget, keyed by its trimmed, upper-cased column
 * name, with ModeAuto set by IsModeAuto. Entries accumulate in WidgetsColletion, so a second Fill
 * on the same instance hits duplicate keys. GenerateResponse builds a fresh instance instead of
 * filling the current one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using IndustrialDashboard.AuxClasses;
using WidgetInterface;
namespace IndustrialDashboard
{
  [Serializable]
  public class FormGroup : IWidget {
    /// <summary>
    /// These names must match the metadata NAME values exactly, since the dictionary lookup is
    /// case-sensitive.
    /// </summary>
    private const string TN_WIDGETS = "WIDGETS";
    private const string TN_MODE = "MODE";
    private const string CN_METADATA_NAME = "NAME";
    private const string CN_METADATA_TABLE_INDEX = "TABLEINDEX";
    private const string CN_MODE_NAME = "NAME";
    private const string CN_MODE_TABLE_INDEX = "TABLEINDEX";

    // Holds the information send back to the client
    public Dictionary<string, FormWidget> WidgetsColletion = new Dictionary<string, FormWidget>();

    #region Constructors
    public FormGroup()
    {
    }

    public FormGroup(DataSet ds)
    {
      Fill(ds, null);
    }

    public FormGroup(DataSet ds, string language)
    {
      Fill(ds, language);
    }
    #endregion

    #region Fill
    public void Fill(DataSet ds, string language)
    {
      try
      {
        // If the metadata lacks a WIDGETS or MODE entry, the lookup throws KeyNotFoundException,
        // which the outer catch wraps.
        Dictionary<string, DataTable> tablesCollection = GetTablesCollection(ds);

        // The table with the values
        if (tablesCollection[TN_WIDGETS].Rows.Count == 0)
        {
          throw new UserException("The \"WIDGETS\" table is empty");
        }

        DataTable tableWidgets = tablesCollection[TN_WIDGETS];
        DataTable tableMode = tablesCollection[TN_MODE];

        // Each column of the first row becomes one widget
        for (int col = 0; col < tableWidgets.Rows[0].ItemArray.Length; col++)
        {
          try
          {
            FormWidget fw = new FormWidget();

            fw.Name = tableWidgets.Columns[col].ColumnName.Trim().ToUpper();
            // The MODE table is compared using the same trim and upper-case normalization as the
            // name.
            fw.ModeAuto = IsModeAuto(fw.Name, tableMode);
            fw.Value = tableWidgets.Rows[0].ItemArray[col];

            // Columns " temp" and "TEMP" both normalize to "TEMP", so Add throws ArgumentException
            // and the error is reported as a format mismatch.
            WidgetsColletion.Add(fw.Name, fw);
          }
          catch (FormatException fex)
          {
            throw new UserException("The \"WIDGETS\" table data is not formatted well.\r\n  Error: " + fex.Message);
          }
          catch (ArgumentException aex)
          {
            throw new UserException("The \"WIDGETS\" table data's format or the source table's format doesn't match " +
              "with correct format of a FormGroup's \"WIDGETS\" table.\r\n  Error: " + aex.Message);
          }
        }
      }
      catch (Exception ex)
      {
        // Every failure is wrapped here, including the UserExceptions thrown above, so the
        // specific message ends up in InnerException.
        throw new UserException("Problems filling the object.", ex);
      }
    }

    private Dictionary<string, DataTable> GetTablesCollection(DataSet ds)
    {
      Dictionary<string, DataTable> tablesCollection = new Dictionary<string, DataTable>();

      try
      {
        // Validations
        if (ds == null) throw new UserException("The data set is null");
        if (ds.Tables.Count == 0) throw new UserException("The DataSet has no tables");
        if (ds.Tables[0].Rows.Count == 0) throw new UserException("The Metadata table has no data");

        // The Metadata table stores the tables
        // NAME => TABLEINDEX
        for (int row = 0; row < ds.Tables[0].Rows.Count; row++)
        {
          // TABLEINDEX must hold a boxed Int32: a long or string value fails the cast, and an
          // index past the table count throws. A repeated NAME makes Add throw, and all of these
          // are wrapped below.
          tablesCollection.Add(ds.Tables[0].Rows[row][CN_METADATA_NAME].ToString(), ds.Tables[(Int32)ds.Tables[0].Rows[row][CN_METADATA_TABLE_INDEX]]);
        }
      }
      catch (Exception ex)
      {
        throw new UserException("Problems getting tables collection.", ex);
      }

      return tablesCollection;
    }

    /// <summary>
    /// Returns false when the first column of any MODE row, once trimmed and upper-cased, equals
    /// the name; for example " pressure " matches PRESSURE. Returns true when no row matches, and
    /// null after logging if reading the table throws, for example when tableMode is null.
    /// </summary>
    private bool? IsModeAuto(string fwName, DataTable tableMode)
    {
      try
      {
        // Only for the rows in the "MODE" table exists the widget must return FALSE,
        // if no rows are returned return TRUE
        foreach (DataRow r in tableMode.Rows)
        {
          if (fwName == r.ItemArray[0].ToString().Trim().ToUpper())
          {
            return false;
          }
        }

        return true;
      }
      catch (Exception ex)
      {
        LogHelper.Log.Warn(ex.Message, ex);
        LogHelper.Log.Error(ex.Message, ex);
      }

      return null;
    }
    #endregion

    #region Public methods
    public object GenerateResponse(DataSet ds)
    {
      return GenerateResponse(ds, null);
    }

    public object GenerateResponse(DataSet ds, string language)
    {
      // Builds a new instance, so this object's own WidgetsColletion is left unchanged.
      return new FormGroup(ds, language);
    }

    public ExcelChunk GetExcelChunk(Stream document)
    {
      LogHelper.Log.Warn("GetExcelChunk() [NotImplementedException]");
      throw new NotImplementedException();
    }

    public ExcelChunk GetExcelChunk(Stream document, string language)
    {
      LogHelper.Log.Warn("GetExcelChunk() [NotImplementedException]");
      throw new NotImplementedException();
    }

    public object GetPDFChunk(Stream document)
    {
      LogHelper.Log.Warn("GetPDFChunk() [NotImplementedException]");
      throw new NotImplementedException();
    }

    public object GetPDFChunk(Stream document, string language)
    {
      LogHelper.Log.Warn("GetPDFChunk() [NotImplementedException]");
      throw new NotImplementedException();
    }
    #endregion

    #region Structs
    public struct FormWidget
    {
      /// <summary>
      /// Nullable so that a failed mode lookup is recorded as null without stopping the entry from
      /// being added.
      /// </summary>
      public bool? ModeAuto;
      public string Name;
      public object Value;
    }
    #endregion
  }
}
