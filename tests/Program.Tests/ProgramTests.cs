using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace MSBPM.Tests
{
    /// <summary>
    /// The built program run as a process with its own app config.
    /// </summary>
    public class ProgramTests : IClassFixture<SqlServerStandIn>
    {
        private SqlServerStandIn server;

        public ProgramTests(SqlServerStandIn server)
        {
            this.server = server;
        }

        private Dictionary<String, String> Settings(String password)
        {
            Dictionary<String, String> settings = new Dictionary<String, String>();
            settings["MSBPLocation"] = TestPlaces.Msbp;
            settings["DBHost"] = String.Format("127.0.0.1,{0}", server.Port);
            settings["DBUser"] = SqlServerStandIn.User;
            settings["DBPass"] = password;
            settings["DatabaseConfigCount"] = "0";
            return settings;
        }

        /// <summary>
        /// Keys end in the entry number. The tests number entries from 1 up to DatabaseConfigCount.
        /// </summary>
        private static void AddEntry(Dictionary<String, String> settings, int i, String model, String naming, String destination, String retention)
        {
            settings["DatabaseModelName" + i] = model;
            settings["DatabaseBackupNaming" + i] = naming;
            settings["DatabaseBackupDestination" + i] = destination;
            settings["DatabaseBackupDateFormat" + i] = "yyyyMMdd";
            settings["DatabaseBackupRetention" + i] = retention;
            settings["DatabaseBackupCompression" + i] = "GZIP";
        }

        /// <summary>
        /// A tool path that does not exist and a count that is not a number must each be reported
        /// by setting name.
        /// </summary>
        [Theory]
        [InlineData("MSBPLocation", "/nonexistent/msbp")]
        [InlineData("DatabaseConfigCount", "two")]
        public void BadSettingStopsTheStart(String key, String value)
        {
            Dictionary<String, String> settings = Settings(SqlServerStandIn.Password);
            settings[key] = value;

            ProgramResult result = TestPlaces.RunProgram(settings);

            // Empty standard output, checked below, shows that the program stopped before starting
            // any job.
            Assert.Equal(255, result.ExitCode);
            Assert.Contains(String.Format("Parameter {0} has a problem. Bailing out...", key), result.Error);
            Assert.Equal("", result.Output);
        }

        [Fact]
        public void RefusedLoginStopsTheStart()
        {
            ProgramResult result = TestPlaces.RunProgram(Settings("wrong"));

            Assert.Equal(255, result.ExitCode);
            Assert.Contains("Database connection has a problem.", result.Error);
        }

        [Fact]
        public void EachEntrySelectsItsDatabases()
        {
            String backups = TestPlaces.NewFolder();
            Dictionary<String, String> settings = Settings(SqlServerStandIn.Password);
            // The MSBPM_ names select groups of databases, while archive names a single database.
            // Each entry gets its own naming prefix, so the output shows which entry chose which
            // database.
            String[] entries = { "MSBPM_ALL_DBS", "MSBPM_SYSTEM_ONLY", "MSBPM_NON_SYSTEM_ONLY", "MSBPM_ONLINE_ONLY", "archive" };
            settings["DatabaseConfigCount"] = entries.Length.ToString();
            for (int i = 1; i <= entries.Length; ++i)
            {
                AddEntry(settings, i, entries[i - 1], String.Format("entry{0}_DBNAME", i), Path.Combine(backups, "DBNAME"), "-1");
            }

            ProgramResult result = TestPlaces.RunProgram(settings);

            Assert.Equal(0, result.ExitCode);
            // Order matters here: entries come in turn, and within an entry master, model and msdb
            // come before the user databases. No entry may pick tempdb, MSBPM_ALL_DBS included.
            String[] expected =
            {
                "entry1_master", "entry1_model", "entry1_msdb", "entry1_sales", "entry1_archive",
                "entry2_master", "entry2_model", "entry2_msdb",
                "entry3_sales", "entry3_archive",
                "entry4_master", "entry4_model", "entry4_msdb", "entry4_sales",
                "entry5_archive",
            };
            // Each Backing up line ends with the backup path. Its file name without .bak.gz is the
            // naming result, such as entry1_master.
            String[] backedUp = result.Output.Split('\n')
                .Where(line => line.StartsWith("Backing up: "))
                .Select(line => Path.GetFileName(line.Trim()).Replace(".bak.gz", ""))
                .ToArray();
            Assert.Equal(expected, backedUp);
            Assert.DoesNotContain("tempdb", result.Output);
        }

        [Fact]
        public void FailedRunEndsWithAnErrorCode()
        {
            String backups = TestPlaces.NewFolder();
            File.WriteAllText(Path.Combine(backups, "old.bak.gz"), "old");
            Dictionary<String, String> settings = Settings(SqlServerStandIn.Password);
            settings["DatabaseConfigCount"] = "1";
            // A retention past the last date there is: checking the old backup throws.
            AddEntry(settings, 1, "sales", "DBNAME", backups, "3000000");

            ProgramResult result = TestPlaces.RunProgram(settings);

            // Only the exit code is checked: the failure inside the job must still turn into 255.
            Assert.Equal(255, result.ExitCode);
        }
    }
}
