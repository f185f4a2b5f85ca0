/*
 * Exercises the converter end to end: each test writes gzip archives of access-log lines into a
 * fresh temporary folder, runs the built program there through dotnet, then checks the console
 * output, the exit status, the monthly log files it writes and which files remain. The constructor
 * and Dispose give each test its own folder and remove it afterwards. Entry builds one log line,
 * WriteArchive compresses lines into an archive, Run launches the program and asserts its exit
 * status, and Monthly reads a result file back as UTF-8.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace alogconv.Tests
{
    /// <summary>
    /// Runs the built alogconv.dll with dotnet in a fresh folder of .gz archives, as a user does.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance, and xUnit creates one instance per test, so tests never see
        /// each other's files.
        /// </summary>
        private readonly String folder = Path.Combine(Path.GetTempPath(), "alogconv-" + Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // Recursive delete also removes any monthly files or leftover archives the run
            // produced.
            Directory.Delete(folder, true);
        }

        private static String Entry(String host, String day, String request = "GET /index.html HTTP/1.1")
        {
            // The day argument fills the dd/Mon/yyyy slot while time and zone stay fixed, so tests
            // vary only host, date and request.
            return host + " - - [" + day + ":13:55:36 +0900] \"" + request + "\" 200 2326 \"http://ref.example/\" \"Mozilla/5.0\"\n";
        }

        private void WriteArchive(String name, params String[] lines)
        {
            using (FileStream file = File.Create(Path.Combine(folder, name)))
            using (GZipStream gzip = new GZipStream(file, CompressionMode.Compress))
            {
                // Lines are concatenated as given, so each must carry its own newline; UTF-8 keeps
                // non-ASCII requests byte-exact for comparison.
                byte[] bytes = Encoding.UTF8.GetBytes(String.Concat(lines));
                gzip.Write(bytes, 0, bytes.Length);
            }
        }

        private String Run(Boolean succeeds = true)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // No arguments are passed, so the program works on the working directory set above,
            // which is why the expected output names begin with ./.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "alogconv.dll"));
            using (Process process = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // redirected pipe.
                String output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Only success versus failure is checked, not a particular exit code.
                Assert.Equal(succeeds, process.ExitCode == 0);
                return output;
            }
        }

        private String Monthly(String name)
        {
            return Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(folder, name)));
        }

        [Fact]
        public void SortsArchivesIntoMonthlyFilesAndDeletesThem()
        {
            String a = Entry("192.0.2.1", "10/Oct/2015", "GET /caf\u00e9 HTTP/1.1");
            String b = Entry("192.0.2.1", "03/Nov/2015");
            String c = Entry("192.0.2.2", "31/Oct/2015");
            String d = Entry("192.0.2.2", "01/Nov/2015");
            // Archive 2 is written first, yet the expected output processes archive 1 first and
            // October holds a before c; the line from the third host appears in neither monthly
            // file.
            WriteArchive("access.log.2.gz", c, Entry("203.0.113.29", "20/Oct/2015"), d);
            WriteArchive("access.log.1.gz", a, b);

            String output = Run();

            Assert.Equal(new[] { "./access.log.1.gz processing...", "./access.log.1.gz finished.",
                                 "./access.log.2.gz processing...", "./access.log.2.gz finished." },
                         output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
            Assert.Equal(a + c, Monthly("15年10月.log"));
            Assert.Equal(b + d, Monthly("15年11月.log"));
            // Both archives are gone afterwards, and the Ordinal sort keeps the comparison
            // independent of directory listing order.
            Assert.Equal(new[] { "15年10月.log", "15年11月.log" },
                         Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void KeepsLinesOfDeletedArchivesWhenALaterArchiveFails()
        {
            String a = Entry("192.0.2.1", "10/Oct/2015");
            WriteArchive("access.log.1.gz", a);
            // Text under a .gz name makes decompression of the second archive fail.
            File.WriteAllText(Path.Combine(folder, "access.log.2.gz"), "not gzip data\n");

            Run(false);

            // The first archive is already deleted when the failure occurs, so its line must
            // survive in the monthly file.
            Assert.False(File.Exists(Path.Combine(folder, "access.log.1.gz")));
            Assert.Equal(a, Monthly("15年10月.log"));
        }

        [Fact]
        public void NamesEachMonthByTwoDigitYearAndMonth()
        {
            String[] months = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
            String[] lines = months.Select(m => Entry("192.0.2.1", "15/" + m + "/2009")).ToArray();
            WriteArchive("access.log.1.gz", lines);

            Run();

            for (int i = 0; i < 12; i++)
            {
                // Index i maps to month i + 1 padded to two digits, e.g. Jan 2009 gives
                // 09年01月.log.
                Assert.Equal(lines[i], Monthly(String.Format("09年{0:00}月.log", i + 1)));
            }
            Assert.Equal(12, Directory.GetFiles(folder).Length);
        }

        [Fact]
        public void SkipsShortLinesKeepsSizeEndedLinesAndLookalikeHosts()
        {
            String sizeEnded = "192.0.2.3 - - [02/Jan/2016:00:00:00 +0900] \"GET / HTTP/1.0\" 304 0\n";
            String lookalike = Entry("203.0.113.290", "03/Jan/2016");
            String after = Entry("192.0.2.4", "04/Jan/2016");
            // The three-field line is skipped, the line ending at the size field is kept, and a
            // host that only starts like the dropped one is kept.
            WriteArchive("access.log.1.gz", sizeEnded, "192.0.2.5 - -\n", after, lookalike);

            Run();

            Assert.Equal(sizeEnded + after + lookalike, Monthly("16年01月.log"));
        }

        [Fact]
        public void SecondRunAppendsToExistingMonthlyFile()
        {
            String first = Entry("192.0.2.1", "10/Oct/2015");
            String second = Entry("192.0.2.2", "11/Oct/2015");
            WriteArchive("access.log.1.gz", first);
            Run();
            // Reusing the archive name works because the first run deleted it.
            WriteArchive("access.log.1.gz", second);

            Run();

            // The second run appends to the existing monthly file rather than replacing it.
            Assert.Equal(first + second, Monthly("15年10月.log"));
        }
    }
}
