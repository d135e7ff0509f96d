using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

// Console output is captured by some tests, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MSBPM.Tests
{
    /// <summary>
    /// Places the tests need: temporary folders, the backup tool stand-in, the built program.
    /// </summary>
    static class TestPlaces
    {
        public static String Metadata(String key)
        {
            return typeof(TestPlaces).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;
        }

        public static String Msbp
        {
            get
            {
                return Path.GetFullPath(Path.Combine(Metadata("RepoRoot"), "stubs", "msbp"));
            }
        }

        public static String NewFolder()
        {
            String folder = Path.Combine(Path.GetTempPath(), "msbpm-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Copies the built program to a new folder, writes its app config there and runs it from
        /// that folder, as a scheduler would.
        /// </summary>
        public static ProgramResult RunProgram(Dictionary<String, String> settings)
        {
            String folder = NewFolder();
            String programDir = Path.GetFullPath(Metadata("ProgramDir"));
            foreach (String file in Directory.GetFiles(programDir, "*", SearchOption.AllDirectories))
            {
                String target = Path.Combine(folder, Path.GetRelativePath(programDir, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            new XElement("configuration", new XElement("appSettings",
                settings.Select(s => new XElement("add", new XAttribute("key", s.Key), new XAttribute("value", s.Value)))))
                .Save(Path.Combine(folder, "Program.dll.config"));

            ProcessStartInfo start = new ProcessStartInfo("dotnet", "Program.dll");
            start.WorkingDirectory = folder;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using (Process process = Process.Start(start))
            {
                System.Threading.Tasks.Task<String> error = process.StandardError.ReadToEndAsync();
                String output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(120000), "the program did not end");
                return new ProgramResult(process.ExitCode, output, error.Result);
            }
        }
    }

    class ProgramResult
    {
        public readonly int ExitCode;
        public readonly String Output;
        public readonly String Error;

        public ProgramResult(int exitCode, String output, String error)
        {
            ExitCode = exitCode;
            Output = output;
            Error = error;
        }
    }

    /// <summary>
    /// Starts the SQL Server stand-in from stubs/ on a free port, with the catalogue that ships
    /// beside it, and stops it at the end.
    /// </summary>
    public class SqlServerStandIn : IDisposable
    {
        public const String User = "msbpm";
        public const String Password = "secret";
        public readonly int Port;
        private Process server;

        public SqlServerStandIn()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            ProcessStartInfo start = new ProcessStartInfo("dotnet", String.Format("SqlServer.dll {0} {1} {2} catalogue.txt", Port, User, Password));
            start.WorkingDirectory = AppContext.BaseDirectory;
            start.RedirectStandardOutput = true;
            server = Process.Start(start);
            // The stand-in prints one line once it listens.
            server.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            server.Kill();
            server.Dispose();
        }
    }
}
