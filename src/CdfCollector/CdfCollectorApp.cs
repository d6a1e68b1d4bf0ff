/*
 * Starts or stops a named event trace collection session from the command line. The static
 * constructor hooks assembly resolution so that assemblies packed as resources of this executable
 * can still load. Main then checks for administrator rights and parses the arguments into a
 * dictionary. It passes the session name, output path, provider list file, level and size to
 * CdfTracer, and the result of Start or Stop becomes an exit code of 0 or -1.
 */
using System;
using System.Security.Principal;
using CtxUtility;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace CdfCollector
{
    class CdfCollectorApp
    {
        // Loads referenced assemblies embedded as resources
        static CdfCollectorApp()
        {
            // The handler is registered in the static constructor, so it is in place before Main
            // runs. Any later reference to an assembly that the runtime cannot find on disk raises
            // AssemblyResolve.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }

        /// <summary>
        /// The runtime calls this when it cannot locate an assembly. It returns the assembly loaded
        /// from an embedded resource whose name ends with the simple assembly name plus ".dll", or
        /// null so that the load fails as usual. For a request such as "CtxUtility, Version=...,
        /// Culture=neutral", any resource ending in "CtxUtility.dll" matches.
        /// </summary>
        public static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string assemblyName = new AssemblyName(args.Name).Name;
            string name = assemblyName + ".dll";
            Assembly assm = Assembly.GetExecutingAssembly();

            // Locate the name of the resource for the assembly we are looking for
            string resName = string.Empty;
            foreach (string resource in assm.GetManifestResourceNames())
            {
                // This is a plain suffix match, so when several resources end with the name, the
                // last one listed is used.
                if (resource.EndsWith(name))
                    resName = resource;
            }

            if (string.IsNullOrEmpty(resName))
                return null;

            // Get the data from the resource and load it
            using (var stream = assm.GetManifestResourceStream(resName))
            {
                // The whole resource is read into memory and loaded from bytes, so the loaded
                // assembly has no file location on disk.
                byte[] block = new byte[stream.Length];
                stream.Read(block, 0, block.Length);
                return Assembly.Load(block);
            }
        }
        
        
        private static void DisplayHelp()
        {
            Console.WriteLine("Usage:");
            Console.WriteLine("   CdfCollector [/start | /stop] [options]");
            Console.WriteLine();
            Console.WriteLine("Verbs:");
            Console.WriteLine("   /start            Starts a new event trace session with specified parameters");
            Console.WriteLine("   /stop             Stop and delete an existing event trace session");
            Console.WriteLine();
            Console.WriteLine("Options (start):");
            Console.WriteLine("   /session <session name>   Event trace session name");
            Console.WriteLine("   /level <trace level>      Trace level");
            Console.WriteLine("   /size <size>              Specify the max log file size");
            Console.WriteLine("   /ctl <path>               Specify the ctl file path that contains trace guids.");
            Console.WriteLine("   /output <path>            Specify the output trace file path.");
            Console.WriteLine();
            Console.WriteLine("Options (stop):");
            Console.WriteLine("   /session:<session name>   Event trace session name");
        }

        public static void Main(string[] args)
        {
            int exitCode = 0;

            // This is checked before any argument is parsed: without admin rights no verb runs and
            // the exit code is -1.
            if (!CtxUtils.IsAdministrator())
            {
                Console.WriteLine("ERROR! Admin rights are required to run this application.");
                Environment.ExitCode = -1;
                return;
            }

            CommandLineDictionary commandLine = new CommandLineDictionary(args);


            // When both /stop and /start are given, /stop is taken and /start is ignored.
            if (commandLine.ContainsKey("stop"))
            {
                string sessionName = commandLine.GetValue("session");
                if (!string.IsNullOrEmpty(sessionName))
                {
                    // stop the trace collection
                    CdfTracer cdfCollector = new CdfTracer(sessionName);
                    bool success = cdfCollector.Stop();
                    if (!success)
                        exitCode = -1;
                }
                else
                {
                    Utility.TraceError("Main", "Trace session name must be provided with /stop parameter.");
                    exitCode = -1;
                }
            }
            else if (commandLine.ContainsKey("start"))
            {
                string sessionName = commandLine.GetValue("session");
                string outputFilePath = commandLine.GetValue("output");
                string ctlFilePath = commandLine.GetValue("ctl");
                // Missing values default to level 5 and 100 MB; a value that is not a number of
                // that size is refused as an invalid parameter.
                bool numbersValid = Int16.TryParse(commandLine.GetValue("level") ?? "5", out Int16 traceLevel);
                // The &= keeps the result false once the level has failed, while the size is still
                // parsed. For example, "/level 70000" fails because the value does not fit in
                // Int16, and "/size abc" fails as well.
                numbersValid &= Int32.TryParse(commandLine.GetValue("size") ?? "100", out Int32 logSize);

                // All three paths must be non-empty and both numbers valid; otherwise nothing is
                // started and the exit code is -1.
                if (numbersValid && !string.IsNullOrEmpty(sessionName) && !string.IsNullOrEmpty(outputFilePath) && !string.IsNullOrEmpty(ctlFilePath))
                { 
                    // start the trace collection
                    CdfTracer cdfCollector = new CdfTracer(outputFilePath, sessionName, ctlFilePath, traceLevel, logSize);
                    bool success = cdfCollector.Start();
                    if (!success)
                        exitCode = -1;
                }
                else
                {
                    Utility.TraceError("Main", "Invalid parameters. Use /help or /? for options.");
                    exitCode = -1;
                }
            }
            else
            {
                // When neither verb is given, help is printed and the run still counts as a
                // failure.
                DisplayHelp();
                Environment.ExitCode = -1;
                return;
            }

            Environment.ExitCode = exitCode;
        }
    }
}
