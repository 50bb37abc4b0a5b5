using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace TaldeLio
{
    /// <summary>
    /// All state is static and messageLogger stays null until LogInit runs, so LogInit must be
    /// called before LogEntry or ToggleLoggingLevel.
    /// </summary>
    public class JALBERIOLogger
    {
        static string LoggerPropertyFile = "/ke6_provider.property";
        static string LogFileBase = "/ke6_provider_";
        static CCLogger messageLogger = null;
        /// <summary>
        /// This name is passed to the CCLogger constructor, to SetFileHandler and to CCgGetObject,
        /// so all three refer to the same handler.
        /// </summary>
        static string messageFileHandler = "jciagentLogger";
        const String itmhomeDefault = "C:\\IBM\\ITM\\TMAITM6";
        //  Used when writing to the log file, to specify the source of the error.
        const String filename = "JALBERIOLogger.cs";

        /// <summary>
        /// Configures levels and number of log files to be created
        /// </summary>
        /// <param name="logger">ccgLogger object of already-configured logging system</param>
        /// <param name="loggingDir">Base directory of log file</param>
        /// <param name="fileName">Name appended to the log file prefix</param>
        /// <param name="numFiles">Number of log files</param>
        /// <param name="fileSize">Size of a log file in kilobytes</param>
        public static void SetLoggingFile(CCLogger logger, String loggingDir, String fileName, String numFiles, String fileSize)
        {
            String logFile = "JALBERIO" + "." + fileName;
            // No separator is inserted, so loggingDir must end with one; "C:\logs\" and "x" give
            // "C:\logs\JALBERIO.x".
            String fullLogFile = loggingDir + logFile;

            /* log file name */
            CCLogger.CCgSetObjProp(logger.FileHandler, "fileName", fullLogFile);

            /* number of log files created globally*/
            CCLogger.CCgSetObjProp(logger.FileHandler, "maxFiles", numFiles);

            /* log file size */
            long size = long.Parse(fileSize);
            // fileSize is in kilobytes, so "512" becomes 524288 bytes. A null or non-numeric
            // fileSize makes long.Parse throw after fileName and maxFiles have already been set,
            // leaving maxFileBytes unchanged.
            size = size * 1024;
            CCLogger.CCgSetObjProp(logger.FileHandler, "maxFileBytes", Convert.ToString(size));
        }

        /// <summary>
        /// This routine sets the ccg.logger.level in the formats that the ccglogger will take.
        /// </summary>
        /// <param name="newValue">string. The requested value (error|warning|info) -passed in as all lower from provider</param>
        public static void ToggleLoggingLevel(String newValue)
        {
            String ccglevel = null;

            switch (newValue)
            {
                case "info":        ccglevel = "INFO"; break;
                case "warning":     ccglevel = "WARN"; break;
                case "error":       ccglevel = "ERROR"; break;
                // Anything else, including null or upper-case text, falls back to ERROR.
                default:            ccglevel = "ERROR"; break; // default
            }
            // If LogInit has not run, messageLogger is null; the exception is swallowed and the
            // level stays unchanged.
            try
            {
                CCLogger.CCgSetObjProp(messageLogger.Logger, "level", ccglevel);
            }
            catch { }
            return;
         }

        /// <summary>
        /// This routine is the main init function for the logger instance. All loggers need to be
        /// created and initialized here to make them work, otherwise they won't log anything. The
        /// standard instance "messageLogger" is at the top of this
        /// class. If any more loggers are needed they should be added here.
        /// </summary>
        /// <param name="context">string. The context of the file, used in the log file name</param>
        public static void LogInit(String context)
        {
            String agentBinDir = Environment.GetEnvironmentVariable("AGENT_BIN_DIR");

            // Only an unset variable selects the default directory.
            if (agentBinDir == null)
                agentBinDir = itmhomeDefault;

            /* get the ke6 instance name from Environment */
            String ke6_instanceName = Environment.GetEnvironmentVariable("KE6_INSTANCE_NAME");

            /* setup the messageLogger */
            messageLogger = new CCLogger(messageFileHandler, agentBinDir + LoggerPropertyFile, "jciagentLog.cat");
            /* override the default FileHandler name with our own to prevent multiple providers from sharing same log file */
            messageLogger.SetFileHandler(messageFileHandler);

            /* get the PID of this provider process, so we can use it in logfile name */
            Int32 pid = System.Diagnostics.Process.GetCurrentProcess().Id;
            // With directory D, instance I, context C and pid 42 this gives
            // "D/logs//ke6_provider__I_C_42.log". The pid keeps concurrent providers from sharing
            // a file, and the "ke6_provider" prefix is what DeleteOldLogFiles matches.
            String actualMessageLogFile = agentBinDir + "/logs/" + LogFileBase + "_" + ke6_instanceName + "_" + context + "_" + pid + ".log";

            /* Actually change the name of the Message log file to something more suiable */
            IntPtr objPtr = CCLogger.CCgGetObject(messageFileHandler, "ccg_filehandler");
            // The lookup uses the same name given to SetFileHandler above, so the two must change
            // together.
            CCLogger.CCgSetObjProp(objPtr, "fileName", actualMessageLogFile);

            /* Write a message to the logs to allow the log file to be created, before we attempt to manipulate it */
            CCLogger.CCgLogText(messageLogger.Logger, "JALBERIO Metasys agent data provider started");
        }


        /// <summary>
        /// Delete log files older than a certain hardcoded age
        /// </summary>
        /// <param name="agentBinDir">The directory containing the log files to be deleted and preserved</param>
        public static void DeleteOldLogFiles(string agentBinDir)
        {
            const String methodName = "DeleteOldLogFiles";
            TimeSpan logFileAge;
            DateTime lastWrite;
            LogEntry(Global.XTREMELY_LOW_DEBUG, filename, methodName, "Entry");

            // A setting of 0 turns deletion off; the setting is read again for each file below.
            if (JALBERIOUtils.GetdeleteOldLogFilesMinutes() == 0)
                LogEntry(Global.XTREMELY_LOW_DEBUG, filename, methodName, "Exit. No files deleted. deleteOldLogFilesMinutes = 0 indicating not to delete log files");
            else
            {
                // A missing logs directory makes GetFiles throw, and that exception is not caught
                // here.
                String[] fileNames = System.IO.Directory.GetFiles(agentBinDir + "/logs", "ke6_provider*");

                // for each found file
                for (Int32 i = 0; i < fileNames.Length; i++)
                {
                    try
                    {
                        lastWrite = System.IO.File.GetLastWriteTime(fileNames[i]);
                        logFileAge = System.DateTime.Now - lastWrite;
                    }
                    catch (Exception exception)
                    {
                        LogEntry(Global.NORMAL_ERROR, filename, methodName, "File.GetLastWriteTime(" + fileNames[i] + ") failed with " + exception);
                        // A file whose timestamp cannot be read is left in place and the loop
                        // moves on.
                        continue;
                    }
                    // Age is measured in local time from the last write; a file exactly at the
                    // limit is kept.
                    if (logFileAge.TotalMinutes > JALBERIOUtils.GetdeleteOldLogFilesMinutes())
                    {
                        // Found log file is older than maximum age, delete it
                        try
                        {
                            // Only files whose names contain this instance's name are deleted, so
                            // logs of other instances in the same directory are kept.
                            if (fileNames[i].IndexOf(JALBERIOUtils.GetinstanceName()) != -1)
                            {
                                System.IO.File.Delete(fileNames[i]);
                                LogEntry(Global.LOW_DEBUG, filename, methodName, "Deleted LogFile[" + i + "]=<" + fileNames[i] + ">  lastWrite=<" + lastWrite + ">");
                            }
                        }
                        catch (Exception exception)
                                {
                                    LogEntry(Global.NORMAL_ERROR, filename, methodName, "File.Delete(" + fileNames[i] + ") failed with " + exception);
                                }
                    }
                    else
                    {
                        // Found log file is not older than max age, so save it
                        LogEntry(Global.LOW_DEBUG, filename, methodName, "Saving LogFile[" + i + "]=<" + fileNames[i] + ">  lastWrite=<" + lastWrite + ">");
                    }
                }
                LogEntry(Global.XTREMELY_LOW_DEBUG, filename, methodName, "Exit");
            }
        }

        /// <summary>
        /// This routine simplifies the calling of the logging routines by being easier to code.
        /// It also simplifies changing the logging infrastructure at a later date since almost all
        /// calls to the logger would use this routine rather then the ccg_logger routines directly.
        /// </summary>
        /// <param name="lvl">int. This value of the debug level as specfied in the logger.cs file</param>
        /// <param name="filename">string. The name of the file that generated the log: __FILE__</param>
        /// <param name="methodname">string. The name of the method that generated the log: __METHOD__</param>
        /// <param name="msg">string. The actual log message</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void LogEntry(Int32 lvl, String filename, String methodname, String msg)
        {
            //enable or disable logging by varying the level
            // 7xxx: Fatal
            // 6xxx: Errors
            // 5xxx: Warnings
            // 4xxx: Info
            // 3xxx: Debug Min
            // 2xxx: Debug Med
            // 1xxx: Debug Max
            // 9999: to CCgLogText()

            switch (lvl)
            {
                // The method is synchronized on the class, so concurrent calls are serialized.
                // Levels below FATAL are written only when CCgIsLoggable returns 1 for the current
                // level.
                case (int)JALBERIOAgentLoggingLevel.DEBUG_MAX: // Debug Max Logging
                    if (CCLogger.CCgIsLoggable(messageLogger.Logger, lvl) == 1)
                        CCLogger.CCgLogDebugMax(messageLogger.Logger, filename, methodname, 0, msg);
                    break;

                case (int)JALBERIOAgentLoggingLevel.DEBUG_MED: // Debug Med Logging
                    if (CCLogger.CCgIsLoggable(messageLogger.Logger, lvl) == 1)
                        CCLogger.CCgLogDebugMid(messageLogger.Logger, filename, methodname, 0, msg);
                    break;

                case (int)JALBERIOAgentLoggingLevel.DEBUG_MIN: // Debug Min Logging
                    if (CCLogger.CCgIsLoggable(messageLogger.Logger, lvl) == 1)
                        CCLogger.CCgLogDebugMin(messageLogger.Logger, filename, methodname, 0, msg);
                    break;

                case (int)JALBERIOAgentLoggingLevel.INFO:  // Info Logging
                    if (CCLogger.CCgIsLoggable(messageLogger.Logger, lvl) == 1)
                        CCLogger.CCgLogInfo(messageLogger.Logger, messageLogger.Catalog, (int)ECAT.CAT_MSG_000001, (int)ECAT.CAT_MSG_000001_CODE, "INFO: " + msg);
                    break;

                case (int)JALBERIOAgentLoggingLevel.WARN:  // Warning Logging
                    if (CCLogger.CCgIsLoggable(messageLogger.Logger, lvl) == 1)
                        CCLogger.CCgLogWarn(messageLogger.Logger, messageLogger.Catalog, (int)ECAT.CAT_MSG_000001, (int)ECAT.CAT_MSG_000001_CODE, "WARNING: " + msg);
                    break;

                case (int)JALBERIOAgentLoggingLevel.ERROR: // Error Logging
                    if (CCLogger.CCgIsLoggable(messageLogger.Logger, lvl) == 1)
                        CCLogger.CCgLogError(messageLogger.Logger, messageLogger.Catalog, (int)ECAT.CAT_MSG_000001, (int)ECAT.CAT_MSG_000001_CODE, "ERROR: " + msg);
                    break;

                case (int)JALBERIOAgentLoggingLevel.FATAL: // Fatal Logging
                    // FATAL skips the loggable check and is always written.
                    CCLogger.CCgLogFatal(messageLogger.Logger, messageLogger.Catalog, (int)ECAT.CAT_MSG_000001, (int)ECAT.CAT_MSG_000001_CODE, "FATAL: " + msg);
                    break;

                case (int)JALBERIOAgentLoggingLevel.DEFAULT: // otherwise log all else, no manipulation in front
                    // DEFAULT is always written, with no prefix and no catalog message.
                    CCLogger.CCgLogText(messageLogger.Logger, msg);
                    break;

                default:
                    // Unrecognized levels go to the console, not to the log file.
                    Console.WriteLine("DEBUG: ERROR: lvl=<" + lvl + "> not recognized");
                    break;
            }//end of switch
            return;
        }//end of LogEntry
    } //class ends here

}
