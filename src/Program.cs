/*
 * Drives one backup run from application settings: it validates the executable path, connects to
 * the master database, lists the server's databases and builds configurations from numbered
 * settings groups before handing the list to Manager. Numbered keys such as DatabaseModelName1
 * through DatabaseModelNameN are read for N taken from DatabaseConfigCount, and a special model
 * name expands one group into one configuration per matching database. Each MSBPConfig creates its
 * destination folders as it is built, so all folders exist before the first backup starts.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Reflection;
using System.IO;
using System.Configuration;

namespace MSBPM
{
    class Program
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        static void Main(string[] args)
        {
            // Logging is configured first so that every later failure, including the early exits,
            // reaches the configured appenders.
            log4net.Config.XmlConfigurator.Configure(new System.IO.FileInfo("LogConfig.xml"));
            String MSBPLocationName = "MSBPLocation";
            String dbHost = "DBHost";
            String dbUser = "DBUser";
            String dbPass = "DBPass";
            String databaseConfigCount = "DatabaseConfigCount";

            String msbpLocation = ConfigurationManager.AppSettings[MSBPLocationName];
            
            if (!ParameterValidator.validateFileParameter(msbpLocation))
            {
                String errm = String.Format("Parameter {0} has a problem. Bailing out...", MSBPLocationName);
                Console.Error.WriteLine(errm);
                log.Fatal(errm);
                Environment.Exit(-1);
            }
            
            Int32 databaseConfigCountAsNumber = 0;
            // A missing or non-numeric count stops the run; zero or a negative count passes and
            // simply produces no configurations.
            if (!Int32.TryParse(ConfigurationManager.AppSettings[databaseConfigCount], out databaseConfigCountAsNumber))
            {
                String errn = String.Format("Parameter {0} has a problem. Bailing out...", databaseConfigCount);
                Console.Error.WriteLine(errn);
                log.Fatal(errn);
                Environment.Exit(-1);
            }

            // Setup database connection
            String theDbHost = ConfigurationManager.AppSettings[dbHost];
            String theDbUser = ConfigurationManager.AppSettings[dbUser];
            String theDbPass = ConfigurationManager.AppSettings[dbPass];
            MSSQLAccess dbConn = new MSSQLAccess(theDbHost, theDbUser, theDbPass, "master");
            if (!dbConn.isConnected())
            {
                String errmsg = "Database connection has a problem. Please provide credentials that can SELECT over sys.sysdatabases. "
                    +"See the log for the exact error message. Bailing out...";
                Console.Error.WriteLine(errmsg);
                log.Fatal(errmsg);
                Environment.Exit(-1);
            }

            //Build list of databases
           
            SqlDataReader dbList = dbConn.executeMSSQLReader("select dbid,a.name,state_desc from sysdatabases a, sys.databases b where a.name = b.name");
            // The query joins the two catalog views by name to get each database's id, name and
            // state text; column 0 is read with GetInt16, so it must come back as a 16-bit
            // integer.
            List<DatabaseInfo> availableDatabases = new List<DatabaseInfo>();
            while (dbList.Read())
            {
                // tempdb is left out of the list, so no keyword entry ever backs it up; it can
                // still be named directly as a model.
                if (!dbList.GetString(1).Equals("tempdb"))
                {
                    // dbid becomes the id that decides the system flag.
                    availableDatabases.Add(new DatabaseInfo(dbList.GetString(1), dbList.GetInt16(0), dbList.GetString(2)));
                }
            }
            // The reader is closed before configurations are built; the connection itself stays
            // open for the rest of the run.
            dbList.Close();
            
            List<MSBPConfig> configurations = new List<MSBPConfig>();
            
            String databaseModelName = "DatabaseModelName";
            String databaseNaming = "DatabaseBackupNaming";
            String databaseDestination = "DatabaseBackupDestination";
            String databaseDateFormat = "DatabaseBackupDateFormat";
            String databaseRetention = "DatabaseBackupRetention";
            String databaseCompression = "DatabaseBackupCompression";

            // Groups are numbered from 1, so with a count of 2 the keys ending in 1 and 2 are read
            // and any higher group is ignored.
            for (int i = 1; i <= databaseConfigCountAsNumber; ++i)
            {
                String dbModel = ConfigurationManager.AppSettings[String.Format("{0}{1}", databaseModelName, i)];
                String dbBackupNaming = ConfigurationManager.AppSettings[String.Format("{0}{1}", databaseNaming, i)];
                String dbBackupDestination = ConfigurationManager.AppSettings[String.Format("{0}{1}", databaseDestination, i)];
                String dbBackupDateFormat = ConfigurationManager.AppSettings[String.Format("{0}{1}", databaseDateFormat, i)];
                // Retention becomes -1 when the key is missing or not a number, which Executor
                // treats as keep forever.
                Int32 dbBackupRetention = -1;
                if (!Int32.TryParse(ConfigurationManager.AppSettings[String.Format("{0}{1}", databaseRetention, i)], out dbBackupRetention))
                {
                    dbBackupRetention = -1;
                    log.Warn(String.Format("Invalid retention specified in {0}, assuming infinite retention.", String.Format("{0}{1}", databaseRetention, i)));
                }
                String dbBackupCompression = ConfigurationManager.AppSettings[String.Format("{0}{1}", databaseCompression, i)];

                /*
                 * The following hack allows us to back up multiple databases with the same configuration by 
                 * using some special keywords such as MSBPM_ALL_DBS, MSBPM_SYSTEM_ONLY, MSBPM_NON_SYSTEM_ONLY, and MSBPM_ONLINE_ONLY in the configuration
                 * entry where we would normally place a single database name.  
                 * 
                 */
                if (dbModel.Equals("MSBPM_ALL_DBS") || dbModel.Equals("MSBPM_SYSTEM_ONLY") || dbModel.Equals("MSBPM_NON_SYSTEM_ONLY") || dbModel.Equals("MSBPM_ONLINE_ONLY"))
                {
                    // Each keyword yields one configuration per matching database from the list
                    // above, all sharing the group's naming, destination, date format, retention
                    // and compression; without DBNAME in naming or destination, their file names
                    // differ only through the date stamp.
                    foreach (DatabaseInfo db in availableDatabases)
                    {
                        switch (dbModel)
                        {
                            case "MSBPM_ALL_DBS":
                                configurations.Add(new MSBPConfig(msbpLocation, db.Name, dbBackupNaming, dbBackupDestination, dbBackupDateFormat,
                                   dbBackupRetention, dbBackupCompression));
                                break;
                            case "MSBPM_SYSTEM_ONLY":
                                if (db.System)
                                {
                                    configurations.Add(new MSBPConfig(msbpLocation, db.Name, dbBackupNaming, dbBackupDestination, dbBackupDateFormat,
                                       dbBackupRetention, dbBackupCompression));
                                }
                                break;
                            case "MSBPM_ONLINE_ONLY":
                                if (db.Online)
                                {
                                    configurations.Add(new MSBPConfig(msbpLocation, db.Name, dbBackupNaming, dbBackupDestination, dbBackupDateFormat,
                                       dbBackupRetention, dbBackupCompression));
                                }
                                break; 
                            case "MSBPM_NON_SYSTEM_ONLY":
                                if (!db.System)
                                {
                                    configurations.Add(new MSBPConfig(msbpLocation, db.Name, dbBackupNaming, dbBackupDestination, dbBackupDateFormat,
                                       dbBackupRetention, dbBackupCompression));
                                }
                                break;
                        }
                    }
                }
                else
                {
                    // Any other value is taken as a single database name and is not checked
                    // against the list, so a misspelt name still produces a configuration.
                    configurations.Add(new MSBPConfig(msbpLocation, dbModel, dbBackupNaming, dbBackupDestination, dbBackupDateFormat, dbBackupRetention, dbBackupCompression));
                }
            }

            // And now we run it all through the Manager:
            try
            {
                // A failure during the backup run is logged and ends the process with -1. Setup
                // failures above end it through Environment.Exit or an unhandled exception.
                Manager manager = new Manager(configurations);
                manager.Run();

            }
            catch (Exception e)
            {
                log.Error("Could not run the backup.", e);
                Environment.Exit(-1);
            }
        }


    }
}
