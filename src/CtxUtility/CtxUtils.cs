using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading.Tasks;

namespace CtxUtility
{
    /// <summary>
    /// Process, platform and privilege helpers shared by the collector and the business logic.
    /// </summary>
    public static class CtxUtils
    {
        public static bool IsAdministrator()
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        public static bool IsWinVistaOrHigher()
        {
            // Vista is 6.0, so any major version above 5 qualifies.
            return Environment.OSVersion.Version.Major > 5;
        }

        /// <summary>
        /// Runs a program without the shell. When waiting, returns "" for exit code 0, otherwise
        /// the error text, the output text or the exit code; a start failure gives its message.
        /// </summary>
        public static string LaunchProcess(string path, string arguments, bool waitForExit, bool hideWindow)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(path, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = hideWindow,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };

                Process process = Process.Start(startInfo);
                // Both streams are drained at once, so a program that fills one of them never blocks.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Task<string> error = process.StandardError.ReadToEndAsync();
                if (!waitForExit)
                    return string.Empty;

                using (process)
                {
                    process.WaitForExit();
                    if (process.ExitCode == 0)
                        return string.Empty;
                    if (!string.IsNullOrWhiteSpace(error.Result))
                        return error.Result.Trim();
                    if (!string.IsNullOrWhiteSpace(output.Result))
                        return output.Result.Trim();
                    return string.Format("{0} exited with code {1}.", path, process.ExitCode);
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
