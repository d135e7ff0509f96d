/*
 * Turns one database's settings into what is needed to back it up: the output file path, its
 * extension and the argument string for the backup executable. All work happens in the
 * constructor, which substitutes placeholders with the current time, picks a compression mode,
 * creates the destination folders and formats the command line. If folder creation fails the
 * object is flagged invalid, and its executable and command line then read as null, which Executor
 * checks before starting a process. ToString gives the short description Manager prints for each
 * run.
 */
using System;
using System.IO;
using System.Reflection;

namespace MSBPM
{
    /// <summary>
    /// The member names are written into the command line and log text, so renaming a member
    /// changes the arguments passed to the executable.
    /// </summary>
    enum CompressionModes:int{ZIP64=0,GZIP=1,BZIP2=2};

    class MSBPConfig
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private CompressionModes compression;
        /// <summary>
        /// Placeholders: {0} database name, {1} compression name, {2} full output path and, for
        /// ZIP64 only, {3} the name of the backup entry inside the archive.
        /// </summary>
        private String msbpCommandLineFormatZIP64 = "backup [{0}] {1}(filename={3}) file:///{2} ";
        private String msbpCommandLineFormatBZIP2_GZIP = "backup [{0}] {1} file:///{2} ";
        private String msbpCommandLineFormat;
        private String msbpCommandLine;
        private String msbpExecutable;
        private String naming;
        private String model;
        private String destination;
        private String dateFormat;
        private int retentionDays;
        private String extension;
        private String filename;
        private bool invalid = false;

        public String MsbpCommandLine
        {
            get
            {
                if (invalid) return null;
                return msbpCommandLine;
            }
        }

        public String MsbpExecutable
        {
            get
            {
                if (invalid) return null;
                return msbpExecutable;
            }
        }

        public String Destination
        {
            get
            {
                return destination;
            }
        }

        public int RetentionDays
        {
            get
            {
                return retentionDays;
            }
        }

        public String Extension
        {
            get
            {
                return extension;
            }
        }

        public bool Invalid
        {
            get
            {
                return invalid;
            }
        }

        public override string ToString()
        {
            if (invalid) return "Invalid configuration.";
            return String.Format("{0} using {1} in {2}", model, compression, filename);
        }

        /**
         * Create an MSBPConfig. If a compression mode is not recognized or invalid, 
         * a GZIP will be assumed. 
         */
        public MSBPConfig(String location, String model, String naming, String destination, String dateFormat, int retentionDays, String compression)
        {

            // Read once here, so naming and destination get the same timestamp.
            DateTime now = DateTime.Now;
            String nowFormatted = now.ToString(dateFormat);
            this.msbpExecutable = location;
            this.model = model;

            // DATE is replaced before DBNAME, so a database name that contains "DATE" is not
            // substituted again. With naming "DBNAME_DATE", model "sales" and format
            // "yyyyMMdd", the result is "sales_20240131".
            this.naming = naming.Replace("DATE",nowFormatted).Replace("DBNAME", model);
            // The destination gets the same substitution, so a destination containing DATE points
            // to a new folder on each run, and pruning then only sees that folder.
            this.destination = destination.Replace("DATE",nowFormatted).Replace("DBNAME", model);
            this.dateFormat = dateFormat;
            this.retentionDays = retentionDays;

            switch (compression)
            {
                case "ZIP64":
                    this.compression = CompressionModes.ZIP64;
                    extension = "zip";
                    msbpCommandLineFormat = msbpCommandLineFormatZIP64;
                    break;
                case "GZIP":
                    this.compression = CompressionModes.GZIP;
                    extension = "bak.gz";
                    msbpCommandLineFormat = msbpCommandLineFormatBZIP2_GZIP;
                    break;
                case "BZIP2":
                    this.compression = CompressionModes.BZIP2;
                    extension = "bak.bz2";
                    msbpCommandLineFormat = msbpCommandLineFormatBZIP2_GZIP;
                    break;
                // Any unknown value, including null, falls back to GZIP.
                default:
                    log.Warn(String.Format("Specified compression format '{0}' is invalid, unsupported or non existant. Using GZIP instead.",compression));
                    this.compression = CompressionModes.GZIP;
                    extension = "bak.gz";
                    msbpCommandLineFormat = msbpCommandLineFormatBZIP2_GZIP;
                    break;
            }

            // With destination bk, naming sales_full and GZIP, the file is bk\sales_full.bak.gz on
            // Windows.
            filename = String.Format("{0}.{1}", Path.Combine(this.destination, this.naming), extension);

            // Make sure the destination exists. Create if necessary.
            try
            {
                DirectoryInfo destinationDir = new DirectoryInfo(this.destination);
                // Walks from the destination up through each ancestor, stopping below the root,
                // and creates any folder that does not exist; DirectoryInfo.Create also builds
                // missing parents, so the first pass normally creates the whole chain.
                while (destinationDir.Parent != null)
                {
                    if (!destinationDir.Exists)
                    {
                        destinationDir.Create();
                    }
                    destinationDir = destinationDir.Parent;
                    
                }
            }
            catch (Exception e)
            {
                // Any failure marks the configuration invalid; the command line is still formatted
                // below but is hidden by the property getters.
                invalid = true;
                String error = String.Format("Could not create directory {0}. Skippìng backup for {1}.", this.destination, filename);
                log.Error(error,e);
                System.Console.Error.WriteLine(String.Format("{0} {1}", error, e.StackTrace));
            }

            // If we are using ZIP, the archive also needs the name of the backup file inside it
            if (this.compression == CompressionModes.ZIP64)
            {
                // For model sales and filename bk\sales_full.zip this gives backup [sales]
                // ZIP64(filename=sales.bak) followed by the file: form of bk\sales_full.zip.
                msbpCommandLine = String.Format(msbpCommandLineFormat, model, this.compression, filename, String.Format("{0}.bak",this.model));
            }
            else
            {
                msbpCommandLine = String.Format(msbpCommandLineFormat, model, this.compression, filename);            
            }
        }

    }
}
