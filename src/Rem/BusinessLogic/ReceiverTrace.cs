using System;
using System.ComponentModel.Design.Serialization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;
using Logging;
using Microsoft.Win32;
using CtxUtility;

namespace Rem.BusinessLogic
{
    /// <summary>
    /// Tracing settings for authentication manager.
    /// </summary>
    public struct AuthManagerTraceSettings
    {
        /// <summary>
        /// True, if tracing is enabled false otherwise.
        /// </summary>
        public bool Tracing { get; set; }

        /// <summary>
        /// True, if sdk tracing is enabled...
        /// </summary>
        public bool SdkTracing { get; set; }

        /// <summary>
        /// Logging mode represents either secure or normal mode.
        /// </summary>
        public string LoggingMode { get; set; }

        /// <summary>
        /// Trace directory path.
        /// </summary>
        public string TraceDir { get; set; }
    }

    /// <summary>
    /// Tracing settings for self service plugin.
    /// </summary>
    public struct SSPTraceSettings
    {
        /// <summary>
        /// True, if general tracing is enabled false otherwise.
        /// </summary>
        public bool Tracing { get; set; }

        /// <summary>
        /// True, if auxiliary tracing is enabled false otherwise.
        /// </summary>
        public bool AuxTracing { get; set; }

        /// <summary>
        /// default trace configuration.
        /// </summary>
        public string TraceConfiguration { get; set; }

        /// <summary>
        /// Trace directory path.
        /// </summary>
        public string TraceDir { get; set; }
    }

    /// <summary>
    /// Manages Receiver tracing settings
    /// </summary>
    public class ReceiverTrace
    {
        /// <summary>
        /// Vendor root key name.
        /// </summary>
        public const string CITRIXKEYNAME = "Software\\Obrotro";

        /// <summary>
        /// AuthManager Key name.
        /// </summary>
        public const string AUTHMGRKEYNAME = "Software\\Obrotro\\AuthManager";
        
        /// <summary>
        /// SSP Key name.
        /// </summary>
        public const string SSPKEYNAME = "Software\\Obrotro\\Dazzle";
        
        /// <summary>
        /// ReceiverTracingEnabled value name.
        /// </summary>
        public const string APPRCVRTRACEVALUENAME = "ReceiverVerboseTracingEnabled";
        
        /// <summary>
        /// TracingEnabled value name.
        /// </summary>
        public const string AUTHMGRTRACEVALUENAME = "TracingEnabled";
        
        /// <summary>
        /// SdkTracingEnabled value name.
        /// </summary>
        public const string AUTHMGRSDKTRACEVALUENAME = "SDKTracingEnabled";
        
        /// <summary>
        /// Logging mode value name.
        /// </summary>
        public const string AUTHMGRLOGMODEVALUENAME = "LoggingMode";
        
        /// <summary>
        /// SSPTracing value name.
        /// </summary>
        public const string SSPTRACEVALUENAME = "Tracing";
        
        /// <summary>
        /// AuxTracing value name.
        /// </summary>
        public const string SSPAUXTRACEVALUENAME = "AuxTracing";
        
        /// <summary>
        /// TracingConfiguration value name.
        /// </summary>
        public const string SSPTRACECONFIGVALUENAME = "DefaultTracingConfiguration";
        
        /// <summary>
        /// Trace dir value name.
        /// </summary>
        public const string SSPTRACEDIRNAME = "TraceDir";

        /// <summary>
        /// Trace level.
        /// </summary>
        private short mTraceLevel = 0;

        /// <summary>
        /// Trace directory.
        /// </summary>
        private string mTraceDir;
        
        /// <summary>
        /// Registry Hive key.
        /// </summary>
        RegistryKey mRegHive;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="traceLevel">Trace level.</param>
        /// <param name="traceDir">Trace directory path where logs are stored.</param>
        public ReceiverTrace(short traceLevel, string traceDir = "" )
        {
            mTraceLevel = traceLevel;
            mTraceDir = traceDir;
            
            // Non admin user
            if (ReceiverInfo.IsNonAdminInstall())
            {
                // Non-admin installs keep every switch in HKCU and admin installs in HKLM. Reads
                // and writes through one instance always use the same hive.
                mRegHive = Registry.CurrentUser;
            }
            else
            {
                mRegHive = Registry.LocalMachine;
            }
        }

        /// <summary>
        /// Sets/Gets the receiver trace settings from the registry key.
        /// </summary>
        public bool AppReceiverTrace
        {
            get
            {
                bool appReceiverTracing = false;
                // The registry read sits outside the try, so only conversion errors are caught
                // here.
                object val = CtxRegistry.GetValue(mRegHive, CITRIXKEYNAME, APPRCVRTRACEVALUENAME);

                try
                {
                    if (val != null)
                    {
                        // Convert.ToBoolean handles both a DWord (non-zero means true) and the
                        // text "True"/"False". Any other string, such as "1", throws
                        // FormatException, is logged, and reads as false.
                        appReceiverTracing = Convert.ToBoolean(val);
                    }
                }
                catch (FormatException fe)
                {
                    IncidentLog.AddException(MethodBase.GetCurrentMethod().Name, fe);
                }

                return appReceiverTracing;
            }

            set
            {
                try
                {
                    if (value)
                    {
                        CtxRegistry.SetValue(mRegHive, CITRIXKEYNAME, APPRCVRTRACEVALUENAME, 1, RegistryValueKind.DWord);
                    }
                    else
                    {
                        CtxRegistry.SetValue(mRegHive, CITRIXKEYNAME, APPRCVRTRACEVALUENAME, 0, RegistryValueKind.DWord);
                    }
                }
                catch (Exception e)
                {
                    IncidentLog.AddException(MethodBase.GetCurrentMethod().Name, e);
                }
            }
        }

        public AuthManagerTraceSettings GetAuthManagerTraceSettings()
        {
            // These defaults are returned for any value that is missing or unreadable.
            AuthManagerTraceSettings traceSettings = new AuthManagerTraceSettings { Tracing = false, SdkTracing = false, LoggingMode = "Normal" };

            // Retrieve tracing reg values.
            object val = CtxRegistry.GetValue(mRegHive, AUTHMGRKEYNAME, AUTHMGRTRACEVALUENAME);
            object sdkval = CtxRegistry.GetValue(mRegHive, AUTHMGRKEYNAME, AUTHMGRSDKTRACEVALUENAME);

            try
            {
                if (val != null)
                {
                    traceSettings.Tracing = Convert.ToBoolean(val);
                }

                if (sdkval != null)
                {
                    traceSettings.SdkTracing = Convert.ToBoolean(sdkval);
                }

                object logMode = CtxRegistry.GetValue(mRegHive, AUTHMGRKEYNAME, AUTHMGRLOGMODEVALUENAME);
                // A missing LoggingMode value keeps the "Normal" default set above.
                traceSettings.LoggingMode = logMode != null ? logMode.ToString() : traceSettings.LoggingMode;

                // TraceDir is always the per-user local folder. No registry value is read for it
                // here, unlike the self-service settings.
                traceSettings.TraceDir = Path.Combine(RemUtility.GetLocalAppDataFolder(), "Obrotro\\AuthManager\\Tracing");
            }
            catch (FormatException fe)
            {
                IncidentLog.AddException(MethodBase.GetCurrentMethod().Name, fe);
            }

            return traceSettings;
        }

        public void SetAuthManagerTraceSettings(AuthManagerTraceSettings traceSettings)
        {
            // Set tracing reg values.
            try
            {
                // The booleans are stored as strings ("True"/"False"). The getter reads them back
                // with Convert.ToBoolean, which accepts that text. The receiver switch above uses
                // a DWord 0/1 instead.
                CtxRegistry.SetValue(mRegHive, AUTHMGRKEYNAME, AUTHMGRTRACEVALUENAME, traceSettings.Tracing, RegistryValueKind.String);
                CtxRegistry.SetValue(mRegHive, AUTHMGRKEYNAME, AUTHMGRSDKTRACEVALUENAME, traceSettings.SdkTracing, RegistryValueKind.String);
                // A null LoggingMode is passed through unchanged. Only FormatException is caught
                // here, so other registry errors propagate to the caller.
                CtxRegistry.SetValue(mRegHive, AUTHMGRKEYNAME, AUTHMGRLOGMODEVALUENAME, traceSettings.LoggingMode, RegistryValueKind.String);

            }
            catch (FormatException fe)
            {
                IncidentLog.AddException(MethodBase.GetCurrentMethod().Name, fe);
            }
        }

        /// <summary>
        /// Gets SSP trace settings.
        /// </summary>
        public SSPTraceSettings GetSSPTraceSettings()
        {
            SSPTraceSettings traceSettings = 
                new SSPTraceSettings
                    {
                        Tracing = false, 
                        AuxTracing = false, 
                        TraceConfiguration = ""
                    };

            // Retrieve tracing reg values.
            object val = CtxRegistry.GetValue(mRegHive, SSPKEYNAME, SSPTRACEVALUENAME);
            object auxval = CtxRegistry.GetValue(mRegHive, SSPKEYNAME, SSPAUXTRACEVALUENAME);

            try
            {
                if (val != null)
                {
                    traceSettings.Tracing = Convert.ToBoolean(val);
                }

                if (auxval != null)
                {
                    traceSettings.AuxTracing = Convert.ToBoolean(auxval);
                }
                
                object traceconfig = CtxRegistry.GetValue(mRegHive, SSPKEYNAME, SSPTRACECONFIGVALUENAME);
                traceSettings.TraceConfiguration = traceconfig != null ? traceconfig.ToString() : "";

                object tracedir = CtxRegistry.GetValue(mRegHive, SSPKEYNAME, SSPTRACEDIRNAME);
                if (tracedir == null)
                {
                    // If no TraceDir value is stored, this falls back to the per-user SelfService
                    // folder.
                    tracedir = Path.Combine(RemUtility.GetLocalAppDataFolder(), "Obrotro\\SelfService");
                }

                // If conversion throws earlier in the try, TraceDir stays null in the returned
                // settings.
                traceSettings.TraceDir = tracedir.ToString();
            }
            catch (FormatException fe)
            {
                IncidentLog.AddException(MethodBase.GetCurrentMethod().Name, fe);
            }

            return traceSettings;
        }

        /// <summary>
        /// Sets SSP trace settings.
        /// </summary>
        public void SetSSPTraceSettings(SSPTraceSettings traceSettings)
        {
            // Set tracing reg values.
            try
            {
                CtxRegistry.SetValue(mRegHive, SSPKEYNAME, SSPTRACEVALUENAME, traceSettings.Tracing, RegistryValueKind.String);
                CtxRegistry.SetValue(mRegHive, SSPKEYNAME, SSPAUXTRACEVALUENAME, traceSettings.AuxTracing, RegistryValueKind.String);
                // An empty configuration or directory leaves the stored value untouched rather
                // than clearing it.
                if (!string.IsNullOrEmpty(traceSettings.TraceConfiguration))
                {
                    CtxRegistry.SetValue(mRegHive, SSPKEYNAME, SSPTRACECONFIGVALUENAME, traceSettings.TraceConfiguration, RegistryValueKind.String);
                }

                if (!string.IsNullOrEmpty(traceSettings.TraceDir))
                {
                    // "SelfService" is appended here, so the caller passes the parent folder. The
                    // getter returns the full path, so passing a getter result back in nests the
                    // folder again.
                    string tracedirPath = Path.Combine(traceSettings.TraceDir, "SelfService");
                    CtxRegistry.SetValue(mRegHive, SSPKEYNAME, SSPTRACEDIRNAME, tracedirPath, RegistryValueKind.String);
                    RemUtility.CreateDirectory(tracedirPath);
                }

            }
            catch (FormatException fe)
            {
                IncidentLog.AddException(MethodBase.GetCurrentMethod().Name, fe);
            }
        }
    }

    /// <summary>
    /// Tracing for Receiver using CDF collector tool.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class PersistentCDFTracing
    {
        /// <summary>
        /// Tracing session name.
        /// </summary>
        public const string TraceSessionName = "Obrotro-Receiver-Log";

        /// <summary>
        /// Output file name used by CDF trace collector.
        /// </summary>
        public const string TraceOutputFileName = "RcvrLogs.etl";

        private readonly bool bLaunchCDFCollectorUsingService;

        // Path to folder where logs are to be persisted.
        private readonly string mTraceDirPath;

        /// <summary>
        /// Session trace file path.
        /// </summary>
        public string TraceFilePath { get; private set; }

        /// <summary>
        /// Log level of CDF tracing.
        /// </summary>
        public short LogLevel { get; private set; }

        /// <summary>
        /// Maximum size of file used for persisted logging.
        /// </summary>
        public int MaxSizeInMB { get; private set; }

        /// <summary>
        /// Is tracing started?
        /// </summary>
        public bool IsRunning { get; private set; }

        public PersistentCDFTracing(string traceDirPath, short logLevel, int logSizeInMB,
            bool bCDFCollectorLaunchedUsingService)
        {
            mTraceDirPath = traceDirPath;
            TraceFilePath = Path.Combine(traceDirPath, TraceOutputFileName);
            LogLevel = logLevel;
            MaxSizeInMB = logSizeInMB;
            IsRunning = false;
            bLaunchCDFCollectorUsingService = bCDFCollectorLaunchedUsingService;
        }

        /// <summary>
        /// Create CTL file for trace collection.
        /// </summary>
        public string CreateCtlFile(ReceiverTraceCategory traceCategory)
        {
            IncidentLog.AddInfo(MethodBase.GetCurrentMethod().Name, "Creating CTL file - Cdf guid collection file");
            string ctlFilePath = Path.Combine(mTraceDirPath, "TraceProviders.ctl");

            //read existing file
            var existingProviders = new System.Collections.Generic.Dictionary<string, Guid>();
            //If trace category is not Nonhdx then read ctl files for hdx and vpn
            if (traceCategory == ReceiverTraceCategory.All || traceCategory == ReceiverTraceCategory.HDX)
            {
                // Find path to executable folder and search for ctl files for CDF
                existingProviders = LogCollectorUtils.ReadCtxCtlFile(LogCollectorUtils.GetTraceProvidersCtlFilePath());
            }
            //If trace category is not hdx then read ctl files from receiver
            if (traceCategory == ReceiverTraceCategory.All || traceCategory == ReceiverTraceCategory.NonHDX)
            {
                //read ctl files from receiver
                foreach (var kvp in LogCollectorUtils.ReadCtxCtlFile(LogCollectorUtils.GetReceiverTraceProvidersCtlFilePath()))
                {
                    // Providers are de-duplicated by GUID and by name, so the same GUID or name
                    // listed in both files is written once and the HDX entry wins, as the
                    // collector's reader keeps the first of a name.
                    if (!existingProviders.ContainsValue(kvp.Value) && !existingProviders.ContainsKey(kvp.Key))
                    {
                        existingProviders.Add(kvp.Key, kvp.Value);
                    }
                }
            }

            // The CTL file is overwritten on every call rather than appended, so it lists only the
            // providers for the category of the current start. If neither branch ran, the file is
            // created empty.
            using (StreamWriter outputFile = new StreamWriter(ctlFilePath))
            {
                foreach (var kvp in existingProviders)
                {
                    // Each line is GUID, a tab, then the provider name. The value is written
                    // before the key, so the column order is the reverse of the dictionary's
                    // key/value order.
                    outputFile.WriteLine("{0}\t{1}", kvp.Value, kvp.Key);
                }
            }

            return ctlFilePath;
        }

        /// <summary>
        ///  Start trace collection - using TraceDirPath used for creating this object.
        /// </summary>
        public bool Start(ReceiverTraceCategory traceCategory)
        {
            bool result = false;
            try
            {
                // Create trace directory specified
                string tracedir = Path.GetDirectoryName(TraceFilePath);
                // Start gives up before any launch if the folder cannot be created. The output
                // file path is derived from this folder.
                result = RemUtility.CreateDirectory(tracedir);
                if (!result)
                {
                    IncidentLog.AddError(this, "Trace Directory can not be created.");
                    return false;
                }

                // If OS is not vista or higher, need to give full control to network service account
                if (SystemInfo.IsWinVistaOrHigher() == false)
                {
                    // This grants NETWORK SERVICE Modify on files (ObjectInherit) and subfolders
                    // (ContainerInherit) by means of two separate rules. Without these grants, the
                    // collector cannot write into the folder on these systems.
                    DirectoryInfo info = new DirectoryInfo(tracedir);
                    DirectorySecurity sec = info.GetAccessControl(AccessControlSections.All);
                    FileSystemAccessRule rule1 = new FileSystemAccessRule("NETWORK SERVICE",
                                                                          FileSystemRights.Modify,
                                                                          InheritanceFlags.ObjectInherit,
                                                                          PropagationFlags.None,
                                                                          AccessControlType.Allow);
                    FileSystemAccessRule rule2 = new FileSystemAccessRule("NETWORK SERVICE",
                                                                          FileSystemRights.Modify,
                                                                          InheritanceFlags.ContainerInherit,
                                                                          PropagationFlags.None,
                                                                          AccessControlType.Allow);
                    sec.AddAccessRule(rule1);
                    sec.AddAccessRule(rule2);
                    info.SetAccessControl(sec);
                }

                bool bSuccess = false;
                // The helper service is used only when this instance was built to use it and the
                // service is running. In every other case, including the service reporting
                // failure, control falls through to launching the collector directly below.
                if (bLaunchCDFCollectorUsingService && ServiceCommunicator.IsServiceRunning())
                {
                    IncidentLog.AddInfo(MethodBase.GetCurrentMethod().Name, "Requesting service to launch CDF Collector");
                    if (ServiceCommunicator.LaunchCDFCollectorViaService(ServiceCommunicator.CDFCollectorMessageType.StartCDFCollector))
                    {
                        bSuccess = true;
                    }
                    else
                    {
                        IncidentLog.AddError(MethodBase.GetCurrentMethod().Name, "Service failed to launch CDF Collector.");
                    }
                }

                // This is the direct launch path. It is also the fallback after a service failure,
                // so a failed service request is followed by a second attempt and is not treated
                // as an error by itself.
                if (!bSuccess)
                {
                    IncidentLog.AddInfo(MethodBase.GetCurrentMethod().Name, "CDF Trace log level: {0}", LogLevel);

                    const string format = " /start /session:{0} /level:{1} /size:{2} /output:\"{3}\" /ctl:\"{4}\"";

                    // The CTL file is built only on the direct path. The traceCategory argument
                    // has no effect when the service starts the collector.
                    string ctlFilePath = CreateCtlFile(traceCategory);

                    // For example, level 5 and size 10 give " /start
                    // /session:Obrotro-Receiver-Log /level:5 /size:10
                    // /output:\"<dir>\\RcvrLogs.etl\" /ctl:\"<dir>\\TraceProviders.ctl\"". The
                    // paths are quoted so that folders containing spaces survive argument
                    // splitting.
                    var info = String.Format(format, TraceSessionName, LogLevel, MaxSizeInMB, TraceFilePath, ctlFilePath);


                    // 'cdfcollector /start /session:<session> /level:5 /size:10 /output:bin\log.etl /ctl:<ctl file>
                    string output = CtxUtils.LaunchProcess(
                        RemUtility.GetCdfCollectorPath(), 
                        info, 
                        true, 
                        true
                    );

                    // Any non-empty output from the collector is treated as failure. This relies
                    // on the collector printing nothing on success, so a tool that writes
                    // informational text would make every start report failure.
                    if (!String.IsNullOrEmpty(output))
                    {
                        // Error
                        IncidentLog.AddError(MethodBase.GetCurrentMethod().Name, "Cdf trace collection - start failed. Error - {0}", output);
                        return false;
                    }
                }

                // IsRunning is set only after the service or the direct launch has succeeded. A
                // failed start leaves it at its previous value.
                IsRunning = true;
                return true;
            }
            catch (Exception e)
            {
                IncidentLog.AddException(MethodBase.GetCurrentMethod().Name, e);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Stop trace collection
        /// </summary>
        public bool Stop()
        {
            bool result = false;
            try
            {
                bool bSuccess = false;
                // Stop follows the same service-first, direct-fallback order as Start, so a stop
                // request reaches a collector started by either route.
                if (bLaunchCDFCollectorUsingService && ServiceCommunicator.IsServiceRunning())
                {
                    IncidentLog.AddInfo(MethodBase.GetCurrentMethod().Name, "Requesting service to stop CDF Collector.");
                    if (ServiceCommunicator.LaunchCDFCollectorViaService(ServiceCommunicator.CDFCollectorMessageType.StopCDFCollector))
                    {
                        bSuccess = true;
                    }
                    else
                    {
                        IncidentLog.AddError(MethodBase.GetCurrentMethod().Name, "Service failed to stop CDF Collector.");
                    }
                }

                if (!bSuccess)
                {
                    // The stop arguments name only the session, so this stops whichever collector
                    // owns that fixed session name, even if this instance did not start it.
                    const string stopFormat = "/stop /session:" + TraceSessionName;

                    string output = CtxUtils.LaunchProcess(RemUtility.GetCdfCollectorPath(), stopFormat, true, true);
                    if (!String.IsNullOrEmpty(output))
                    {
                        // Error
                        IncidentLog.AddError(MethodBase.GetCurrentMethod().Name, "Cdf trace collection - stop failed. Error - {0}", output);
                        return false;
                    }
                }

                // The flag is cleared only on success. After a failed stop IsRunning stays true,
                // and a caller can retry.
                IsRunning = false;
                return true;


            }

            catch (Exception e)
            {
                IncidentLog.AddException(MethodBase.GetCurrentMethod().Name, e);
                result = false;
            }
            return result;
        }

        public static ReceiverTraceCategory GetTraceCategoryFromString(string traceCategory)
        {
            // Matching is exact and case-sensitive. Any unrecognised text, including null, falls
            // back to All, so a misspelt label captures every provider instead of failing.
            switch (traceCategory)
            {
                case "All Modules":
                    return ReceiverTraceCategory.All;
                case "HDX":
                    return ReceiverTraceCategory.HDX;
                case "Receiver UI":
                    return ReceiverTraceCategory.NonHDX;
                default:
                    return ReceiverTraceCategory.All;
            }
        }
    }
}
