// Stand-in for the system's logman.exe, which these machines lack. It does no tracing: it keeps
// the event-trace sessions that the collector creates, stops and deletes in the registry, where
// the collector reads them back.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

static class Logman
{
    // Boot-time sessions ("autosession\NAME"), as the system keeps them.
    const string AutologgerKey = @"SYSTEM\CurrentControlSet\Control\WMI\Autologger";
    // The stand-in's own record of the live sessions (-ets).
    const string RunningKey = @"SOFTWARE\LogmanStandIn\RunningSessions";
    // Mono's argument splitting drops the backslash of "autosession\NAME", so both forms are taken.
    const string AutoSessionPrefix = "autosession";

    static readonly string[] OptionsWithValue = { "-n", "-f", "-max", "-pf", "-o", "-bs", "-ft", "-b", "-e" };

    static int Main(string[] args)
    {
        try
        {
            Run(args);
            Console.WriteLine("The command completed successfully.");
            return 0;
        }
        catch (InvalidOperationException ex)
        {
            Console.Error.WriteLine("Error: " + ex.Message);
            return 1;
        }
    }

    static void Run(string[] args)
    {
        string verb = args.Length > 0 ? args[0] : "";
        int next;
        string name = null;
        if (verb == "create" && args.Length > 1 && args[1] == "trace")
        {
            next = 2;
        }
        else if ((verb == "stop" || verb == "delete") && args.Length > 1 && !args[1].StartsWith("-"))
        {
            name = args[1];
            next = 2;
        }
        else
        {
            throw new InvalidOperationException("Unknown verb or missing name: " + string.Join(" ", args));
        }

        bool ets = false;
        var options = new Dictionary<string, string>();
        for (int i = next; i < args.Length; i++)
        {
            if (args[i] == "-ets")
                ets = true;
            else if (args[i] == "--v")
                continue;
            else if (Array.IndexOf(OptionsWithValue, args[i]) >= 0 && i + 1 < args.Length)
                options[args[i]] = args[++i];
            else
                throw new InvalidOperationException("Unknown argument: " + args[i]);
        }

        if (verb == "create" && (!options.TryGetValue("-n", out name) || !options.ContainsKey("-o")))
            throw new InvalidOperationException("create trace needs -n and -o.");

        // A boot-time session goes without -ets, a live one with it.
        bool autoSession = name.StartsWith(AutoSessionPrefix, StringComparison.OrdinalIgnoreCase);
        if (autoSession == ets)
            throw new InvalidOperationException("Unknown session kind: " + name);

        string sessionKey = autoSession
            ? AutologgerKey + @"\" + name.Substring(AutoSessionPrefix.Length).TrimStart('\\')
            : RunningKey + @"\" + name;
        bool exists;
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(sessionKey))
            exists = key != null;

        if (verb == "create")
        {
            if (exists)
                throw new InvalidOperationException("Data Collector already exists: " + name);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(sessionKey))
                key.SetValue("FileName", options["-o"], RegistryValueKind.String);
            if (!autoSession)
                File.Create(options["-o"]).Dispose();
        }
        else
        {
            if (!exists)
                throw new InvalidOperationException("Data Collector Set was not found: " + name);
            Registry.LocalMachine.DeleteSubKeyTree(sessionKey);
        }
    }
}
