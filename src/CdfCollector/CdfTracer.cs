/*
 * Drives logman.exe to create, find and remove event trace sessions for one named collection.
 * Start first calls Stop to clear an older job of the same name and refuses an output file that
 * another registered session already uses. It then reads provider GUIDs from the ctl file and
 * writes them, with the log level, into a temporary provider file for logman. From that file it
 * creates an autosession job, plus a live -ets session on Vista and later. Stop and both existence
 * checks rely on GetRunningTraceSessions, which reads registered sessions from a registry layout
 * that depends on the Windows version.
 */
using System;
using System.Collections.Generic;
using CtxUtility;
using Microsoft.Win32;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Threading;

namespace CdfCollector
{
    public class CdfTracer
    {
        /// <summary>
        /// This is the directory of TraceFilePath; Start creates it before any logging begins.
        /// </summary>
        private string mTraceDirPath;

        public string TraceSessionName { get; private set; }
        public string CtlFilePath { get; private set; }
        public string TraceFilePath { get; private set; }
        public Int16 LogLevel { get; private set; }
        public Int32 MaxSizeInMB { get; private set; }
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Only the session name is set, so the file paths stay null. Main uses this form for Stop,
        /// which needs nothing else.
        /// </summary>
        public CdfTracer(string traceSessionName)
        {
            TraceSessionName = traceSessionName;
            LogLevel = 5;
            MaxSizeInMB = 100;
        }

        /// <summary>
        /// Uses level 5 and 100 MB, the same defaults Main applies when those options are missing.
        /// </summary>
        public CdfTracer(string traceFilePath, string traceSessionName, string ctlFilePath) :
            this(traceFilePath, traceSessionName, ctlFilePath, 5, 100)
        {

        }

        public CdfTracer(string traceFilePath, string traceSessionName, string ctlFilePath, Int16 logLevel, Int32 logSizeInMB)
        {
            TraceSessionName = traceSessionName;
            CtlFilePath = ctlFilePath;
            TraceFilePath = traceFilePath;
            mTraceDirPath = Path.GetDirectoryName(TraceFilePath);
            LogLevel = logLevel;
            MaxSizeInMB = logSizeInMB;
            IsRunning = false;
        }

        /// <summary>
        /// Maps each registered session name to its log file path, with environment variables
        /// expanded. On Vista and later the names are the subkeys of the WMI Autologger key and the
        /// path is their FileName value. Earlier systems read SysmonLog Log Queries, keyed by
        /// Collection Name with Current Log File Name. Entries missing a value are skipped, and a
        /// missing root key gives an empty map.
        /// </summary>
        public Dictionary<string, string> GetRunningTraceSessions()
        {
            Dictionary<string, string> runningTrace = new Dictionary<string, string>();
            RegistryKey regRootkey;

            if (CtxUtils.IsWinVistaOrHigher())
            {
                regRootkey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\WMI\Autologger");

                if (regRootkey != null)
                {
                    foreach (String sessionName in regRootkey.GetSubKeyNames())
                    {
                        string traceFilePath = CtxRegistry.GetValue(regRootkey, sessionName, "FileName") as string;
                        if (!string.IsNullOrEmpty(traceFilePath))
                        {
                            runningTrace.Add(sessionName, Environment.ExpandEnvironmentVariables(traceFilePath));
                        }
                    }
                }
            }
            else
            {
                regRootkey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SysmonLog\Log Queries\");

                if (regRootkey != null)
                {
                    foreach (String sessionName in regRootkey.GetSubKeyNames())
                    {
                        string collectionName = CtxRegistry.GetValue(regRootkey, sessionName, "Collection Name") as string;
                        string traceFilePath = CtxRegistry.GetValue(regRootkey, sessionName, "Current Log File Name") as string;
                        if (!string.IsNullOrEmpty(collectionName) && !string.IsNullOrEmpty(traceFilePath))
                        {
                            runningTrace.Add(collectionName, Environment.ExpandEnvironmentVariables(traceFilePath));
                        }
                    }
                }
            }
            // regRootkey holds whichever branch was opened, so this one Close covers both.
            if (regRootkey != null)
                regRootkey.Close();
            return runningTrace;
        }

        /// <summary>
        /// Each line with a parsable leading GUID yields one provider name and GUID. A missing file
        /// is logged and gives an empty map, which Start treats as failure.
        /// </summary>
        public Dictionary<string, Guid> ReadCtxCtlFile()
        {
            Dictionary<string, Guid> guidCtlMap = new Dictionary<string, Guid>();

            if (File.Exists(CtlFilePath))
            {
                using (StreamReader reader = new StreamReader(CtlFilePath))
                {
                    while (reader.Peek() >= 0)
                    {
                        try
                        {
                            string line = reader.ReadLine();
                            string[] sNames = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                            // Blank or whitespace-only lines are skipped.
                            if (sNames.Length == 0) continue;

                            // The name is every token after the GUID, joined with single spaces.
                            // "{G}  My   Prov" gives "My Prov" and "{G} Prov" gives "Prov". A line
                            // holding only the GUID uses the GUID text itself as the name.
                            string providerName = (sNames.Length == 2) ? sNames[1].Trim() : (sNames.Length > 2) ? string.Join(" ", sNames, 1, sNames.Length - 1).Trim() : sNames[0].Trim();

                            // each line is : 
                            //      {5EDB4C4E-E68C-4A52-B59F-0EE15641544B}      ProviderName
                            Guid guid = Utility.ParseGuid(sNames[0].Trim());
                            if (guid != Guid.Empty)
                            {
                                // Dictionary.Add throws ArgumentException on a repeated provider
                                // name; the catch below logs it and keeps the first GUID.
                                guidCtlMap.Add(providerName, guid);
                            }
                        }
                        catch (ArgumentException ex)
                        {
                            // if the provider exist already in the dictionary:
                            // do not propagate exception, continue for other providers
                            Utility.TraceLine("ReadCtxCtlFile", "Ignore Error while adding provider to the Dictionary, Error: " + ex.Message);
                        }
                    }
                }
            }
            else
            {
                Utility.TraceError("ReadCtxCtlFile", "Trace Provider File {0} does not exist", CtlFilePath);
            }

            return guidCtlMap;
        }

        /// <summary>
        /// Writes the provider file that logman reads through -pf, one line per provider in the
        /// form "{GUID}&lt;tab&gt;0xfffffff&lt;tab&gt;level". Level 5 gives a line ending in "\t5".
        /// The temp file path is returned, and the private Start deletes the file once the sessions
        /// have been created.
        /// </summary>
        public string CreateModuleDefFile(Dictionary<string, Guid> guidCtlMap)
        {
            Utility.TraceLine(MethodBase.GetCurrentMethod().Name, "Creating Module definition file.");

            string outputFile = "";

            // GetTempFileName creates an empty, uniquely named file, which the writer then
            // overwrites.
            string tempFileName = System.IO.Path.GetTempFileName();
            using (StreamWriter writer = new StreamWriter(tempFileName))
            {
                // "{{{0}}}" prints the GUID in its default hyphenated form inside literal braces.
                foreach (KeyValuePair<string, Guid> entry in guidCtlMap)
                {
                    // {9A6ED9B6-9876-4A6C-B7F1-F1151DAD222C}    0xfffffff 4
                    writer.WriteLine("{{{0}}}\t0xfffffff\t{1}", entry.Value, LogLevel);
                }

                outputFile = tempFileName;
            }

            Utility.TraceLine(MethodBase.GetCurrentMethod().Name, "Module definition file created. File Path: " + outputFile);
            return outputFile;
        }

        /// <summary>
        /// Looks up jobName among registered sessions, ignoring case, either as given or with the
        /// autosession\ prefix that Start adds. For "Cdf", both "cdf" and "AutoSession\CDF" match.
        /// The first match's log path goes out in traceFileName, which stays empty when nothing
        /// matches.
        /// </summary>
        public bool TraceJobExists(string jobName, out string traceFileName)
        {
            bool isExists = false;
            traceFileName = "";

            // /K option on Windows 7 OS has two different formats based on if config file is used or not.
            string jobNameWithK = @"autosession\" + jobName;

            Dictionary<string, string> runningTrace = GetRunningTraceSessions();

            foreach (KeyValuePair<string, string> item in runningTrace)
            {
                int comparisonJobName = String.Compare(item.Key, jobName, true);
                int comparisonJobNameWithK = String.Compare(item.Key, jobNameWithK, true);

                if (comparisonJobName == 0 || comparisonJobNameWithK == 0)
                {
                    isExists = true;
                    traceFileName = item.Value;
                    break;
                }
            }

            return isExists;
        }

        /// <summary>
        /// This overload serves callers that only need a yes or no answer; Stop uses it.
        /// </summary>
        public bool TraceJobExists(string jobName)
        {
            string traceFileName = "";
            return TraceJobExists(jobName, out traceFileName);
        }

        /// <summary>
        /// checks if the given Trace file name is already in use by other trace sessions
        /// </summary>
        public bool CheckTraceFileNameInUse(string traceFileName, out string jobName)
        {
            bool isExists = false;
            jobName = "";
            // The extension is dropped so that names logman extends still match. "C:\t\cdf.etl"
            // becomes "C:\t\cdf", which a running file "C:\t\cdf_000001.etl" starts with.
            string traceFileNameWithoutExtension = Path.GetDirectoryName(traceFileName) + @"\" + Path.GetFileNameWithoutExtension(traceFileName);

            Dictionary<string, string> runningTrace = GetRunningTraceSessions();

            foreach (KeyValuePair<string, string> item in runningTrace)
            {
                // currentLogFile name always contain "serverBuildString" and "serialnumber" appended to the trace file name mentioned 
                // using /output option when using job file, so use StartsWith rather than Equal operator
                isExists = item.Value.StartsWith(traceFileNameWithoutExtension, StringComparison.CurrentCultureIgnoreCase);
                // The first matching session is taken; jobName stays empty when none match.
                if (isExists)
                {
                    jobName = item.Key;
                    break;
                }
            }

            return isExists;
        }

        /// <summary>
        /// Returns true only when every step succeeds. Any exception is logged and turned into
        /// false, and IsRunning is set only on success.
        /// </summary>
        public bool Start()
        {
            bool success = false;

            try
            {
                // stop any other running trace for the same session name
                Stop();

                Utility.TraceLine(MethodBase.GetCurrentMethod().Name, "CDF Trace starting");

                string jobName = "";
                // Stop has already run, so an earlier job of this same session no longer counts
                // here and a match belongs to some other session. When there was nothing to stop,
                // Stop only logs an error, and its result is ignored.
                if (CheckTraceFileNameInUse(TraceFilePath, out jobName))
                {
                    Utility.TraceError(MethodBase.GetCurrentMethod().Name, "Trace File name {0} is already in use by {1}", TraceFilePath, jobName);
                    return false;
                }

                // create directory
                Directory.CreateDirectory(mTraceDirPath);
                // CreateDirectory does nothing when the directory already exists; this check
                // confirms that it is there.
                if (!Directory.Exists(mTraceDirPath))
                {
                    Utility.TraceError(MethodBase.GetCurrentMethod().Name, "Trace Directory can not be created.");
                    return false;
                }

                if (File.Exists(TraceFilePath))
                {
                    Utility.TraceLine(MethodBase.GetCurrentMethod().Name, "Trace file exists");
                    // An old file at the output path is removed so the new session starts with an
                    // empty log.
                    File.Delete(TraceFilePath);
                }

                // This is checked before ReadCtxCtlFile runs, so a missing or empty path fails
                // with this message before any provider file is built.
                if (string.IsNullOrEmpty(CtlFilePath) || !File.Exists(CtlFilePath))
                {
                    Utility.TraceError(MethodBase.GetCurrentMethod().Name, "Can not find Trace Providers file {0}", CtlFilePath);
                    return false;
                }

                // read the ctl file
                Dictionary<string, Guid> guidCtlMap = ReadCtxCtlFile();
                // A file with no parsable GUID lines is treated the same as a missing one.
                if (guidCtlMap.Count == 0)
                {
                    Utility.TraceError(MethodBase.GetCurrentMethod().Name, "Number of Trace Provider module detected in CTL file is 0");
                    return false;
                }

                // create module def file
                string defFile = CreateModuleDefFile(guidCtlMap);

                // start tracing
                success = Start(TraceSessionName, defFile);

                if (success)
                {
                    Utility.TraceLine(MethodBase.GetCurrentMethod().Name, "CDF trace collection started");
                    IsRunning = true;
                }
            }
            catch (Exception ex)
            {
                Utility.TraceError(MethodBase.GetCurrentMethod().Name, ex.Message);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Creates the logman jobs from the provider file. The autosession\ job is always created,
        /// with a begin time of now and an end time 9999 days later. On Vista and later, a live
        /// session under the plain name is also started. Any non-empty text returned by
        /// LaunchProcess counts as failure.
        /// </summary>
        private bool Start(string traceSessionName, string moduleDefFile)
        {
            string autoTraceName = @"autosession\" + traceSessionName;

            if (!File.Exists(moduleDefFile))
            {
                Utility.TraceError(MethodBase.GetCurrentMethod().Name, "Module definition file doesn't exist.");
                return false;
            }

            string strLogman = Utility.GetLogmanAppPath();
            if (string.IsNullOrEmpty(strLogman))
            {
                Utility.TraceError(MethodBase.GetCurrentMethod().Name, "Logman application path is not retrieved.");
                return false;
            }

            // The logman options ask for a binary circular file (-f bincirc) capped at MaxSizeInMB
            // megabytes (-max), providers from -pf and output to -o. They also set 32 KB buffers
            // (-bs) and a 10 second flush timer (-ft).
            string strError = CtxUtils.LaunchProcess(strLogman,
                    String.Format("create trace -n {0} -f bincirc --v -max {1} -pf \"{2}\" -o \"{3}\" -bs 32 -ft 10 -b \"{4}\" -e \"{5}\"", autoTraceName, MaxSizeInMB, moduleDefFile, TraceFilePath, DateTime.Now, (DateTime.Now + TimeSpan.FromDays(9999))), true, false);

            if (!string.IsNullOrEmpty(strError))
            {
                Utility.TraceError(MethodBase.GetCurrentMethod().Name, "Logman Create autosession job failed, Error: " + strError);
                return false;
            }

            if (CtxUtils.IsWinVistaOrHigher())
            {
                // Same settings without begin and end times; -ets applies the command to a live
                // event trace session at once.
                strError = CtxUtils.LaunchProcess(strLogman,
                    String.Format("create trace -ets -n {0} -f bincirc -max {1} -pf \"{2}\" -o \"{3}\" -bs 32 -ft 10",
                    traceSessionName, 	// always trace the non-auto session on win7 as well, just in case registry entry for the autosession isn't created in some case
                    MaxSizeInMB,
                    moduleDefFile,
                    TraceFilePath), true, false);

                if (!string.IsNullOrEmpty(strError))
                {
                    Utility.TraceError(MethodBase.GetCurrentMethod().Name, "Logman Create job failed, Error: " + strError);
                    return false;
                }
            }
            // if it's win7 based platform then trace both the autosession (to start trace when auto start kicks in)
            // and the normal session as well

            // cleanup provider def file
            File.Delete(moduleDefFile);

            return true;
        }

        /// <summary>
        /// Removes the jobs Start created for TraceSessionName. When no registered session matches
        /// under either name, it returns false without running logman. Errors from the individual
        /// logman commands are only logged, so once the session is found the result is true and
        /// IsRunning becomes false.
        /// </summary>
        public bool Stop()
        {
            bool success = false;

            bool traceExists = TraceJobExists(TraceSessionName);

            string autoTraceName = @"autosession\" + TraceSessionName;

            if (traceExists)
            {
                Utility.TraceLine(MethodBase.GetCurrentMethod().Name, "CDF Trace collection stopping");

                string strLogman = Utility.GetLogmanAppPath();
                if (string.IsNullOrEmpty(strLogman))
                {
                    Utility.TraceError(MethodBase.GetCurrentMethod().Name, "Logman application path is not retrieved.");
                    return false;
                }

                string strError;

                // Mirrors Start: on Vista and later both the autosession job and the live
                // plain-name session are removed; on earlier systems only the autosession job is.
                if (CtxUtils.IsWinVistaOrHigher())
                {
                    // delete the autosession job if any
                    strError = CtxUtils.LaunchProcess(strLogman, "delete " + autoTraceName, true, false);
                    if (!string.IsNullOrEmpty(strError)) Utility.TraceLine(MethodBase.GetCurrentMethod().Name, "Delete Error Message1: " + strError);

                    // stop and delete the non-auto session trace
                    strError = CtxUtils.LaunchProcess(strLogman, "stop " + TraceSessionName + " -ets", true, false);
                    if (!string.IsNullOrEmpty(strError)) Utility.TraceLine(MethodBase.GetCurrentMethod().Name, "Stop Error Message: " + strError);

                    // The one-second pause lets the stop take effect before the session is
                    // deleted.
                    Thread.Sleep(1000);
                    strError = CtxUtils.LaunchProcess(strLogman, "delete " + TraceSessionName + " -ets", true, false);
                    if (!string.IsNullOrEmpty(strError)) Utility.TraceLine(MethodBase.GetCurrentMethod().Name, "Delete Error Message2: " + strError);
                }
                else
                {
                    // in pre-vista stop the autosession job, then delete it
                    strError = CtxUtils.LaunchProcess(strLogman, "stop " + autoTraceName, true, false);
                    if (!string.IsNullOrEmpty(strError)) Utility.TraceLine(MethodBase.GetCurrentMethod().Name, "Stop Error Message: " + strError);

                    // The same one-second pause between stop and delete as in the branch above.
                    Thread.Sleep(1000);
                    strError = CtxUtils.LaunchProcess(strLogman, "delete " + autoTraceName, true, false);
                    if (!string.IsNullOrEmpty(strError)) Utility.TraceLine(MethodBase.GetCurrentMethod().Name, "Delete Error Message: " + strError);

                }

                IsRunning = false;
                Utility.TraceLine(MethodBase.GetCurrentMethod().Name, "CDF Trace collection stopped");

                success = true;
            }
            else
            {
                // trace session doesn't exits
                Utility.TraceError(MethodBase.GetCurrentMethod().Name, "Trace session {0} doesn't exist", TraceSessionName);
            }

            return success;
        }
    }
}
