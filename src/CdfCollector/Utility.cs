/*
 * Helpers shared by the collector: the logman.exe path under %SYSTEMROOT%\system32, GUID parsing
 * that accepts commas, and console logging. Normal lines go to standard output and errors to
 * standard error.
 */
using System;
using System.IO;

namespace CdfCollector
{
    public class Utility
    {
        /// <summary>
        /// A SYSTEMROOT of C:\Windows gives C:\Windows\system32\logman.exe. An empty expansion is
        /// logged and returns an empty string, which callers treat as failure.
        /// </summary>
        public static string GetLogmanAppPath()
        {
            string sysRoot = Environment.ExpandEnvironmentVariables("%SYSTEMROOT%");

            if (String.IsNullOrEmpty(sysRoot))
            {
                TraceError(System.Reflection.MethodBase.GetCurrentMethod().Name, "Error: Expanding environment variable SYSTEMROOT");
                return string.Empty;
            }

            return Path.Combine(sysRoot, @"system32\logman.exe");
        }

        public static Guid ParseGuid(string guidStr)
        {
            // commas are replaced by dashes, then the string is parsed as a GUID.
            // if the string can not be parsed, Guid.Empty is returned.

            if (string.IsNullOrEmpty(guidStr))
                return Guid.Empty;

            guidStr = guidStr.Replace(',', '-');

            try
            {
                return new Guid(guidStr);
            }
            catch (FormatException ex)
            {
                // The failed parse is logged here, and the Guid.Empty result makes ReadCtxCtlFile
                // drop that line.
                Utility.TraceError(System.Reflection.MethodBase.GetCurrentMethod().Name, "{0} can not be converted to a guid object. Error: {1}",
                    guidStr,
                    ex.Message);
                
                return Guid.Empty;
            }
        }

        /// <summary>
        /// formatDescription is a composite format string filled from parameters, so any literal
        /// braces in text passed in must be doubled.
        /// </summary>
        public static void TraceLine(string functionName, string formatDescription, params object[] parameters)
        {
            Console.WriteLine(functionName + ": " + formatDescription, parameters);
        }

        /// <summary>
        /// Uses the same format rules as TraceLine, but writes to Console.Error.
        /// </summary>
        public static void TraceError(string functionName, string formatDescription, params object[] parameters)
        {
            TextWriter writer = Console.Error;
            writer.WriteLine(functionName + ": " + formatDescription, parameters);
        }
    }
}
