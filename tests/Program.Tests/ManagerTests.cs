using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace MSBPM.Tests
{
    /// <summary>
    /// Running the backup tool stand-in for each job and relaying what it prints.
    /// </summary>
    public class ManagerTests
    {
        private static String RunCapturingConsole(List<MSBPConfig> configurations, out String errors)
        {
            TextWriter output = Console.Out;
            TextWriter error = Console.Error;
            StringWriter capturedOutput = new StringWriter();
            StringWriter capturedError = new StringWriter();
            // The synchronized wrappers keep each write whole if writes come from more than one
            // thread.
            Console.SetOut(TextWriter.Synchronized(capturedOutput));
            Console.SetError(TextWriter.Synchronized(capturedError));
            try
            {
                new Manager(configurations).Run();
            }
            finally
            {
                Console.SetOut(output);
                Console.SetError(error);
            }
            errors = capturedError.ToString();
            return capturedOutput.ToString();
        }

        [Fact]
        public void EachJobWritesItsBackup()
        {
            String root = TestPlaces.NewFolder();
            // Retention -1 deletes nothing. DBNAME in the destination gives each job its own
            // folder, such as root/sales for the first job.
            MSBPConfig gzip = new MSBPConfig(TestPlaces.Msbp, "sales", "DBNAME", Path.Combine(root, "DBNAME"), "yyyyMMdd", -1, "GZIP");
            MSBPConfig zip = new MSBPConfig(TestPlaces.Msbp, "archive", "DBNAME", Path.Combine(root, "DBNAME"), "yyyyMMdd", -1, "ZIP64");

            String errors;
            String output = RunCapturingConsole(new List<MSBPConfig> { gzip, zip }, out errors);

            byte[] gzipFile = File.ReadAllBytes(Path.Combine(root, "sales", "sales.bak.gz"));
            // 0x1F 0x8B is the gzip magic number, so the file must be real gzip output.
            Assert.Equal(new byte[] { 0x1F, 0x8B }, new byte[] { gzipFile[0], gzipFile[1] });
            using (ZipArchive archive = ZipFile.OpenRead(Path.Combine(root, "archive", "archive.zip")))
            {
                Assert.Equal("archive.bak", Assert.Single(archive.Entries).FullName);
            }
            Assert.Contains(String.Format("msbp: wrote GZIP backup of [sales] to {0}", Path.Combine(root, "sales", "sales.bak.gz")), output);
            Assert.Contains("Finished backing up: archive using ZIP64", output);
            // An empty error stream shows that neither job reported a problem.
            Assert.Equal("", errors);
        }

        [Fact]
        public void ToolErrorsAreRelayedAndTheRunGoesOn()
        {
            String root = TestPlaces.NewFolder();
            MSBPConfig failing = new MSBPConfig(TestPlaces.Msbp, "sales", "DBNAME", Path.Combine(root, "DBNAME"), "yyyyMMdd", -1, "GZIP");
            MSBPConfig next = new MSBPConfig(TestPlaces.Msbp, "archive", "DBNAME", Path.Combine(root, "DBNAME"), "yyyyMMdd", -1, "BZIP2");
            // Removing the sales folder that the config made leaves msbp nowhere to write, so the
            // first job fails while the second must still run and finish.
            Directory.Delete(Path.Combine(root, "sales"));

            String errors;
            String output = RunCapturingConsole(new List<MSBPConfig> { failing, next }, out errors);

            Assert.Contains(String.Format("msbp: cannot write {0}", Path.Combine(root, "sales", "sales.bak.gz")), errors);
            Assert.True(File.Exists(Path.Combine(root, "archive", "archive.bak.bz2")));
            Assert.Contains("Finished backing up: archive using BZIP2", output);
        }
    }
}
