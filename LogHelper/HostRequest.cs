/*
 * Finds the address and host name of the client behind the current request so that log entries can
 * carry them. GetClientIPAddress reads the ASP.NET request first and prefers the forwarded-for
 * header over the socket address. When there is no ASP.NET request, it falls back to GetIPAddress,
 * which reads the WCF remote endpoint. GetHostName runs a DNS lookup on whatever
 * GetClientIPAddress returns. Each method fetches a log4net logger into the shared static field
 * and reports its own exceptions there instead of throwing.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Web;
using System.Net;
namespace LogHelper
{
    /// <summary>
    /// Class of functions to get Host information for Log information
    /// </summary>
    public class HostRequest
    {
        /// <summary>
        /// Reassigned at the start of each method and used by the catch blocks to record failures.
        /// </summary>
        private static log4net.ILog Log;
        public static string GetIPAddress()
        {
            String functionName = "";
            try
            {
                // Frame 1 is the method that called GetIPAddress, so the name logged is the
                // caller's, such as GetClientIPAddress when it is reached through its fallback.
                functionName = new StackFrame(1).GetMethod().Name;
                Log = log4net.LogManager.GetLogger("");
                System.ServiceModel.OperationContext context = OperationContext.Current;
                if (context != null)
                {
                    System.ServiceModel.Channels.MessageProperties properties = context.IncomingMessageProperties;
                    System.ServiceModel.Channels.RemoteEndpointMessageProperty endpoint = null;
                    if (properties != null)
                    {
                        // The as cast yields null when the message has no remote endpoint
                        // property; reading Address then throws, and the catch returns the error
                        // text.
                        endpoint = properties[System.ServiceModel.Channels.RemoteEndpointMessageProperty.Name] as System.ServiceModel.Channels.RemoteEndpointMessageProperty;
                        return endpoint.Address;
                    }
                }
                return "";
            }
            catch (Exception ex)
            {
                Log.Warn(functionName + "[" + ex.Message + "].");
                Log.Error(functionName + ".\n\r"
                    + "Message: " + ex.Message + "\n\r"
                    + "Source: " + ex.Source + "\n\r"
                    + "StackTrace: " + ex.StackTrace + "\n\r"
                    + "TargetSite: " + ex.TargetSite + "\n\r"
                    + "InnerException: " + ex.InnerException + "\n\r"
                    + "HelpLink: " + ex.HelpLink + "\n\r"
                    + "Data: " + ex.Data);
                // Callers receive this literal rather than an exception, and GetClientIPAddress
                // passes it on unchanged.
                return "Error on IP Address";
            }
        }
        public static string GetClientIPAddress()
        {
            // Starts as the error text, so any exception caught below leaves that text as the
            // return value.
            string ipAddress = "Error on IP Address";
            String functionName = "";
            try
            {
                Log = log4net.LogManager.GetLogger("");
                functionName = new StackFrame(1).GetMethod().Name;
                HttpContext context = HttpContext.Current;
                if (context != null)
                {
                    string userIPAddress = context.Request.ServerVariables["HTTP_X_FORWARDED_FOR"];
                    if (userIPAddress == null || userIPAddress == "")
                        ipAddress = context.Request.ServerVariables["REMOTE_ADDR"];
                    else
                    {
                        char[] Character = new char[] { ',' };
                        String[] temp = userIPAddress.Split(Character);
                        if (temp.Length > 0)
                            ipAddress = temp[0];
                    }
                }
                else
                {
                    // Without an HttpContext, the WCF endpoint is tried instead, and that returns
                    // an empty string when no operation is running.
                    ipAddress = GetIPAddress();
                }
            }
            catch (Exception ex)
            {
                Log.Warn(functionName + "[" + ex.Message + "].");
                Log.Error(functionName + ".\n\r"
                    + "Message: " + ex.Message + "\n\r"
                    + "Source: " + ex.Source + "\n\r"
                    + "StackTrace: " + ex.StackTrace + "\n\r"
                    + "TargetSite: " + ex.TargetSite + "\n\r"
                    + "InnerException: " + ex.InnerException + "\n\r"
                    + "HelpLink: " + ex.HelpLink + "\n\r"
                    + "Data: " + ex.Data);
            }
            return ipAddress;
        }

        public static string GetHostName()
        {
            String functionName = "";
            try
            {
                Log = log4net.LogManager.GetLogger("");
                functionName = new StackFrame(1).GetMethod().Name;
                // The address may be the error text from GetClientIPAddress; any lookup failure
                // then lands in the catch, which returns an empty string.
                String ipAddress = GetClientIPAddress();
                if (ipAddress != "")
                {
                    // A blocking DNS call is made on every use; HostName is the name the lookup
                    // resolves.
                    IPHostEntry entry = System.Net.Dns.GetHostEntry(ipAddress);
                    return entry.HostName;
                }
                else
                    return "";
            }
            catch (Exception ex)
            {
                Log.Warn(functionName + "[" + ex.Message + "].");
                Log.Error(functionName + ".\n\r"
                    + "Message: " + ex.Message + "\n\r"
                    + "Source: " + ex.Source + "\n\r"
                    + "StackTrace: " + ex.StackTrace + "\n\r"
                    + "TargetSite: " + ex.TargetSite + "\n\r"
                    + "InnerException: " + ex.InnerException + "\n\r"
                    + "HelpLink: " + ex.HelpLink + "\n\r"
                    + "Data: " + ex.Data);
                return "";
            }
        }
    }
}
