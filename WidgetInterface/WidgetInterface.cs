/*
 * Declares a widget contract with three operations, each overloaded with and without a language,
 * plus the value type the Excel operations return.
 */
using System.Data;
using System.IO;

namespace WidgetInterface
{
    public interface IWidget
    {
        object GenerateResponse(DataSet ds);

        ExcelChunk GetExcelChunk(Stream document);

        object GetPDFChunk(Stream document);

        object GenerateResponse(DataSet ds,string language);

        ExcelChunk GetExcelChunk(Stream document,string language);

        object GetPDFChunk(Stream document, string language);
    }
    /// <summary>
    /// As a struct, a default instance holds null strings, and setting a property on a copy leaves
    /// the original unchanged.
    /// </summary>
    public struct ExcelChunk
    {
        private string _style, _workbook, _title;
        public string Style
        { get { return this._style; } set { this._style = value; } }
        public string Workbook
        { get { return this._workbook; } set { this._workbook = value; } }
        public string Title
        { get { return this._title; } set { this._title = value; } }
    }    

}
