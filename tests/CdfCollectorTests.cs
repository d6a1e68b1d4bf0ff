/*
 * Exercises the trace collector in two ways. Four tests run CdfCollector.exe through the Collector
 * helper with start and stop switches and check the text it returns and the session record left
 * behind. Three call CdfTracer directly to read a CTL provider list, write a module definition
 * file and look up a registered trace job. Tests that register sessions use fresh names built from
 * new GUIDs, so runs do not collide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CdfCollector;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Test classes in the same xUnit collection run one after another rather than in parallel,
    /// which keeps the registry and session state these tests touch from interleaving.
    /// </summary>
    [Collection("Trace sessions")]
    public class CdfCollectorTests
    {
        const string Provider = "5edb4c4e-e68c-4a52-b59f-0ee15641544b";

        static string WriteCtl(string dir, string text)
        {
            string path = Path.Combine(dir, "providers.ctl");
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void StartRegistersTheSessionAndStopRemovesIt()
        {
            string dir = Collector.NewFolder();
            string ctl = WriteCtl(dir, "{" + Provider + "} Provider\n");
            string output = Path.Combine(dir, "trace.etl");
            string session = "CollectorTest-" + Guid.NewGuid().ToString("N");

            Assert.Equal("", Collector.Launch("CdfCollector.exe", $"/start /session:{session} /level:4 /size:10 /output:\"{output}\" /ctl:\"{ctl}\""));
            Assert.Equal(output, Collector.RegisteredSession(session));

            Assert.Equal("", Collector.Launch("CdfCollector.exe", "/stop /session:" + session));
            Assert.Null(Collector.RegisteredSession(session));
        }

        [Fact]
        public void StopOfAnUnknownSessionFails()
        {
            Assert.Contains("doesn't exist", Collector.Launch("CdfCollector.exe", "/stop /session:NoSuchSession-" + Guid.NewGuid().ToString("N")));
        }

        [Fact]
        public void MissingArgumentsFail()
        {
            Assert.Contains("Invalid parameters", Collector.Launch("CdfCollector.exe", "/start /session:Any /output:/tmp/any.etl"));
            Assert.StartsWith("Usage:", Collector.Launch("CdfCollector.exe", ""));
        }

        [Fact]
        public void StartWithoutProvidersFails()
        {
            string dir = Collector.NewFolder();
            string ctl = WriteCtl(dir, "GUID Name\n");
            string session = "CollectorTest-" + Guid.NewGuid().ToString("N");

            // Uses the space-separated "/session value" and "/level value" switch forms. The CTL
            // holds only a header line, so no provider is found, the run reports a count of 0, and
            // no session may be left registered.
            Assert.Contains("is 0", Collector.Launch("CdfCollector.exe", $"/start /session {session} /level 3 /output:\"{dir}/trace.etl\" /ctl:\"{ctl}\""));
            Assert.Null(Collector.RegisteredSession(session));
        }

        [Fact]
        public void ReadCtxCtlFileNamesEachProviderOnce()
        {
            string dir = Collector.NewFolder();
            // The header line is skipped. "My   Provider" after a tab and "My Provider" after a
            // space both map to one key with single spaces, and a line with only a GUID is keyed
            // by the GUID text, so two entries result.
            string ctl = WriteCtl(dir, "GUID Name\n{" + Provider + "}\tMy   Provider\n{" + Provider + "} My Provider\n9a6ed9b6-9876-4a6c-b7f1-f1151dad222c\n");

            Dictionary<string, Guid> providers = new CdfTracer(null, null, ctl).ReadCtxCtlFile();

            Assert.Equal(2, providers.Count);
            Assert.Equal(new Guid(Provider), providers["My Provider"]);
            Assert.Equal(new Guid("9a6ed9b6-9876-4a6c-b7f1-f1151dad222c"), providers["9a6ed9b6-9876-4a6c-b7f1-f1151dad222c"]);
        }

        [Fact]
        public void CreateModuleDefFileWritesOneLineAProvider()
        {
            var tracer = new CdfTracer("/tmp/trace.etl", "Any", null, 3, 10);

            string file = tracer.CreateModuleDefFile(new Dictionary<string, Guid> { { "My Provider", new Guid(Provider) } });

            // The 3 given to the constructor ends the line, after the GUID in braces and the flags
            // column.
            Assert.Equal(new[] { "{" + Provider + "}\t0xfffffff\t3" }, File.ReadAllLines(file));
            File.Delete(file);
        }

        [Fact]
        public void TraceJobExistsIgnoresCase()
        {
            string session = "CollectorTest-" + Guid.NewGuid().ToString("N");
            string key = @"SYSTEM\CurrentControlSet\Control\WMI\Autologger\" + session;
            using (RegistryKey created = Registry.LocalMachine.CreateSubKey(key))
                created.SetValue("FileName", "/tmp/job.etl");
            try
            {
                Assert.True(new CdfTracer(session.ToUpperInvariant()).TraceJobExists(session.ToUpperInvariant(), out string file));
                Assert.Equal("/tmp/job.etl", file);
                Assert.False(new CdfTracer("Other").TraceJobExists("Other-" + session));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(key);
            }
        }
    }
}
