/*
 * Carries out one backup configuration in two steps that Manager calls in order: first prune aged
 * archives in the destination, then run the external executable with the configuration's command
 * line. Pruning matches files only by the configured extension and creation time, so it also
 * removes aged archives of other databases that share the destination and extension. The backup
 * runs as a hidden child process whose standard output and error are streamed line by line into
 * the log and the console. Both methods catch their own errors, so Manager goes on to the next
 * configuration.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.IO;

namespace MSBPM
{
    class Executor
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public void deleteOldEntries(MSBPConfig config)
        {
            // No deletions if retention is infinite
            if (config.RetentionDays == -1)
            {
                return;
            }
            if (Directory.Exists(config.Destination))
            {
                // With GZIP the pattern is *.bak.gz, so ZIP64 or BZIP2 archives in the same folder
                // are left alone.
                String[] backupFiles = Directory.GetFiles(config.Destination, String.Format("*.{0}",config.Extension));
                if (backupFiles.Length == 0)
                {
                    String warn = String.Format("There are no backups in '{0}'.",config.Destination);
                    Console.WriteLine(warn);
                    log.Warn(warn);
                    // nothing to do, go away.
                    return;
                }
                // otherwise...
                foreach (String backupFile in backupFiles)
                {
                    try
                    {
                        FileInfo backupFileInfo = new FileInfo(backupFile);
                        // Age is measured from file creation time: with retention 7, a file
                        // created eight days ago has creation plus seven days before now and is
                        // deleted, while one created six days ago is kept.
                        if (backupFileInfo.CreationTime.AddDays(config.RetentionDays) < DateTime.Now)
                        {
                            String deleteMsg = String.Format("Deleting {0} for being older than {1} days", backupFile, config.RetentionDays);
                            log.Info(deleteMsg);
                            Console.WriteLine(deleteMsg);
                            File.Delete(backupFile);  
                           
                        }
                    }
                    catch (Exception ioe) when (ioe is IOException || ioe is UnauthorizedAccessException)
                    {
                        String message = "Error veryfing old entries for deletion.";
                        Console.Error.WriteLine(message + ioe.StackTrace);
                        log.Error(message, ioe);
                    }
                }
            }
            else
            {
                log.Error(String.Format("Destination '{0}' does not exist.",config.Destination));
            }
        }

        public void backupDB(MSBPConfig config)
        {
            // An invalid configuration returns null for the executable and command line, so it is
            // stopped here before a process is built.
            if (config.Invalid) return;
            String file = config.MsbpExecutable;
            String args = config.MsbpCommandLine;
            FileInfo info = new FileInfo(file);
            ProcessStartInfo start = new ProcessStartInfo(file);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            // The child process starts in the executable's own folder.
            start.WorkingDirectory = info.DirectoryName;
            start.WindowStyle = ProcessWindowStyle.Minimized;
            start.CreateNoWindow = true;
            start.Arguments = args;
            Process myProcess = new Process();
            myProcess.StartInfo = start;
            try
            {
                // Here we must register for the events that get the data
                // as it is being output by the process.
                // They call our event handler when they receive data.
                // Register for the event
                myProcess.OutputDataReceived += new DataReceivedEventHandler(p_OutputDataReceived);
                myProcess.ErrorDataReceived += new DataReceivedEventHandler(p_ErrorDataReceived);

                myProcess.Start();

                // print asynchronously to reduce deadlocks
                myProcess.BeginOutputReadLine();
                myProcess.BeginErrorReadLine();

                // With the asynchronous reads begun, WaitForExit without a timeout also waits for
                // both streams to drain, so no late lines are lost before Close.
                myProcess.WaitForExit();
                myProcess.Close();
                myProcess.Dispose();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                log.Error(e.Message);
            }
        }

        /**
         * STDERR event handler. 
         */ 
        void p_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // A null Data marks the end of the stream and blank lines are dropped, so neither
            // reaches the log.
            if (e.Data == null || e.Data.Equals(String.Empty)) return;
            log.Error(e.Data);
            Console.Error.WriteLine(e.Data);
        }

        /**
         * STDOUT event handler. 
         */ 
        void p_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null || e.Data.Equals(String.Empty)) return;
            log.Info(e.Data);
            Console.WriteLine(e.Data);
        }
    }
}
