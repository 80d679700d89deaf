/*
 * Runs a copy of the built GetInstallPath.exe under mono against a registry made of folders in a
 * temporary directory, then checks the two-line result file and the log. The constructor sets up
 * the directory, each test builds keys with Register, calls Run, which waits for the process to
 * end, and reads results through Output. Dispose deletes the directory and everything in it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace GetInstallPath.Tests
{
    // Runs the built program under mono on a Mono registry laid out in a temporary folder.
    public class ProgramTests : IDisposable
    {
        const string Native = "SOFTWARE\\Priteno Systems, Inc.";
        const string Wow = "SOFTWARE\\WOW6432Node\\Priteno Systems, Inc.";

        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own random folder and
        /// registry.
        /// </summary>
        readonly string m_strDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProgramTests()
        {
            Directory.CreateDirectory(m_strDir);
            // The copy sits in the temporary folder, and the result and log files are read from
            // paths under that folder.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GetInstallPath.exe"), Path.Combine(m_strDir, "GetInstallPath.exe"));
        }

        public void Dispose() => Directory.Delete(m_strDir, true);

        // Mono stores a key lower-cased, one folder a key.
        string KeyPath(string strKey) => Path.Combine(m_strDir, "registry", "LocalMachine", strKey.ToLowerInvariant().Replace('\\', '/'));

        // Registers a version key: stored lower-cased, listed under its registered name.
        void Register(string strKey, string strSubKey, string strInstallDir = null)
        {
            string strPath = KeyPath(strKey);
            Directory.CreateDirectory(Path.Combine(strPath, strSubKey));
            string strInstall = Path.Combine(strPath, strSubKey.ToLowerInvariant(), "install");
            Directory.CreateDirectory(strInstall);
            // With no install directory the key has an install subkey but no InstallDir value,
            // which the skip test relies on.
            if (strInstallDir != null)
                File.WriteAllText(Path.Combine(strInstall, "values.xml"),
                    "<values><value name=\"InstallDir\" type=\"string\">" + strInstallDir + "</value></values>");
        }

        string Run()
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(m_strDir, "GetInstallPath.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // Points mono's registry at the temporary folder, so the program sees only the keys
            // the test registered.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(m_strDir, "registry");
            using (Process p = Process.Start(info))
            {
                // Reading all output before waiting keeps the child from blocking on a full pipe;
                // the wait is capped at sixty seconds.
                string strConsole = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                return strConsole;
            }
        }

        /// <summary>
        /// Lines hold the install directory first, then the version.
        /// </summary>
        string[] Output() => File.ReadAllLines(Path.Combine(m_strDir, "GetInstallPath.exe\\PDBInstallPath.txt"));

        [Fact]
        public void WritesNewestVersion()
        {
            // Versions are registered out of order, so the result comes from comparing them, not
            // from listing order.
            Register(Native, "PowerDB.v10.5", "C:\\PowerDB10");
            Register(Native, "PowerDB.v11.0", "C:\\PowerDB11");
            Register(Native, "PowerDB.v9.0", "C:\\PowerDB9");
            Run();
            Assert.Equal(new[] { "C:\\PowerDB11", "11.0" }, Output());
        }

        [Fact]
        public void FallsBackToWowKeyWhenNativeKeyIsAbsent()
        {
            Register(Wow, "PowerDB.v10.5", "C:\\PowerDB10");
            Run();
            Assert.Equal(new[] { "C:\\PowerDB10", "10.5" }, Output());
        }

        [Fact]
        public void WritesTwoEmptyLinesWhenNotInstalled()
        {
            Run();
            Assert.Equal(new[] { "", "" }, Output());
        }

        [Fact]
        public void LogsEachStepTimestampedAndAfresh()
        {
            string strLog = Path.Combine(m_strDir, "GetInstallPath.exe\\GetInstallPathLog.txt");
            // Seeds the log so the test can show that a run replaces it rather than appending.
            File.WriteAllText(strLog, "old run\n");
            Register(Native, "PowerDB.v10.5", "C:\\PowerDB10");
            string strConsole = Run();
            string[] rgstrLog = File.ReadAllLines(strLog);
            Assert.Contains("PowerDB version: 10.5", strConsole);
            Assert.DoesNotContain("old run", rgstrLog);
            // Every console line except the log path line has a log entry; the minus one drops the
            // empty piece after the final newline, so five console lines, one of them the path,
            // give four log lines.
            Assert.Equal(strConsole.Split('\n').Count(s => !s.StartsWith("Log file path: ")) - 1, rgstrLog.Length);
            foreach (string s in rgstrLog)
            {
                // A log line is a timestamp, a colon and two spaces, then the message that was
                // also printed to the console.
                int i = s.IndexOf(":  ");
                Assert.True(DateTime.TryParse(s.Substring(0, i), out _), s);
                Assert.Contains(s.Substring(i + 3), strConsole);
            }
        }

        [Fact]
        public void VersionsCompareAsFloats()
        {
            // As floats, 5.10 reads as 5.1, below 5.9, so 5.9 wins.
            Register(Native, "PowerDB.v5.10", "C:\\PowerDB510");
            Register(Native, "PowerDB.v5.9", "C:\\PowerDB59");
            Run();
            Assert.Equal(new[] { "C:\\PowerDB59", "5.9" }, Output());
        }

        [Fact]
        public void SkipsEmptyKeyAndKeysWithoutInstallDirAndNonNumericSuffixes()
        {
            // The native key exists but is empty, so the result comes from the WOW key.
            Directory.CreateDirectory(KeyPath(Native));
            Register(Wow, "PowerDB.v12.0");
            Register(Wow, "PowerDB.vBeta", "C:\\PowerDBBeta");
            Register(Wow, "PowerDB.v1.0", "C:\\PowerDB1");
            Run();
            Assert.Equal(new[] { "C:\\PowerDB1", "1.0" }, Output());
        }

        [Fact]
        public void KeepsNativeVersionOverHigherWowVersion()
        {
            // A native key that has a version is used even when the WOW key holds a higher one.
            Register(Native, "PowerDB.v10.5", "C:\\PowerDB10");
            Register(Wow, "PowerDB.v11.0", "C:\\PowerDB11");
            Run();
            Assert.Equal(new[] { "C:\\PowerDB10", "10.5" }, Output());
        }
    }
}
