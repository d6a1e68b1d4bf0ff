/*
 * Tests of RemUtility's version comparison, space trimming, GUID parsing, time zone text,
 * directory creation and copying, and Program Files log paths, plus the formatting rule of
 * IncidentLog. Tests that change environment variables restore them in finally, since the
 * variables are shared by the whole process.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Logging;
using Rem.BusinessLogic;
using Xunit;

namespace Tests
{
    public class RemUtilityTests
    {
        [Fact]
        public void CompareVersionComparesNumericParts()
        {
            // Parts compare as numbers: 10 is greater than 9, though as text "10" sorts before
            // "9".
            Assert.Equal(1, RemUtility.CompareVersion("1.0.10", "1.0.9"));
            Assert.Equal(-1, RemUtility.CompareVersion("1.0.9", "1.0.10"));
            Assert.Equal(0, RemUtility.CompareVersion("2.1", "2.1"));
        }

        [Fact]
        public void TrimCollapsesRunsOfSpacesAndKeepsTheEnds()
        {
            // Each run of spaces becomes one space, including at the ends, so " a    b  " gives "
            // a b "; null gives "".
            Assert.Equal(" a b ", RemUtility.Trim(" a    b  "));
            Assert.Equal("", RemUtility.Trim(null));
        }

        [Fact]
        public void ParseGuidTakesTheCommaFormAndGivesEmptyForBadText()
        {
            // Braced groups separated by commas parse to the same GUID as the hyphenated form;
            // unparseable text gives Guid.Empty instead of an exception.
            Assert.Equal(new Guid("5EDB4C4E-E68C-4A52-B59F-0EE15641544B"), RemUtility.ParseGuid("{5EDB4C4E,E68C,4A52,B59F,0EE15641544B}"));
            Assert.Equal(Guid.Empty, RemUtility.ParseGuid("not a guid"));
        }

        [Fact]
        public void GetTimeZoneGivesTheStandardOffset()
        {
            string zone = RemUtility.GetTimeZone();
            // The text is "UTC" alone or followed by a signed hh:mm offset. It is bare "UTC"
            // exactly when the standard offset is zero; daylight saving is not counted.
            Assert.Matches(new Regex(@"^UTC([+-]\d\d:\d\d)?$"), zone);
            Assert.Equal(TimeZoneInfo.Local.BaseUtcOffset == TimeSpan.Zero, zone == "UTC");
        }

        [Fact]
        public void CreateDirectoryAndCopyDirectoryCopyTheWholeTree()
        {
            string root = Path.Combine(Path.GetTempPath(), "RemUtilityTests-" + Guid.NewGuid());
            string source = Path.Combine(root, "source", "sub");
            // CreateDirectory makes missing parents, and it returns true again when the folder
            // already exists.
            Assert.True(RemUtility.CreateDirectory(source));
            Assert.True(RemUtility.CreateDirectory(source));
            File.WriteAllText(Path.Combine(source, "a.txt"), "a");
            File.WriteAllText(Path.Combine(root, "source", "b.txt"), "b");
            // b.txt is read-only in the source, and its copy must come out with Normal attributes.
            File.SetAttributes(Path.Combine(root, "source", "b.txt"), FileAttributes.ReadOnly);
            string target = Path.Combine(root, "target");
            Directory.CreateDirectory(target);

            // The target exists before the copy, and subfolders are copied recursively.
            RemUtility.CopyDirectory(Path.Combine(root, "source"), target);

            Assert.Equal("a", File.ReadAllText(Path.Combine(target, "sub", "a.txt")));
            Assert.Equal(FileAttributes.Normal, File.GetAttributes(Path.Combine(target, "b.txt")));
            Directory.Delete(root, true);
        }

        [Fact]
        public void GetProgramFilesLogPathsListsOnlySetRoots()
        {
            string saved = Environment.GetEnvironmentVariable("ProgramW6432");
            try
            {
                // Without ProgramW6432, only the x86 Program Files folder can contribute, and only
                // when the system reports one.
                Environment.SetEnvironmentVariable("ProgramW6432", null);
                int withoutRoot = RemUtility.GetProgramFilesLogPaths().Count;
                string x86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                Assert.Equal(string.IsNullOrEmpty(x86) ? 0 : 1, withoutRoot);

                // The same folder as the x86 root, where there is one, is listed once.
                string root = string.IsNullOrEmpty(x86) ? "/opt/programs" : x86;
                // Setting ProgramW6432 to the x86 folder makes both roots equal. The single entry
                // left carries the x64 label and the Logs folder under the client's folder.
                Environment.SetEnvironmentVariable("ProgramW6432", root);
                var paths = RemUtility.GetProgramFilesLogPaths();
                Assert.Single(paths);
                Assert.Equal((Path.Combine(root, "Obrotro", "Logs"), "x64"), paths[0]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("ProgramW6432", saved);
            }
        }

        [Fact]
        public void IncidentLogFormatsOnlyWithArguments()
        {
            string marker = Guid.NewGuid().ToString();
            // Without arguments the message is written as given, braces included; with arguments,
            // {0} is filled in.
            IncidentLog.AddInfo("Tests", marker + " {not a format}");
            IncidentLog.AddError("Tests", marker + " value {0}", 42);

            // Other tests log meanwhile, so the file is read without locking them out.
            string log;
            using (var reader = new StreamReader(new FileStream(Path.Combine(Path.GetTempPath(), "IncidentLog.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                log = reader.ReadToEnd();
            // The GUID marker picks this test's lines out of a shared log. \r is trimmed for CRLF
            // endings, and the INFO line comes first because it was written first.
            string[] lines = log.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Contains(marker)).ToArray();
            Assert.EndsWith("INFO\tTests\t" + marker + " {not a format}", lines[0]);
            Assert.EndsWith("ERROR\tTests\t" + marker + " value 42", lines[1]);
        }
    }
}
