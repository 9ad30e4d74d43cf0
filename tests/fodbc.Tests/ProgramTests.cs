/*
 * Runs the fodbc executable end to end under mono against a throwaway registry, then checks its
 * exit code, console output and the values.xml files it writes under the ODBC keys. Run copies
 * stubs/registry into a new temp directory on each call, so tests share only the static paths.
 * Value reads one named value back from a DSN key.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace fodbc.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Climbs five directories from the test output folder to the repository root, where stubs
        /// and src live, assuming the usual bin/&lt;config&gt;/&lt;framework&gt; layout.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        /// <summary>
        /// Relative location of the ODBC keys inside the copied registry tree; Run and Value join
        /// subkey names onto it.
        /// </summary>
        static readonly string OdbcDir = "LocalMachine/software/wow6432node/odbc/";

        // Starts fodbc.exe under mono with a fresh copy of stubs/registry as HKLM.
        static (int ExitCode, string Output, string Registry) Run(bool nativeClient, params string[] args)
        {
            string registry = Directory.CreateTempSubdirectory("fodbc").FullName;
            string stubs = Path.Combine(Root, "stubs/registry");
            foreach (string file in Directory.GetFiles(stubs, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(registry, Path.GetRelativePath(stubs, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // Removing the Native Client driver's key makes the registry look like a machine
            // without that driver, which FallsBackToSqlServerDriver depends on.
            if (!nativeClient)
                Directory.Delete(Path.Combine(registry, OdbcDir, "odbcinst.ini/sql server native client 10.0"), true);

            var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(Root, "src/fodbc/bin/Debug/net48/fodbc.exe"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            // Points Mono's registry emulation at the temp copy, so the tool's reads and writes go
            // there.
            start.Environment["MONO_REGISTRY_PATH"] = registry;
            using var process = Process.Start(start);
            // Reads all output before WaitForExit, so the child cannot block on a full output
            // pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, registry);
        }

        /// <summary>
        /// Single throws if the value is missing or appears twice, which fails the calling test.
        /// </summary>
        static string Value(string registry, string key, string name) =>
            XDocument.Load(Path.Combine(registry, OdbcDir, "odbc.ini", key, "values.xml")).Root
                .Elements("value").Single(v => (string)v.Attribute("name") == name).Value;

        [Fact]
        public void CreatesDsnWithNativeClient()
        {
            // No -T flag is passed, so Trusted_Connection is expected to be No.
            var run = Run(true, "-S", "db1", "-D", "crm", "-U", "sa", "-N", "CRM");

            Assert.Equal(0, run.ExitCode);
            Assert.Equal("SQL Server Native Client 10.0", Value(run.Registry, "odbc data sources", "CRM"));
            Assert.EndsWith("sqlncli10.dll", Value(run.Registry, "crm", "Driver"));
            Assert.Equal("db1", Value(run.Registry, "crm", "Server"));
            Assert.Equal("crm", Value(run.Registry, "crm", "Database"));
            Assert.Equal("sa", Value(run.Registry, "crm", "Lastuser"));
            Assert.Equal("No", Value(run.Registry, "crm", "Trusted_Connection"));
        }

        [Fact]
        public void FallsBackToSqlServerDriver()
        {
            // Here -T is passed, and Trusted_Connection is expected to be Yes.
            var run = Run(false, "-S", "db1", "-D", "crm", "-U", "sa", "-N", "CRM", "-T");

            Assert.Equal(0, run.ExitCode);
            Assert.Equal("SQL Server", Value(run.Registry, "odbc data sources", "CRM"));
            Assert.EndsWith("SQLSRV32.dll", Value(run.Registry, "crm", "Driver"));
            Assert.Equal("Yes", Value(run.Registry, "crm", "Trusted_Connection"));
        }

        /// <summary>
        /// In the third case -S is followed directly by -U, so no server is given. The empty
        /// message in the first case matches any output. No case may create odbc.ini.
        /// </summary>
        [Theory]
        [InlineData("", "-?")]
        [InlineData("Missing Username", "-S", "db1", "-D", "crm", "-N", "CRM")]
        [InlineData("Missing Server", "-S", "-U", "sa", "-D", "crm", "-N", "CRM")]
        public void PrintsUsage(string message, params string[] args)
        {
            var run = Run(true, args);

            Assert.Equal(0, run.ExitCode);
            Assert.Contains(message, run.Output);
            Assert.Contains("Usage:", run.Output);
            Assert.False(Directory.Exists(Path.Combine(run.Registry, OdbcDir, "odbc.ini")));
        }
    }
}
