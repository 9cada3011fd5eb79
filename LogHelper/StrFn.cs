using System;

namespace LogHelper
{
    /// <summary>
    /// String Functions
    /// </summary>
    public static class StrFn
    {
        internal enum enumPad { left = 0, right = 1 }
        /// <summary>
        /// Completa la cadena a la izquierda o derecha con el relleno pasado
        /// </summary>
        /// <param name="str">Cadena a ser tratada</param>
        /// <param name="length">Longitud final de la cadena</param>
        /// <param name="Pad">Tipo de Relleno</param>
        /// <param name="fill">Relleno</param>
        internal static string FillSliceStringWith(string str, int length, enumPad Pad, string fill)
        {
            try
            {
                // A negative length, such as eIPLength.Mixed, leaves the string unchanged, so the
                // width becomes variable.
                if (length < 0)
                    return str;
                // A longer string is cut to exactly length characters, for example
                // "2001:db8::1234:5678" at width 15 becomes "2001:db8::1234:".
                if (str.Length > length)
                    str = str.Substring(0, length);
                else
                {
                    int charToAdd = length - str.Length;
                    string Spaces = "";
                    // fill is appended once per missing character. A fill longer than one
                    // character therefore overshoots the target length.
                    for (int j = 0; j < charToAdd; j++)
                        Spaces += fill;

                    switch (Pad)
                    {
                        case enumPad.right:
                            str += Spaces;
                            break;
                        case enumPad.left:
                            str = Spaces + str;
                            break;
                    }
                }
                return str;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                return "";
            }
        }
    }
}
