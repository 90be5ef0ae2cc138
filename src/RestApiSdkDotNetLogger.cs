using System;
using System.IO;
using System.Text.RegularExpressions;

namespace S4RestAPI
{
    /// <summary>
    /// Logging verbosity from most verbose (Trace) to most important (Error)
    /// </summary>
    public enum S4LogVerbosity
    {
        /// <summary>
        /// The order is the filter: a message is written when its level is at or above the
        /// configured one, so with Info set, Warning passes and Debug is dropped.
        /// </summary>
        Trace,
        Debug,
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// RestApiSdkDotNetLogger that facilitates logging with small granularity to a file
    /// </summary>
    class RestApiSdkDotNetLogger
    {
        /// <summary>
        /// This objects parent identifier that will be written in the log
        /// </summary>
        private int parentObjectID;

        /// <summary>
        /// Whether messages are written to the log file
        /// </summary>
        private bool logEnabled = true;

        /// <summary>
        /// Whether the log is rolled over every day
        /// </summary>
        private bool rollLog = true;

        /// <summary>
        /// Path of the log file
        /// </summary>
        private string logPath = "S4RestAPI.log";

        /// <summary>
        /// Minimum verbosity that gets logged
        /// </summary>
        private S4LogVerbosity LogLevel = S4LogVerbosity.Info;

        /// <summary>
        /// Pattern to allow finding track 2 data in card numbers. We call the layers
        /// of data "tracks" by convention.
        /// </summary>
        private Regex t2Pattern = new Regex("[Mm;][0-9]{11,25}=[0-9]{4,25}\\?");

        /// <summary>
        /// Pattern to allow finding track 1 data in card numbers. We call the layers
        /// of data "tracks" by convention.
        /// </summary>
        private Regex t1Pattern = new Regex("%B[\\x20-\\x7e]{11,100}\\^[0-9]{4,100}\\?");

        /// <summary>
        /// Pattern to allow finding PANs by masking out all numbers
        /// of 12 or more digits.
        /// </summary>
        private Regex panPattern = new Regex("[0-9]{12,}");

        /// <summary>
        /// Creates a new instance of object of type RestApiSdkDotNetLogger
        /// </summary>
        /// <param name="parentObjectID"></param>
        public RestApiSdkDotNetLogger(int parentObjectID)
        {
            this.parentObjectID = parentObjectID;
        }

        /// <summary>
        /// Sets the full path of the log file to write logs to.
        /// </summary>
        /// <param name="logPath"></param>
        public void SetLogPath(string logPath)
        {
            // This takes the same lock as the writes, so the path never changes halfway through a
            // write.
            lock (this)
            {
                this.logPath = logPath;
            }
        }

        /// <summary>
        /// Builds a string of 'x' characters of the given length.
        /// </summary>
        /// <param name="length"></param>
        private static string padString(int length)
        {
            // A length of zero or less yields an empty string.
            String mask = "";
            while (length > 0)
            {
                length--;
                mask += "x";
            }
            return mask;
        }

        /// <summary>
        /// Allows masking out patterns in log
        /// </summary>
        private static String maskPattern(String data, Regex regex)
        {
            while (true)
            {
                Match match = regex.Match(data);
                if (!match.Success) break;
                // The match is overwritten with an equal number of 'x' characters, so the message
                // length and the offsets after it stay the same. Each pass removes a '?' or a
                // digit, which every match needs, so the loop ends.
                String paddingStr = padString(match.Length);
                data = data.Substring(0, match.Index) + paddingStr + data.Substring(match.Index + match.Length);
            }
            return data;
        }

        /// <summary>
        /// Logging message to file if its level is at or above the set verbosity.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="message"></param>
        /// <param name="logLevel"></param>
        public void log(String source, String message, S4LogVerbosity logLevel)
        {
            if (LogLevel<=logLevel)
            {
                String finalMessage = String.Format("[{0}]{1}: {2}", logLevel.ToString(), source, message);
                // The roll happens before the write, so the first message of a new day lands in
                // the fresh file.
                RollLog();
                LogMessage(finalMessage);
            }
        }

        /// <summary>
        /// Logs a masked message to the log file if logging is enabled
        /// </summary>
        /// <param name="message"></param>
        public void LogMessage(String message)
        {
            // The track patterns run before the PAN pattern. Once the digits became 'x', the track
            // patterns could no longer match, and the name and separators of a track would stay
            // readable.
            message = maskPattern(message, t2Pattern);
            message = maskPattern(message, t1Pattern);
            message = maskPattern(message, panPattern);
            // Masking runs outside the lock. The lock serializes file access for every thread
            // sharing this instance.
            lock (this)
            {
                if (logEnabled)
                {
                    // Any I/O failure is swallowed, so logging never throws into the caller and
                    // the message is lost silently.
                    try
                    {
                        // Append creates the file if it is missing. Opening it per message keeps
                        // no handle open, which lets RollLog copy and delete it.
                        using (FileStream fs = new FileStream(logPath, FileMode.Append))
                        {
                            using (StreamWriter fw = new StreamWriter(fs))
                            {
                                DateTime ts = DateTime.Now;
                                // Local time with zero-padded fields, for example month 3 as "03"
                                // and millisecond 7 as "007", followed by the thread id and the
                                // parent object id.
                                fw.WriteLine(Convert.ToString(ts.Year) + "-" + Convert.ToString(ts.Month).PadLeft(2, '0') +
                                    "-" + Convert.ToString(ts.Day).PadLeft(2, '0') + " " + Convert.ToString(ts.Hour).PadLeft(2, '0') +
                                    ":" + Convert.ToString(ts.Minute).PadLeft(2, '0') + ":" + Convert.ToString(ts.Second).PadLeft(2, '0') +
                                    "." + Convert.ToString(ts.Millisecond).PadLeft(3, '0') +
                                    "[" + Convert.ToString(System.Threading.Thread.CurrentThread.ManagedThreadId) +
                                    "]" + "[" + Convert.ToString(this.parentObjectID) + "]: " + message);
                            }
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Sets whether this log instance logs to a file
        /// </summary>
        /// <param name="isLog"></param>
        public void SetLogging(bool isLog)
        {
            this.logEnabled = isLog;
        }

        /// <summary>
        /// Sets whether this log instance rolls logs over every day
        /// </summary>
        /// <param name="roll"></param>
        public void SetRollLog(bool roll)
        {
            this.rollLog = roll;
        }

        /// <summary>
        /// Sets the log level verbosity to log with
        /// </summary>
        /// <param name="logVerbosity"></param>
        public void SetLogVerbosity(S4LogVerbosity logVerbosity)
        {
            this.LogLevel = logVerbosity;
        }

        /// <summary>
        /// Rolls logs and writes to associated log file.
        /// Renames log to log.{day of month} and creates a new, empty log.
        /// </summary>
        public void RollLog()
        {
            if (rollLog && logEnabled)
            {
                // Monitor locks are reentrant, so the LogMessage calls below re-enter this lock
                // without deadlocking.
                lock (this)
                {
                    try
                    {
                        // This side file holds the start of the current UTC day as seconds since
                        // the Unix epoch.
                        string fileName = logPath + ".dat";
                        int currDate;
                        DateTime utcTime = DateTime.UtcNow;
                        TimeSpan span = (utcTime - DateTime.UnixEpoch);
                        currDate = (int)span.TotalSeconds;
                        // Integer division drops the seconds within the day, for example 100000
                        // becomes 86400.
                        currDate = (currDate / 86400) * 86400; // Trim down to day
                        // On the first run the day is only recorded. Nothing is rolled.
                        if (!File.Exists(fileName))
                        {
                            using (StreamWriter fw = new StreamWriter(fileName))
                            {
                                fw.Write(currDate);
                            }
                        }
                        else
                        {
                            String logDateStr;
                            using (StreamReader fr = new StreamReader(fileName))
                            {
                                logDateStr = fr.ReadLine();
                            }
                            // If the file does not parse, this throws. The outer catch swallows
                            // the exception, and no roll takes place.
                            int logDate = Int32.Parse(logDateStr);
                            if (logDate != currDate)
                            {
                                // Inside different day. Roll log
                                String newLogFileName = logPath + "." + DateTime.Today.Day.ToString();
                                // This line is still written to the old file, so it ends up in the
                                // archive.
                                LogMessage("Rolling log");
                                try
                                {
                                    // File.Copy without overwrite throws if the target exists, so
                                    // the old archive is removed first.
                                    File.Delete(newLogFileName);
                                    File.Copy(logPath, newLogFileName);
                                    File.Delete(logPath);
                                } catch (Exception e)
                                {
                                    LogMessage("Unable to roll log. Reason: " + e.Message);
                                    // The date file stays unchanged, so the next call tries the
                                    // roll again.
                                    return;
                                }
                                using (StreamWriter fw = new StreamWriter(fileName))
                                {
                                    fw.Write(currDate);
                                }
                                // The old file was deleted, so this append creates the new log and
                                // becomes its first line.
                                LogMessage("Log roll successful");
                            }
                        }
                    }
                    catch { }
                }
            }
        }
    }
}
