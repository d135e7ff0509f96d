/*
 * Checks how MSBPConfig builds one backup plan from its constructor arguments. DBNAME and DATE in
 * the naming and destination become the database name and today's date in the given format, and
 * the destination folder is made at once. The compression picks both the file extension and the
 * msbp command line. A destination that cannot be made marks the config invalid and keeps Manager
 * from starting the tool for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace MSBPM.Tests
{
    /// <summary>
    /// Planning one backup.
    /// </summary>
    public class MSBPConfigTests
    {
        [Fact]
        public void PlaceholdersAreReplacedAndTheFolderIsCreated()
        {
            String root = TestPlaces.NewFolder();
            String today = DateTime.Now.ToString("yyyyMMdd");

            MSBPConfig config = new MSBPConfig(TestPlaces.Msbp, "sales", "DBNAME_DATE", Path.Combine(root, "DBNAME", "DATE"), "yyyyMMdd", 7, "GZIP");

            String folder = Path.Combine(root, "sales", today);
            Assert.Equal(folder, config.Destination);
            Assert.True(Directory.Exists(folder));
            Assert.Equal(String.Format("sales using GZIP in {0}", Path.Combine(folder, "sales_" + today + ".bak.gz")), config.ToString());
        }

        /// <summary>
        /// An unknown compression such as LZMA is expected to fall back to GZIP, in both the
        /// extension and the command line.
        /// </summary>
        [Theory]
        [InlineData("ZIP64", "zip", "backup [sales] ZIP64(filename=sales.bak) file:///{0}.zip ")]
        [InlineData("GZIP", "bak.gz", "backup [sales] GZIP file:///{0}.bak.gz ")]
        [InlineData("BZIP2", "bak.bz2", "backup [sales] BZIP2 file:///{0}.bak.bz2 ")]
        [InlineData("LZMA", "bak.gz", "backup [sales] GZIP file:///{0}.bak.gz ")]
        public void CompressionGivesExtensionAndCommandLine(String compression, String extension, String commandLine)
        {
            String root = TestPlaces.NewFolder();

            MSBPConfig config = new MSBPConfig(TestPlaces.Msbp, "sales", "DBNAME", root, "yyyyMMdd", 7, compression);

            Assert.Equal(extension, config.Extension);
            Assert.Equal(String.Format(commandLine, Path.Combine(root, "sales")), config.MsbpCommandLine);
        }

        [Fact]
        public void FolderThatCannotBeMadeSkipsTheBackup()
        {
            String root = TestPlaces.NewFolder();
            File.WriteAllText(Path.Combine(root, "taken"), "");
            // A tool that leaves a mark when it is started.
            String tool = Path.Combine(root, "tool");
            File.WriteAllText(tool, "#!/bin/sh\ntouch \"$(dirname \"$0\")/started\"\n");
            File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            // Because taken is a plain file, the folder taken/sales cannot be created, which is
            // the case under test.
            MSBPConfig config = new MSBPConfig(tool, "sales", "DBNAME", Path.Combine(root, "taken", "DBNAME"), "yyyyMMdd", 7, "GZIP");
            new Manager(new List<MSBPConfig> { config }).Run();

            Assert.True(config.Invalid);
            // The missing started mark shows that the tool was never run for the invalid config.
            Assert.False(File.Exists(Path.Combine(root, "started")));
        }
    }
}
