/*
 * Holds a numeric code, message and optional payload for a dashboard reply, set directly or copied
 * from the first table of a DataSet. Fill walks every row of that table, so later rows overwrite
 * earlier ones, and DBNull cells keep the current values. Any failure while filling, including a
 * null DataSet or a missing column, surfaces as UserException. GenerateResponse builds a fresh
 * instance from the DataSet. The export methods log a warning and throw.
 */
#region using

using System;
using System.Data;
using System.IO;
using WidgetInterface;
using IndustrialDashboard.AuxClasses;

#endregion using

namespace IndustrialDashboard
{
	/// <summary>
	/// Simple form of a response. Displays errors.
	/// </summary>
	public class ResponseSimple : IWidget
	{
		#region const

		private const String CN_RESPONSE_ID = "ResponseID";
		private const String CN_MESSAGE = "Message";
		private const String CN_DATA = "Data";		

		#endregion const

		#region fields

		/// <summary>
		/// These defaults remain when no row supplies a value, for example when the first table has
		/// zero rows.
		/// </summary>
		public Int32 ResponseID = -1;
		public String Message = "Internal server error.";
		public object Data = null;

		#endregion fields

		#region constructors

		public ResponseSimple() { }

		public ResponseSimple(Int32 code, String message)
		{
			ResponseID = code;
			Message = message;
		}

		public ResponseSimple(Int32 code, String message, object data)
							  : this(code, message)
		{
			Data = data;
		}

		public ResponseSimple(DataSet ds)
		{
			this.Fill(ds, null);
		}

		public ResponseSimple(DataSet ds, String language)
		{
			this.Fill(ds, language);
		}

		#endregion constructors

		#region private methods

		private void Fill(DataSet ds, String language)
		{
			try
			{
				if (ds.Tables.Count == 0) throw new UserException("The dbo's data has no data tables.");
				// Rows are applied in order, so if row one has ResponseID 5 and row two has 7, the
				// result is 7.
				foreach (DataRow row in ds.Tables[0].Rows)
				{
					// The unboxing cast needs a stored Int32, so a 64-bit column value throws and
					// is wrapped as UserException by the general catch.
					if (row[CN_RESPONSE_ID] != DBNull.Value) this.ResponseID = (Int32)row[CN_RESPONSE_ID];
					if (row[CN_MESSAGE] != DBNull.Value) this.Message = row[CN_MESSAGE].ToString();
					if (row[CN_DATA] != DBNull.Value) this.Data = row[CN_DATA];
				}
			}
			catch (FormatException exception) { throw new UserException("Problems formating the dbo's data.", exception); }
			catch (Exception exception) { throw new UserException("Problems filling the object.", exception); }
		}

		#endregion private methods

		#region IWidget implementation

		/// <summary>
		/// Passes a null language through to the two-argument overload.
		/// </summary>
		public object GenerateResponse(DataSet ds) { return GenerateResponse(ds, null); }

		public ExcelChunk GetExcelChunk(System.IO.Stream document)
		{
			LogHelper.Log.Warn("ExcelChunk() [NotImplementedException]");
			throw new NotImplementedException();
		}

		public object GetPDFChunk(System.IO.Stream document)
		{
			LogHelper.Log.Warn("GetPDFChunk() [NotImplementedException]");
			throw new NotImplementedException();
		}

		#endregion IWidget implementation

		#region ICommon implementation

		public object GenerateResponse(DataSet ds, String language) { return new ResponseSimple(ds); }

		public ExcelChunk GetExcelChunk(System.IO.Stream document, String language)
		{
			LogHelper.Log.Warn("ExcelChunk() [NotImplementedException]");
			throw new NotImplementedException();
		}

		public object GetPDFChunk(System.IO.Stream document, String language)
		{
			LogHelper.Log.Warn("GetPDFChunk() [NotImplementedException]");
			throw new NotImplementedException();
		}

		#endregion ICommon implementation
	} // class ResponseSimple
} // namespace IndustrialDashboard
