/*
 * Tests of the Taas client calls (sign-in, legal agreement, compact and chunked uploads,
 * cancelling) against a server process started from the output folder, plus the status rules of
 * DataPointCollection. TaasServerFixture starts one server per test class on a free loopback port,
 * with the account tester/secret and its own upload folder, and InsightServiceTests receives it as
 * a class fixture. Upload tests sign in through SignedIn to get auth cookies, then compare the
 * bytes the server stored with the file sent. Background uploads are polled through Status, with a
 * bounded number of sleeps.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Rem.InsightService;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The upload server stand-in, on a free port of 127.0.0.1, for the tests of one class.
    /// </summary>
    public sealed class TaasServerFixture : IDisposable
    {
        /// <summary>
        /// Base address of the running server, ending with a slash.
        /// </summary>
        public readonly string Url;
        /// <summary>
        /// The server stores uploads in this folder, and the tests read uploaded files back from it
        /// by name.
        /// </summary>
        public readonly string UploadFolder = Collector.NewFolder();
        private readonly Process mServer;

        public TaasServerFixture() : this(FreePort())
        {
        }

        internal TaasServerFixture(int port)
        {
            // The arguments are port, account name, password and upload folder; standard output is
            // redirected so that the next line can wait on it.
            mServer = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TaasServer.exe"),
                $"{port} tester secret \"{UploadFolder}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the server has written its first line, so the constructor returns only
            // after that.
            mServer.StandardOutput.ReadLine();
            Url = $"http://127.0.0.1:{port}/";
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose an unused port. The listener is then stopped so
        /// that the server can bind that port next.
        /// </summary>
        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            mServer.Kill();
            mServer.Dispose();
        }
    }

    /// <summary>
    /// xUnit passes the same fixture to every test of this class, so they share one server and
    /// upload folder.
    /// </summary>
    public class InsightServiceTests : IClassFixture<TaasServerFixture>
    {
        private readonly TaasServerFixture mServer;

        public InsightServiceTests(TaasServerFixture server)
        {
            mServer = server;
        }

        /// <summary>
        /// The first request signs in, and it must return 200 before the user's cookies are used
        /// for uploads.
        /// </summary>
        private TaasUser SignedIn()
        {
            TaasUser user = new TaasUser(mServer.Url, "tester", "secret");
            Assert.Equal(200, user.IsLegalAgreed(out bool _, out string _));
            return user;
        }

        private static string NewFile(int size)
        {
            byte[] data = new byte[size];
            // Seeding Random with the size makes the content depend only on the size. Each file
            // gets its own new folder, so files of the same name never collide.
            new Random(size).NextBytes(data);
            string path = Path.Combine(Collector.NewFolder(), "upload-" + size + ".bin");
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void LegalTermsAreReadAndAgreed()
        {
            TaasUser user = new TaasUser(mServer.Url, "tester", "secret");
            Assert.Contains("diagnose", user.HtmlLegalTerms);

            // Agreement starts as false and then follows each SetLegalAgreed call.
            Assert.Equal(200, user.IsLegalAgreed(out bool agreed, out string _));
            Assert.False(agreed);
            Assert.Equal(200, user.SetLegalAgreed(true, "text", out string _));
            user.IsLegalAgreed(out agreed, out string _);
            Assert.True(agreed);

            user.SetLegalAgreed(false, "text", out string _);
            user.IsLegalAgreed(out agreed, out string _);
            Assert.False(agreed);
        }

        [Fact]
        public void AWrongPasswordIsRefused()
        {
            TaasUser user = new TaasUser(mServer.Url, "tester", "wrong");
            // A refused sign-in returns 401 and leaves agreed false.
            Assert.Equal(401, user.IsLegalAgreed(out bool agreed, out string _));
            Assert.False(agreed);
        }

        [Fact]
        public void SignInIsTriedAgainAfterAFailedFirstRequest()
        {
            int port = TaasServerFixture.FreePort();
            TaasUser user = new TaasUser($"http://127.0.0.1:{port}/", "tester", "secret");
            // Nothing listens on the probed port yet, so this request fails. Once a server is
            // started on that port, the same TaasUser succeeds, which shows a failed sign-in is
            // tried again on the next request.
            Assert.NotEqual(200, user.IsLegalAgreed(out bool _, out string _));

            using (new TaasServerFixture(port))
                Assert.Equal(200, user.IsLegalAgreed(out bool _, out string _));
        }

        [Fact]
        public void CompactUploadStoresTheFile()
        {
            TaasUploader uploader = new TaasUploader(SignedIn().GetAuthCookies(), mServer.Url);
            string file = NewFile(5000);

            Assert.True(uploader.CompactUpload(file, "Product", "1.0", "logs & traces", "SR1", out string txnId));
            // 36 characters is the length of a hyphenated GUID string.
            Assert.Equal(36, txnId.Length);
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(mServer.UploadFolder, Path.GetFileName(file))));

            // A missing file returns false and sets this message.
            Assert.False(uploader.CompactUpload(file + ".missing", "Product", "1.0", "", "SR1", out txnId));
            Assert.Equal("File doesn't exist.", uploader.ErrorMessage);
        }

        [Fact]
        public void StartUploadSendsTheFileInChunks()
        {
            TaasUploader uploader = new TaasUploader(SignedIn().GetAuthCookies(), mServer.Url);
            // 3 * 262144 + 1000 = 787432 bytes, not a multiple of 262144, so the last piece is
            // partial.
            string file = NewFile(3 * 262144 + 1000);

            uploader.StartUpload(file, "Product", "1.0", "a description", "SR1");
            // Polls every 100 ms for at most 300 rounds, about 30 seconds, and stops early on
            // either final state.
            for (int i = 0; i < 300 && uploader.Status != UPLOADSTATUS.STATUS_COMPLETE && uploader.Status != UPLOADSTATUS.STATUS_FATAL; i++)
                Thread.Sleep(100);

            Assert.Equal(UPLOADSTATUS.STATUS_COMPLETE, uploader.Status);
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(mServer.UploadFolder, Path.GetFileName(file))));
        }

        [Fact]
        public void StopUploadCancelsARunningUpload()
        {
            TaasUploader uploader = new TaasUploader(SignedIn().GetAuthCookies(), mServer.Url);

            // 20 * 262144 = 5242880 bytes, so the upload is still running when it is stopped.
            uploader.StartUpload(NewFile(20 * 262144), "Product", "1.0", "a description", "SR1");
            // Progress is -1 until the first chunk is on its way, so the next ones follow the stop.
            for (int i = 0; i < 10000 && uploader.Progress < 0; i++)
                Thread.Sleep(1);
            uploader.StopUpload();
            // Waits up to about 10 seconds for the cancel to show.
            for (int i = 0; i < 100 && uploader.Status != UPLOADSTATUS.STATUS_CANCELLED; i++)
                Thread.Sleep(100);
            // Chunks still on their way when the upload was cancelled fail after it.
            Thread.Sleep(2000);

            // This is checked after the extra wait, so a late failing chunk must not have replaced
            // the cancelled status.
            Assert.Equal(UPLOADSTATUS.STATUS_CANCELLED, uploader.Status);
        }

        [Fact]
        public void StartUploadWithoutSignInFails()
        {
            // An empty cookie container means no sign-in, so the upload must end as fatal rather
            // than stay running.
            TaasUploader uploader = new TaasUploader(new CookieContainer(), mServer.Url);

            uploader.StartUpload(NewFile(1000), "Product", "1.0", "a description", "SR1");
            for (int i = 0; i < 100 && uploader.Status == UPLOADSTATUS.STATUS_RUNNING; i++)
                Thread.Sleep(100);

            Assert.Equal(UPLOADSTATUS.STATUS_FATAL, uploader.Status);
        }
    }

    public class DataPointCollectionTests
    {
        [Fact]
        public void SetErrorFinishesAStartedStepOnly()
        {
            // A step that has not started ignores SetError: its status stays N/A and no message is
            // kept.
            DataPointCollection step = new DataPointCollection();
            step.SetError("too early");
            Assert.Equal(("N/A", null), (step.Status, step.ErrorMsg));

            // Start with a path marks the step OK and records the path.
            step.Start("Logs");
            Assert.Equal(("OK", "Logs"), (step.Status, step.DataPath));
            step.SetError("failed");
            Assert.Equal(("ERROR", "failed"), (step.Status, step.ErrorMsg));
            // Only the first error is kept, so a second SetError leaves "failed".
            step.SetError("again");
            Assert.Equal("failed", step.ErrorMsg);

            step.Reset();
            Assert.Equal("N/A", step.Status);
        }

        [Fact]
        public void ResetOfARunningStepLetsStartRestartIt()
        {
            DataPointCollection step = new DataPointCollection("Logs", true);
            // Reset returns the step to N/A, and the parameterless Start makes it OK again.
            step.Reset();
            Assert.Equal("N/A", step.Status);
            step.Start();
            Assert.Equal("OK", step.Status);
        }
    }
}
