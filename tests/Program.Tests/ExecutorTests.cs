/*
 * Checks that deleteOldEntries prunes by retention. Two freshly written .bak.gz backups of the
 * sales job must be deleted with a retention of 0 and must stay with 7 or -1. A .zip of the same
 * job and an unrelated text file must stay in every case. Each case works in its own new temporary
 * folder, so cases never see each other's files.
 */
using System;
using System.IO;
using Xunit;

namespace MSBPM.Tests
{
    /// <summary>
    /// Pruning old backups before a new one.
    /// </summary>
    public class ExecutorTests
    {
        [Theory]
        [InlineData(0, true)]
        [InlineData(7, false)]
        [InlineData(-1, false)]
        public void RetentionDecidesWhatIsDeleted(int retention, bool deleted)
        {
            String root = TestPlaces.NewFolder();
            String[] backups = { "sales_1.bak.gz", "sales_2.bak.gz" };
            String[] others = { "sales_1.zip", "notes.txt" };
            foreach (String name in backups)
            {
                File.WriteAllText(Path.Combine(root, name), "old");
            }
            foreach (String name in others)
            {
                File.WriteAllText(Path.Combine(root, name), "other");
            }
            MSBPConfig config = new MSBPConfig(TestPlaces.Msbp, "sales", "DBNAME", root, "yyyyMMdd", retention, "GZIP");

            new Executor().deleteOldEntries(config);

            foreach (String name in backups)
            {
                Assert.Equal(!deleted, File.Exists(Path.Combine(root, name)));
            }
            foreach (String name in others)
            {
                Assert.True(File.Exists(Path.Combine(root, name)));
            }
        }
    }
}
