/*
 * Checks that a configured path names an existing file, returning false rather than throwing for
 * null, missing or inaccessible paths.
 */
using System;
using System.Reflection;
using System.IO;

namespace MSBPM
{
    public static class ParameterValidator
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static bool validateFileParameter(String fileLocation)
        {
            if (fileLocation == null)
            {
                return false;
            }

            try
            {
                // Only an existing file gives true; a folder of the same name, a missing file or a
                // path File.Exists cannot check all fall through to false.
                if (File.Exists(fileLocation))
                {
                    return true;
                }
            }
            catch (IOException ioe)
            {
                String error = String.Format("Error accessing {0}. Cause:", fileLocation);
                // Logged at fatal level; Program exits with -1 when this returns false.
                log.Fatal(error, ioe);
                System.Console.Error.WriteLine("{0} {1}",error,ioe.StackTrace);
                return false;
            }
            catch (Exception e)
            {
                String error = String.Format("Unexpected error accessing {0}. Cause:", fileLocation);
                log.Fatal(error, e);
                System.Console.Error.WriteLine("{0} {1}", error, e.StackTrace);
                return false;
            }
            return false;
        }
    }
}
