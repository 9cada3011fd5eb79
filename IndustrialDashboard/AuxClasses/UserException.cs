/*
 * The exception the widgets throw for data that does not fit their expected layout.
 */
using System;

namespace IndustrialDashboard.AuxClasses
{
    [Serializable]
    public class UserException : Exception
    {
        public UserException(string message) : base(message) { }

        public UserException(string message, Exception innerException) : base(message, innerException) { }
    }
}
