// A caller's use of the business-logic and upload libraries.
using System;
using System.IO;
using System.Threading;
using Rem.BusinessLogic;
using Rem.InsightService;

static class Example
{
    /// <summary>
    /// Returns 0 when the chosen command succeeds and 1 on failure or on arguments it does not
    /// recognise, so the result can serve as the process exit code.
    /// </summary>
    static int Main(string[] args)
    {
        // With no arguments the empty string is switched on, and a known command with too few
        // arguments fails its when guard, so both cases reach the usage text.
        switch (args.Length > 0 ? args[0] : "")
        {
            case "start" when args.Length >= 3:
                // Level and size come from the optional fourth and fifth arguments and default to
                // 5 and 100. For example, start, a folder, a category and 3 give level 3 and size
                // 100. A level or size that is not a number makes short.Parse or int.Parse throw
                // FormatException, which Main does not catch.
                bool started = new PersistentCDFTracing(args[1], args.Length > 3 ? short.Parse(args[3]) : (short)5, args.Length > 4 ? int.Parse(args[4]) : 100, true)
                    .Start(PersistentCDFTracing.GetTraceCategoryFromString(args[2]));
                Console.WriteLine(started ? "Tracing started." : "Tracing failed to start; see IncidentLog.log in the temp folder.");
                return started ? 0 : 1;
            case "stop" when args.Length >= 2:
                // Stop takes no level or size on the command line, so the same defaults 5 and 100
                // are passed.
                bool stopped = new PersistentCDFTracing(args[1], 5, 100, true).Stop();
                Console.WriteLine(stopped ? "Tracing stopped." : "Tracing failed to stop; see IncidentLog.log in the temp folder.");
                return stopped ? 0 : 1;
            case "info":
                Info();
                return 0;
            case "upload" when args.Length >= 5:
                // The service-request argument is optional and becomes the empty string when it is
                // left out.
                return Upload(args[1], args[2], args[3], args[4], args.Length > 5 ? args[5] : "");
            default:
                Console.WriteLine("Usage: Example start <folder> <category> [level] [sizeMB] | stop <folder> | info | upload <url> <user> <password> <file> [sr]");
                return 1;
        }
    }

    static void Info()
    {
        Console.WriteLine("Client install path: " + ReceiverInfo.GetInstallPath());
        Console.WriteLine("Client version: " + ReceiverInfo.GetReceiverVersion());
        Console.WriteLine("Per-user install: " + ReceiverInfo.IsNonAdminInstall());

        ReceiverTrace trace = new ReceiverTrace(5);
        AuthManagerTraceSettings authManager = trace.GetAuthManagerTraceSettings();
        SSPTraceSettings selfService = trace.GetSSPTraceSettings();
        Console.WriteLine("Client tracing: " + trace.AppReceiverTrace);
        Console.WriteLine($"AuthManager tracing: {authManager.Tracing}, SDK: {authManager.SdkTracing}, mode: {authManager.LoggingMode}, folder: {authManager.TraceDir}");
        Console.WriteLine($"Self-service tracing: {selfService.Tracing}, auxiliary: {selfService.AuxTracing}, configuration: {selfService.TraceConfiguration}, folder: {selfService.TraceDir}");

        SystemInfo.OS os = SystemInfoWMI.GetOSInfo();
        SystemInfo.CPU cpu = SystemInfoWMI.GetProcessorInfo();
        Console.WriteLine($"OS: {os.Name} {os.Version}({os.Architecture})");
        Console.WriteLine($"Memory: {SystemInfoWMI.GetMemory()} bytes");
        Console.WriteLine($"CPU: {cpu.MainCPU}, {cpu.NumberOfCPUs} x {cpu.NumberOfCores} cores, {cpu.Speed} MHz, {cpu.DataWidth} bit");
        // A null screen list is replaced by an empty array, so the loop prints nothing instead of
        // throwing; the network list below gets the same treatment.
        foreach (SystemInfo.Screen screen in SystemInfoWMI.GetScreenInfo() ?? new SystemInfo.Screen[0])
            Console.WriteLine($"Screen: {screen.HorizontalResolution} x {screen.VerticalResolution}, {screen.BitsPerPixel} bits");
        foreach (SystemInfo.Network network in SystemInfoWMI.GetNetworkInfo() ?? new SystemInfo.Network[0])
            Console.WriteLine($"Network: {network.Name} ({network.Type}, {network.Description}), {network.Speed} Mbit/s, {network.Status}");
        foreach (SystemInfo.FileSystemInfo drive in SystemInfoWMI.GetFileSystemInfo())
            Console.WriteLine($"Drive: {drive.DriveLetter} {drive.FileSystem}");
    }

    static int Upload(string url, string userName, string password, string file, string sr)
    {
        TaasUser user = new TaasUser(url, userName, password);
        // Only the status decides whether the upload goes ahead: any value other than 200 stops
        // here, while agreed is printed but never checked.
        int status = user.IsLegalAgreed(out bool agreed, out string response);
        if (status != 200)
        {
            Console.WriteLine($"Sign-in failed: {status} {response}");
            return 1;
        }
        Console.WriteLine("Legal terms agreed: " + agreed);

        // The uploader is built from the signed-in user's cookies, so it is created only after the
        // status check above.
        TaasUploader uploader = new TaasUploader(user.GetAuthCookies(), url, userName);
        // Each branch below sets this. A file of exactly 10485760 bytes (10 × 1024 × 1024), or a
        // path that does not exist, takes the chunked branch instead of the compact one.
        bool uploaded;
        // Compact uploads take files under 10 MB.
        if (File.Exists(file) && new FileInfo(file).Length < 10485760)
        {
            uploaded = uploader.CompactUpload(file, "Example", "1.0", "Uploaded by the example", sr, out string txnId);
            Console.WriteLine(uploaded ? "Uploaded, transaction " + txnId : "Upload failed: " + uploader.ErrorMessage);
        }
        else
        {
            uploader.StartUpload(file, "Example", "1.0", "Uploaded by the example", sr);
            // The upload runs after StartUpload returns, and Status is polled every 200 ms.
            // Waiting goes on through RUNNING, ACCEPTED and ERROR and ends on any other status;
            // only COMPLETE counts as success.
            while (uploader.Status == UPLOADSTATUS.STATUS_RUNNING || uploader.Status == UPLOADSTATUS.STATUS_ACCEPTED || uploader.Status == UPLOADSTATUS.STATUS_ERROR)
                Thread.Sleep(200);
            uploaded = uploader.Status == UPLOADSTATUS.STATUS_COMPLETE;
            Console.WriteLine(uploaded ? "Uploaded." : $"Upload ended with {uploader.Status}: {uploader.ErrorMessage}");
        }
        return uploaded ? 0 : 1;
    }
}
