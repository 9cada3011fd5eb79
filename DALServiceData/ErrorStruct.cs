/*
 * The error record that the widgets return instead of throwing: the exception's Source as
 * ErrorType and its Message.
 */
using System;

namespace DALServiceData
{
    [Serializable]
    public struct ErrorStruct
    {
        public string ErrorType { get; set; }
        public string Message { get; set; }
    }
}
