/*
 * A process-wide static logger that filters messages by an enabled flag and a minimum level. It
 * appends lines to a file under the user data directory and can echo them to the console. The file
 * is opened lazily on the first message that passes the filters, and opening it rotates older
 * copies to .1, .2 and .3. Once about four million characters have been written, the file is
 * rolled over in the same way. One lock object serializes opening, rollover, writing and flushing.
 * SetLogFileName should be called before logging begins, because calling it later closes the
 * current file so that the next message reopens and rotates under the new name.
 */
using System;
using System.IO;
using System.Threading;

namespace NUtility
{
   public class Logger
    {
        static StreamWriter writer;

        /// <summary>
        /// This counts characters, plus two per line for the line break, not bytes on disk.
        /// </summary>
        const int maxLogLength = 4000000;

        /// <summary>
        /// A message is written only when its level is at or above loggingLevel, so raising
        /// loggingLevel hides the lower levels.
        /// </summary>
        const int LEVEL_VERBOSE = 0;
        const int LEVEL_DEBUG = 1;
        const int LEVEL_INFO = 2;
        const int LEVEL_WARN = 3;
        const int LEVEL_ERROR = 4;

        /// <summary>
        /// Set to true before the file is opened, so a failed open is not retried: writer stays
        /// null and later messages reach only the console.
        /// </summary>
        private static bool initialised = false;
        static bool doConsoleOutput = false;
        static string logFileName = "logs\\NPVR.log";
        static bool disableLogging = false;
        static bool forceFlush = false;
        static int logLength = 0;
        static int loggingLevel = LEVEL_DEBUG;
        static string locker = "lock";
        static bool verbose = false;

        private Logger()
        {

        }

        public static void AutoFlush()
        {
            forceFlush = true;
        }

        public static void SetLogFileName(string name)
        {
            SetLogFileName(name, false);
        }

        /// <summary>
        /// The verbose environment variable sets the verbose flag and forces flushing, but it does
        /// not lower loggingLevel. Verbose messages therefore stay filtered until
        /// ReloadLoggingLevel or EnableVerboseLogging changes the level.
        /// </summary>
        public static void SetLogFileName(string name, bool ignoreSettings)
        {
            logFileName = name;

            if (System.Environment.GetEnvironmentVariable("NEXTPVR_VERBOSE") == "true")
            {
                verbose = true;
                forceFlush = true;
            }
            if (System.Environment.GetEnvironmentVariable("NEXTPVR_FLUSH") == "true")
            {
                forceFlush = true;
            }

            // The logs folder is always created directly under the user data directory, whatever
            // folder the given name points to.
            if (!Directory.Exists(SettingsHelper.GetInstance().GetUserDataDirectory() + "logs"))
            {
                Directory.CreateDirectory(SettingsHelper.GetInstance().GetUserDataDirectory() + "logs");
            }

            // Create a new file, if we have already logged.
            try
            {                
                if (initialised)
                {
                    // The flag is checked again inside the lock so that two threads cannot both
                    // close the writer.
                    lock (locker)
                    {
                        if (initialised)
                        {
                            try
                            {
                                writer.Close();
                            }
                            catch (Exception)
                            {

                            }
                            writer = null;
                            initialised = false;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }                
        }

        /// <summary>
        /// Maps the LogLevel setting to a threshold. "NONE" uses a level above ERROR, so every
        /// message is dropped. An unrecognised value leaves the current level unchanged, and the
        /// verbose flag overrides whatever the setting says.
        /// </summary>
        public static void ReloadLoggingLevel()
        {
            int oldLogLevel = loggingLevel;

            switch (SettingsHelper.GetInstance().GetSetting("/Settings/General/LogLevel", "DEBUG"))
            {
                case "VERBOSE":
                    loggingLevel = LEVEL_VERBOSE;
                    forceFlush = true;                    
                    break;
                case "DEBUG":
                    loggingLevel = LEVEL_DEBUG;
                    break;
                case "INFO":
                    loggingLevel = LEVEL_INFO;
                    break;
                case "WARN":
                    loggingLevel = LEVEL_WARN;
                    break;
                case "ERROR":
                    loggingLevel = LEVEL_ERROR;
                    break;
                case "NONE":
                    loggingLevel = LEVEL_ERROR + 1;
                    break;
            }

            if (verbose)
            {
                loggingLevel = LEVEL_VERBOSE;
            }

            if (oldLogLevel != loggingLevel)
            {
                // This note goes through the new threshold, so a change to WARN, ERROR or NONE
                // hides it.
                Info("Logging level now: " + SettingsHelper.GetInstance().GetSetting("/Settings/General/LogLevel", "DEBUG"));
            }
        }

        public static void EnableConsoleOutput()
        {
            doConsoleOutput = true;
        }

        public static void DisableConsoleOutput()
        {
            doConsoleOutput = false;
        }

        public static void DisableLogging()
        {
            disableLogging = true;
        }

        public static void EnableLogging()
        {
            disableLogging = false;
        }

        public static bool LoggingEnabled()
        {
            return !disableLogging;
        }

        /// <summary>
        /// The common path for every level. The disabled flag and the level threshold are checked
        /// before any file work, so filtered messages never open the log file.
        /// </summary>
        static void WriteMessage(int msgLevel, string level, string message)
        {
            if (disableLogging)
            {
                return;
            }

            if (msgLevel < loggingLevel)
            {
                return;
            }

            try
            {
                if (!initialised)
                {
                    lock (locker)
                    {
                        if (!initialised)
                        {
                            initialised = true;
                            try
                            {
                                // When the process name contains "vhost", the method returns with
                                // initialised true and writer null. That message is dropped
                                // completely, and later ones go only to the console.
                                if (System.AppDomain.CurrentDomain.FriendlyName.ToLower().Contains("vhost"))
                                {
                                    return;
                                }

                                string logfile = SettingsHelper.GetInstance().GetUserDataDirectory() + logFileName.Replace('\\', Path.DirectorySeparatorChar);
                                try
                                {
                                    // Shifts the older copies down one place, and the oldest is
                                    // lost. Each step has its own try block, so a missing .1, .2
                                    // or .3 does not stop the others or the creation of the new
                                    // file.
                                    File.Delete(logfile + ".3");
                                }
                                catch (Exception)
                                {
                                }
                                try
                                {
                                    File.Move(logfile + ".2", logfile + ".3");
                                }
                                catch (Exception)
                                {
                                }
                                try
                                {
                                    File.Move(logfile + ".1", logfile + ".2");
                                }
                                catch (Exception)
                                {
                                }
                                try
                                {
                                    File.Move(logfile, logfile + ".1");
                                }
                                catch (Exception)
                                {
                                }
                                writer = File.CreateText(logfile);
                                writer.WriteLine("[...startup]");
                                logLength = 0;
                            }
                            catch (Exception)
                            {
                            }                            
                        }
                    }
                }
                if (writer != null)
                {
                    DateTime now = DateTime.Now;
                    // The line format is the local date and time to the second, a dot, three-digit
                    // milliseconds, a tab, the level and thread id in brackets, a tab, and the
                    // message.
                    string line = now.ToString("yyyy-MM-dd HH:mm:ss") + "." + now.Millisecond.ToString("000") + "\t[" + level + "][" + Thread.CurrentThread.ManagedThreadId + "]\t" + message;
                    // The extra 2 counts the line break, so a 98-character line adds 100 to the
                    // running total.
                    logLength = logLength + line.Length + 2;

                    if (logLength > maxLogLength)
                    {
                        lock (locker)
                        {
                            // The total is checked again under the lock so that only one thread
                            // performs the rollover after several cross the limit together.
                            if (logLength > maxLogLength)
                            {
                                writer.Close();
                                string logfile = SettingsHelper.GetInstance().GetUserDataDirectory() + logFileName.Replace('\\', Path.DirectorySeparatorChar);
                                try
                                {
                                    if (File.Exists(logfile + ".3"))
                                    {
                                        File.Delete(logfile + ".3");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine(ex.Message);
                                }
                                try
                                {
                                    if (File.Exists(logfile + ".2"))
                                    {
                                        File.Move(logfile + ".2", logfile + ".3");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine(ex.Message);
                                }
                                try
                                {
                                    if (File.Exists(logfile + ".1"))
                                    {
                                        File.Move(logfile + ".1", logfile + ".2");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine(ex.Message);
                                }
                                try
                                {
                                    File.Move(logfile, logfile + ".1");
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine(ex.Message);
                                }
                                // The line that triggered the rollover is written to the new file,
                                // just after this marker.
                                writer = File.CreateText(logfile);
                                writer.WriteLine("[...rollover]");
                                // The count restarts at a rollover, as it does for each file
                                // opened at startup.
                                logLength = 0;
                            }
                        }
                    }
                    lock (locker)
                    {
                        writer.WriteLine(line);
                        // Error lines are flushed at once, and other lines are flushed only when
                        // forced, so on a crash buffered lower-level lines may be missing from the
                        // file.
                        if(forceFlush || msgLevel == LEVEL_ERROR)       // always log error and above immediately
                        {
                            writer.Flush();
                        }
                    }
                }
                // Console echo does not depend on the file: it still runs when writer is null. It
                // shows only the thread id and the message, red for errors and green for info.
                if (doConsoleOutput)
                {
                    if (msgLevel == LEVEL_ERROR)
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("[" + Thread.CurrentThread.ManagedThreadId + "] " + message);
                        Console.ForegroundColor = ConsoleColor.White;
                    }
                    else if (msgLevel == LEVEL_INFO)
                    {
                        Console.ForegroundColor = ConsoleColor.Green;
                        Console.WriteLine("[" + Thread.CurrentThread.ManagedThreadId + "] " + message);
                        Console.ForegroundColor = ConsoleColor.White;
                    }
                    else
                        Console.WriteLine("[" + Thread.CurrentThread.ManagedThreadId + "] " + message);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Logs an info line first so the flush is recorded, then flushes the file under the lock.
        /// Any failure, including a null writer, is swallowed.
        /// </summary>
        public static void Flush()
        {
            try
            {
                Info("Flushing logs");
                lock (locker)
                {
                    writer.Flush();
                }
            }
            catch (Exception)
            {
                           
            }
        }

        public static void Debug(string message)
        {
            WriteMessage(LEVEL_DEBUG, "DEBUG", message);
        }

        public static void Info(string message)
        {
            WriteMessage(LEVEL_INFO, "INFO", message);
        }

        public static void Warn(string message)
        {
            WriteMessage(LEVEL_WARN, "WARN", message);
        }

        public static void Error(string message)
        {
            WriteMessage(LEVEL_ERROR, "ERROR", message);
        }

        /// <summary>
        /// Needs both the verbose flag and a threshold of LEVEL_VERBOSE; otherwise WriteMessage
        /// filters the message out.
        /// </summary>
        public static void Verbose(string message)
        {
            if (verbose)
            {
                WriteMessage(LEVEL_VERBOSE, "VERBOSE", message);
            }
        }

        public static bool VerboseEnabled()
        {
            return verbose;
        }

        /// <summary>
        /// Sets the flag, forced flushing and the lowest threshold together, then announces the
        /// change at INFO, which passes unless logging is disabled.
        /// </summary>
        public static void EnableVerboseLogging()
        {
            verbose = true;
            forceFlush = true;
            loggingLevel = LEVEL_VERBOSE;
            WriteMessage(LEVEL_INFO, "INFO", "Verbose logging now enabled");
        }

    }
}
