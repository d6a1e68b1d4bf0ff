using System;
using System.Collections.Generic;
using System.IO;
using CdfCollector;

namespace Rem.BusinessLogic
{
    /// <summary>
    /// Locates the CTL files of trace providers and reads them with the collector's parser.
    /// </summary>
    public static class LogCollectorUtils
    {
        /// <summary>
        /// Provider name to GUID; a missing file gives an empty map.
        /// </summary>
        public static Dictionary<string, Guid> ReadCtxCtlFile(string ctlFilePath)
        {
            return new CdfTracer(null, null, ctlFilePath).ReadCtxCtlFile();
        }

        /// <summary>
        /// CdfTraceProviders.ctl in the running program's folder.
        /// </summary>
        public static string GetTraceProvidersCtlFilePath()
        {
            return Path.Combine(RemUtility.GetEntryAssemblyLocation(), "CdfTraceProviders.ctl");
        }

        /// <summary>
        /// ReceiverTraceProviders.ctl in the client's install folder.
        /// </summary>
        public static string GetReceiverTraceProvidersCtlFilePath()
        {
            return Path.Combine(ReceiverInfo.GetInstallPath(), "ReceiverTraceProviders.ctl");
        }
    }
}
