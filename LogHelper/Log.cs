/*
 * Writes log4net entries at Debug, Info, Warn, Error and Fatal level, each prefixed with the
 * client address from HostRequest, padded or cut to a fixed width. Every level method follows one
 * pattern. It fetches the logger named by LoggerName into the static iLog, builds the address
 * prefix, adds the calling method's name if asked to, and writes. If writing throws, the catch
 * records the failure and the original message as a Warn and an Error entry, with Fatal adding a
 * third, and nothing is rethrown. LoggerName, DisplayMethods and IPLength are static settings read
 * on every call, so changing them affects all later entries from every caller.
 */
using System;
using System.Diagnostics;


namespace LogHelper
{
    public static class Log
    {
        /// <summary>
        /// When true, every entry carries the caller's method name after a "#", found by walking
        /// one stack frame up, which costs a stack walk per entry.
        /// </summary>
        private static Boolean _DisplayMethods = false;

        /// <summary>
        /// Overwritten at the start of each level method from LoggerName, so a change to LoggerName
        /// takes effect on the next call.
        /// </summary>
        private static log4net.ILog iLog;
        /// <summary>
        /// Passed to log4net's GetLogger on every call; it chooses which configured logger, and so
        /// which appenders, receive the entries.
        /// </summary>
        public static string LoggerName { get { return _LoggerName; } set { _LoggerName = value; } }
        private static string _LoggerName = "";

        public static bool DisplayMethods { get { return _DisplayMethods; } set { _DisplayMethods = value; } }

        /// <summary>
        /// Width the method name is padded or cut to, which keeps message text in a fixed column. A
        /// name like "Save" becomes "Save" followed by 26 spaces, and a name longer than 30
        /// characters loses its tail.
        /// </summary>
        private static byte MethodLength = 30;

        public enum eIPLength
        {
            /// <summary>
            /// IPv4 Length - 15
            /// </summary>
            IPv4 = 15,
            /// <summary>
            /// IPv6 Length - 30
            /// </summary>
            IPv6 = 30,
            /// <summary>
            /// IPv4 and IPv6 Mixed Length - Variable
            /// </summary>
            Mixed = -1
        };

        /// <summary>
        /// Defaults to IPv4, so an IPv6 address is cut to 15 characters unless this setting is
        /// changed.
        /// </summary>
        private static Log.eIPLength _IPLength = Log.eIPLength.IPv4;
        public static Log.eIPLength IPLength { get { return _IPLength; } set { _IPLength = value; } }

        public static void Debug(string Message)
        {
            // Both this lookup and the prefix below sit outside the try, so an exception from
            // either reaches the caller instead of the catch.
            iLog = log4net.LogManager.GetLogger(LoggerName);
            string functionName = "";
            // Built once so that the catch can reuse the same prefix; GetClientIPAddress handles
            // its own exceptions and returns its error text instead.
            string strIP = StrFn.FillSliceStringWith(HostRequest.GetClientIPAddress(), (int)IPLength, StrFn.enumPad.right, " ");
            try
            {
                if (_DisplayMethods)
                {
                    // Frame 1 is whoever called Debug, not Debug itself; if calls go through
                    // another wrapper, the wrapper's name is shown instead.
                    functionName = new StackFrame(1).GetMethod().Name;
                    functionName = StrFn.FillSliceStringWith(functionName, MethodLength, StrFn.enumPad.right, " ");
                    // The padded name sits directly against the message with no separator, so for
                    // names shorter than 30 characters the trailing spaces form the gap.
                    iLog.Debug(strIP + " #" + functionName + Message);
                }
                else
                {
                    iLog.Debug(strIP + " " + Message);
                }
            }
            catch (Exception ex)
            {
                // Writes only when a logger was obtained. It logs a short Warn with the failure
                // text, then an Error carrying the original message and the failure's details, and
                // lets nothing escape to the caller.
                if (iLog != null)
                {
                    if (_DisplayMethods)
                    {
                        // functionName is either empty, if the failure came before it was set, or
                        // already 30 characters wide; padding it again yields 30 spaces or leaves
                        // it unchanged.
                        functionName = StrFn.FillSliceStringWith(functionName, MethodLength, StrFn.enumPad.right, " ");
                        iLog.Warn(strIP + " #" + functionName + ex.Message);
                        iLog.Error(strIP + " #" + functionName + "[Message: " + Message + "].\n\r"
                            + "Exception Message: " + ex.Message + "\n\r"
                            + "Source: " + ex.Source + "\n\r"
                            + "StackTrace: " + ex.StackTrace + "\n\r"
                            + "TargetSite: " + ex.TargetSite + "\n\r"
                            + "InnerException: " + ex.InnerException + "\n\r"
                            + "HelpLink: " + ex.HelpLink + "\n\r"
                            + "Data: " + ex.Data);
                    }
                    else
                    {
                        iLog.Warn(strIP + ex.Message);
                        iLog.Error(strIP + "[Message: " + Message + "].\n\r"
                            + "Exception Message: " + ex.Message + "\n\r"
                            + "Source: " + ex.Source + "\n\r"
                            + "StackTrace: " + ex.StackTrace + "\n\r"
                            + "TargetSite: " + ex.TargetSite + "\n\r"
                            + "InnerException: " + ex.InnerException + "\n\r"
                            + "HelpLink: " + ex.HelpLink + "\n\r"
                            + "Data: " + ex.Data);
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as Debug, but at Info level.
        /// </summary>
        public static void Info(string Message)
        {
            iLog = log4net.LogManager.GetLogger(LoggerName);
            string functionName = "";
            string strIP = StrFn.FillSliceStringWith(HostRequest.GetClientIPAddress(), (int)IPLength, StrFn.enumPad.right, " ");
            try
            {
                if (_DisplayMethods)
                {
                    functionName = new StackFrame(1).GetMethod().Name;
                    functionName = StrFn.FillSliceStringWith(functionName, MethodLength, StrFn.enumPad.right, " ");
                    iLog.Info(strIP + " #" + functionName + Message);
                }
                else
                {
                    iLog.Info(strIP + " " + Message);
                }
            }
            catch (Exception ex)
            {
                if (iLog != null)
                {
                    if (_DisplayMethods)
                    {
                        functionName = StrFn.FillSliceStringWith(functionName, MethodLength, StrFn.enumPad.right, " ");
                        iLog.Warn(strIP + " #" + functionName + ex.Message);
                        iLog.Error(strIP + " #" + functionName + "[Message: " + Message + "].\n\r"
                            + "Exception Message: " + ex.Message + "\n\r"
                            + "Source: " + ex.Source + "\n\r"
                            + "StackTrace: " + ex.StackTrace + "\n\r"
                            + "TargetSite: " + ex.TargetSite + "\n\r"
                            + "InnerException: " + ex.InnerException + "\n\r"
                            + "HelpLink: " + ex.HelpLink + "\n\r"
                            + "Data: " + ex.Data);
                    }
                    else
                    {
                        // The ", [" and "]." wrapping here differs from Debug's catch, which
                        // writes the failure text straight after the address.
                        iLog.Warn(strIP + ", [" + ex.Message + "].");
                        iLog.Error(strIP + ", [ Message: " + Message + "].\n\r"
                            + "Message: " + ex.Message + "\n\r"
                            + "Source: " + ex.Source + "\n\r"
                            + "StackTrace: " + ex.StackTrace + "\n\r"
                            + "TargetSite: " + ex.TargetSite + "\n\r"
                            + "InnerException: " + ex.InnerException + "\n\r"
                            + "HelpLink: " + ex.HelpLink + "\n\r"
                            + "Data: " + ex.Data);
                    }
                }
            }
        }

        /// <summary>
        /// Same flow at Warn level; a failure while writing produces a second Warn entry from the
        /// catch, followed by an Error entry.
        /// </summary>
        public static void Warn(string Message)
        {
            iLog = log4net.LogManager.GetLogger(LoggerName);
            string functionName = "";
            string strIP = StrFn.FillSliceStringWith(HostRequest.GetClientIPAddress(), (int)IPLength, StrFn.enumPad.right, " ");
            try
            {
                if (_DisplayMethods)
                {
                    functionName = new StackFrame(1).GetMethod().Name;
                    functionName = StrFn.FillSliceStringWith(functionName, MethodLength, StrFn.enumPad.right, " ");
                    iLog.Warn(strIP + " #" + functionName + Message);
                }
                else
                {
                    iLog.Warn(strIP + " " + Message);
                }
            }
            catch (Exception ex)
            {
                if (iLog != null)
                {
                    if (_DisplayMethods)
                    {
                        functionName = StrFn.FillSliceStringWith(functionName, MethodLength, StrFn.enumPad.right, " ");
                        iLog.Warn(strIP + " #" + functionName + ex.Message);
                        iLog.Error(strIP + " #" + functionName + "[Message: " + Message + "].\n\r"
                            + "Exception Message: " + ex.Message + "\n\r"
                            + "Source: " + ex.Source + "\n\r"
                            + "StackTrace: " + ex.StackTrace + "\n\r"
                            + "TargetSite: " + ex.TargetSite + "\n\r"
                            + "InnerException: " + ex.InnerException + "\n\r"
                            + "HelpLink: " + ex.HelpLink + "\n\r"
                            + "Data: " + ex.Data);
                    }
                    else
                    {
                        iLog.Warn(strIP + ", [" + ex.Message + "].");
                        iLog.Error(strIP + ", [ Message: " + Message + "].\n\r"
                            + "Message: " + ex.Message + "\n\r"
                            + "Source: " + ex.Source + "\n\r"
                            + "StackTrace: " + ex.StackTrace + "\n\r"
                            + "TargetSite: " + ex.TargetSite + "\n\r"
                            + "InnerException: " + ex.InnerException + "\n\r"
                            + "HelpLink: " + ex.HelpLink + "\n\r"
                            + "Data: " + ex.Data);
                    }
                }
            }
        }

        /// <summary>
        /// Warn variant that takes an exception. Both branches add exception.Message to the entry.
        /// </summary>
        public static void Warn(string Message, Exception exception)
        {
            iLog = log4net.LogManager.GetLogger(LoggerName);
            string functionName = "";
            string strIP = StrFn.FillSliceStringWith(HostRequest.GetClientIPAddress(), (int)IPLength, StrFn.enumPad.right, " ");
            try
            {
                if (_DisplayMethods)
                {
                    functionName = new StackFrame(1).GetMethod().Name;
                    functionName = StrFn.FillSliceStringWith(functionName, MethodLength, StrFn.enumPad.right, " ");
                    // A null exception throws here and in the branch below. The catch then
                    // records the NullReferenceException instead of the intended entry.
                    iLog.Warn(strIP + " #" + functionName + Message + " Exception Message: " + exception.Message);
                }
                else
                {
                    // Only the exception's Message is appended, on the same line; its stack trace
                    // and other details are not written, unlike in Error and Fatal.
                    iLog.Warn(strIP + " " + Message + " Exception Message: " + exception.Message);
                }
            }
            catch (Exception ex)
            {
                if (iLog != null)
                {
                    if (_DisplayMethods)
                    {
                        functionName = StrFn.FillSliceStringWith(functionName, MethodLength, StrFn.enumPad.right, " ");
                        iLog.Warn(strIP + " #" + functionName + ex.Message);
                        iLog.Error(strIP + " #" + functionName + "[Message: " + Message + "].\n\r"
                            + "Exception Message: " + ex.Message + "\n\r"
                            + "Source: " + ex.Source + "\n\r"
                            + "StackTrace: " + ex.StackTrace + "\n\r"
                            + "TargetSite: " + ex.TargetSite + "\n\r"
                            + "InnerException: " + ex.InnerException + "\n\r"
                            + "HelpLink: " + ex.HelpLink + "\n\r"
                            + "Data: " + ex.Data);
                    }
                    else
                    {
                        iLog.Warn(strIP + ", [" + ex.Message + "].");
                        iLog.Error(strIP + ", [ Message: " + Message + "].\n\r"
                            + "Message: " + ex.Message + "\n\r"
                            + "Source: " + ex.Source + "\n\r"
                            + "StackTrace: " + ex.StackTrace + "\n\r"
                            + "TargetSite: " + ex.TargetSite + "\n\r"
                            + "InnerException: " + ex.InnerException + "\n\r"
                            + "HelpLink: " + ex.HelpLink + "\n\r"
                            + "Data: " + ex.Data);
                    }
                }
            }
        }

        /// <summary>
        /// Writes Message and the exception at Error level, one detail per line: Message, Source,
        /// StackTrace, TargetSite, InnerException, HelpLink and Data, separated by "\n\r".
        /// </summary>
        public static void Error(string Message, Exception exception)
        {
            iLog = log4net.LogManager.GetLogger(LoggerName);
            string functionName = "";
            string strIP = StrFn.FillSliceStringWith(HostRequest.GetClientIPAddress(), (int)IPLength, StrFn.enumPad.right, " ");
            try
            {
                if (_DisplayMethods)
                {
                    functionName = new StackFrame(1).GetMethod().Name;
                    functionName = StrFn.FillSliceStringWith(functionName, MethodLength, StrFn.enumPad.right, " ");
                    // InnerException is concatenated through its ToString, which includes its
                    // type, message and stack trace. Data is concatenated the same way, so it
                    // shows the dictionary's type name rather than its entries.
                    iLog.Error(strIP + " #" + functionName + Message + " \n\r"
                        + "Exception Message: " + exception.Message + "\n\r"
                        + "Source: " + exception.Source + "\n\r"
                        + "StackTrace: " + exception.StackTrace + "\n\r"
                        + "TargetSite: " + exception.TargetSite + "\n\r"
                        + "InnerException: " + exception.InnerException + "\n\r"
                        + "HelpLink: " + exception.HelpLink + "\n\r"
                        + "Data: " + exception.Data);
                }
                else
                {
                    // Without method names, the first detail line is labelled "Message:" rather
                    // than "Exception Message:", so anything that parses these entries has to
                    // accept both labels.
                    iLog.Error(strIP + " " + Message + "\n\r"
                        + "Message: " + exception.Message + "\n\r"
                        + "Source: " + exception.Source + "\n\r"
                        + "StackTrace: " + exception.StackTrace + "\n\r"
                        + "TargetSite: " + exception.TargetSite + "\n\r"
                        + "InnerException: " + exception.InnerException + "\n\r"
                        + "HelpLink: " + exception.HelpLink + "\n\r"
                        + "Data: " + exception.Data);
                }
            }
            catch (Exception ex)
            {
                if (iLog != null)
                {
                    if (_DisplayMethods)
                    {
                        functionName = StrFn.FillSliceStringWith(functionName, MethodLength, StrFn.enumPad.right, " ");
                        iLog.Warn(strIP + " #" + functionName + ex.Message);
                        iLog.Error(strIP + " #" + functionName + "[Message: " + Message + "].\n\r"
                            + "Exception Message: " + ex.Message + "\n\r"
                            + "Source: " + ex.Source + "\n\r"
                            + "StackTrace: " + ex.StackTrace + "\n\r"
                            + "TargetSite: " + ex.TargetSite + "\n\r"
                            + "InnerException: " + ex.InnerException + "\n\r"
                            + "HelpLink: " + ex.HelpLink + "\n\r"
                            + "Data: " + ex.Data);
                    }
                    else
                    {
                        iLog.Warn(strIP + ", [" + ex.Message + "].");
                        iLog.Error(strIP + ", [ Message: " + Message + "].\n\r"
                            + "Message: " + ex.Message + "\n\r"
                            + "Source: " + ex.Source + "\n\r"
                            + "StackTrace: " + ex.StackTrace + "\n\r"
                            + "TargetSite: " + ex.TargetSite + "\n\r"
                            + "InnerException: " + ex.InnerException + "\n\r"
                            + "HelpLink: " + ex.HelpLink + "\n\r"
                            + "Data: " + ex.Data);
                    }
                }
            }
        }

        /// <summary>
        /// Writes Message and the exception at Fatal level with the same detail lines as Error; in
        /// the branch without method names, a period follows Message.
        /// </summary>
        public static void Fatal(string Message, Exception exception)
        {
            iLog = log4net.LogManager.GetLogger(LoggerName);
            string functionName = "";
            string strIP = StrFn.FillSliceStringWith(HostRequest.GetClientIPAddress(), (int)IPLength, StrFn.enumPad.right, " ");
            try
            {
                if (_DisplayMethods)
                {
                    functionName = new StackFrame(1).GetMethod().Name;
                    functionName = StrFn.FillSliceStringWith(functionName, MethodLength, StrFn.enumPad.right, " ");
                    iLog.Fatal(strIP + " #" + functionName + Message + " \n\r"
                        + "Exception Message: " + exception.Message + "\n\r"
                        + "Source: " + exception.Source + "\n\r"
                        + "StackTrace: " + exception.StackTrace + "\n\r"
                        + "TargetSite: " + exception.TargetSite + "\n\r"
                        + "InnerException: " + exception.InnerException + "\n\r"
                        + "HelpLink: " + exception.HelpLink + "\n\r"
                        + "Data: " + exception.Data);
                }
                else
                    iLog.Fatal(strIP + " " + Message + ".\n\r"
                    + "Message: " + exception.Message + "\n\r"
                    + "Source: " + exception.Source + "\n\r"
                    + "StackTrace: " + exception.StackTrace + "\n\r"
                    + "TargetSite: " + exception.TargetSite + "\n\r"
                    + "InnerException: " + exception.InnerException + "\n\r"
                    + "HelpLink: " + exception.HelpLink + "\n\r"
                    + "Data: " + exception.Data);
            }
            catch (Exception ex)
            {
                // A failure while writing a Fatal entry is recorded three times, as Warn, Error
                // and Fatal. All three carry the write failure and the original message, not the
                // exception that was passed in.
                if (iLog != null)
                {
                    if (_DisplayMethods)
                    {
                        functionName = StrFn.FillSliceStringWith(functionName, MethodLength, StrFn.enumPad.right, " ");
                        iLog.Warn(strIP + " #" + functionName + ex.Message);
                        iLog.Error(strIP + " #" + functionName + "[Message: " + Message + "].\n\r"
                            + "Exception Message: " + ex.Message + "\n\r"
                            + "Source: " + ex.Source + "\n\r"
                            + "StackTrace: " + ex.StackTrace + "\n\r"
                            + "TargetSite: " + ex.TargetSite + "\n\r"
                            + "InnerException: " + ex.InnerException + "\n\r"
                            + "HelpLink: " + ex.HelpLink + "\n\r"
                            + "Data: " + ex.Data);
                        // Repeats the Error entry at Fatal level, so an appender filtered to Fatal
                        // alone still shows that the fatal entry could not be written.
                        iLog.Fatal(strIP + " #" + functionName + "[Message: " + Message + "].\n\r"
                            + "Exception Message: " + ex.Message + "\n\r"
                            + "Source: " + ex.Source + "\n\r"
                            + "StackTrace: " + ex.StackTrace + "\n\r"
                            + "TargetSite: " + ex.TargetSite + "\n\r"
                            + "InnerException: " + ex.InnerException + "\n\r"
                            + "HelpLink: " + ex.HelpLink + "\n\r"
                            + "Data: " + ex.Data);
                    }
                    else
                    {
                        iLog.Warn(strIP + ", [" + ex.Message + "].");
                        iLog.Error(strIP + ", [ Message: " + Message + "].\n\r"
                            + "Message: " + ex.Message + "\n\r"
                            + "Source: " + ex.Source + "\n\r"
                            + "StackTrace: " + ex.StackTrace + "\n\r"
                            + "TargetSite: " + ex.TargetSite + "\n\r"
                            + "InnerException: " + ex.InnerException + "\n\r"
                            + "HelpLink: " + ex.HelpLink + "\n\r"
                            + "Data: " + ex.Data);
                        // Same Fatal repeat for the branch without method names, using the ", ["
                        // wrapping of its Warn and Error entries.
                        iLog.Fatal(strIP + ", [ Message: " + Message + "].\n\r"
                            + "Message: " + ex.Message + "\n\r"
                            + "Source: " + ex.Source + "\n\r"
                            + "StackTrace: " + ex.StackTrace + "\n\r"
                            + "TargetSite: " + ex.TargetSite + "\n\r"
                            + "InnerException: " + ex.InnerException + "\n\r"
                            + "HelpLink: " + ex.HelpLink + "\n\r"
                            + "Data: " + ex.Data);
                    }
                }
            }
        }
    }
}
