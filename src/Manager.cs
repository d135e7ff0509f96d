/*
 * Runs every configuration in list order, each through old-backup pruning and then the backup
 * itself on one shared Executor.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MSBPM
{
    class Manager
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private List<MSBPConfig> configurations;
        private Executor executor = new Executor();

        public Manager(List<MSBPConfig> configurations)
        {
            this.configurations = configurations;
        }

        internal void Run()
        {
            foreach (MSBPConfig config in configurations)
            {
                String message = String.Format("Backing up: {0}",config);
                String messageOK = String.Format("Finished backing up: {0}", config);

                log.Info(message);
                System.Console.WriteLine(message);

                // Pruning runs before the backup, so the new archive is never counted, and it runs
                // even for invalid configurations, which backupDB then skips.
                executor.deleteOldEntries(config);
                executor.backupDB(config);

                log.Info(messageOK);
                System.Console.WriteLine(messageOK);
            }
        }
    }
}
