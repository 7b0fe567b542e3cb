/*
 * Writes timestamped text lines to rotating log files from a background task. AppendLog adds lines
 * to a shared StringBuilder under a lock. The task started by StartLogging moves the buffered text
 * to the current file every 250 ms, flushes by size or time, and opens a new file once a file
 * holds 20,000,000 characters. StopLogging sets the stop flag and waits for the task, which writes
 * what remains and closes the file. AppendLog needs StartLogging first, since the builder it locks
 * is created there.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;


namespace VrdClassLib
{
    public class LogFileWriter
    {
        public delegate void LoggingErrorDel(string errorMessage);
        public event LoggingErrorDel OnLoggingError;

        private readonly string logDirectory;
        private readonly string logFileNamePrefix;

        private StringBuilder sb;
        private int loglen;
        private int flushLen;
        private bool cancelToken;
        private FileStream fs;
        private StreamWriter sw;
        private Task loggingTask;

        public LogFileWriter(string directory, string fileNamePrefix)
        {
            if (string.IsNullOrEmpty(directory))
            {
                logDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\VRD_LOGS\\";
            }
            else
            {
                // Used as given: file names are appended to it directly, so it needs its trailing
                // separator.
                logDirectory = directory;
            }
            logFileNamePrefix = fileNamePrefix;
        }

        /// <summary>
        /// Closes the writer if the object is collected without StopLogging.
        /// </summary>
        ~LogFileWriter()
        {
            stop();
        }

        public void StartLogging()
        {
            Directory.CreateDirectory(logDirectory);
            sb = new StringBuilder(4096);
            cancelToken = false;
            loggingTask = Task.Run(() =>
            {
                loggingThread();
            });
        }

        public void AppendLog(string logMessage)
        {
            lock (sb)
            {
                // Each entry is one line.
                sb.Append(DateTime.Now.ToString("dd.MM.yyyy_HH:mm:ss.fff") + " > ");
                sb.AppendLine(logMessage);
            }
        }

        /// <summary>
        /// Waits until the logging task has written what was appended and closed the file.
        /// </summary>
        public void StopLogging()
        {
            cancelToken = true;
            loggingTask?.Wait();
        }

        private void loggingThread()
        {
            // Runs at least once, so a StopLogging right after StartLogging still gets its file.
            do
            {
                // The "O" timestamp gives each file its own name; colons are replaced because
                // Windows file names cannot contain them.
                string logFile = logDirectory + logFileNamePrefix + DateTime.Now.ToString("O").Replace(':', '-') + ".txt";
                try
                {
                    fs = new FileStream(logFile, FileMode.OpenOrCreate);
                    sw = new StreamWriter(fs);
                }
                catch (Exception ex)
                {
                    try
                    {
                        sw?.Close();
                        fs?.Close();
                    }
                    catch { }
                    // A failure to open is reported and ends the logging loop.
                    OnLoggingError?.Invoke(ex.ToString());
                    break;
                }

                // The first time-based flush is due 5 s after the file opens, and later ones 60 s
                // after each flush.
                long lastLog = DateTime.Now.Ticks / TimeSpan.TicksPerSecond + 5;

                while (!cancelToken)
                {
                    lock (sb)
                    {
                        if (sb.Length > 0)
                        {
                            try
                            {
                                string log = sb.ToString();
                                sw.Write(log);
                                loglen += sb.Length;
                                // flushLen adds the running total loglen, not just this batch,
                                // e.g. batches of 100 and 200 characters give loglen 300 and
                                // flushLen 400.
                                flushLen += loglen;
                                sb.Clear();
                                if (flushLen >= 128000 || ((DateTime.Now.Ticks / TimeSpan.TicksPerSecond) >= lastLog))
                                {
                                    sw.Flush();
                                    flushLen = 0;
                                    lastLog = DateTime.Now.Ticks / TimeSpan.TicksPerSecond + 60;
                                }
                                // At 20,000,000 characters the file is closed and the counters
                                // reset; leaving the inner loop makes the outer loop open a new
                                // file.
                                if (loglen >= 20000000)
                                {
                                    loglen = 0;
                                    flushLen = 0;
                                    sw.Flush();
                                    sw.Close();
                                    fs.Close();
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                try
                                {
                                    sw?.Close();
                                    fs?.Close();
                                }
                                catch { }
                                OnLoggingError?.Invoke(ex.ToString());
                                // A write error is reported and ends the task without the final
                                // write below.
                                return;
                            }
                        }
                    }
                    System.Threading.Thread.Sleep(250);
                }
            } while (!cancelToken);

            // What is left when logging stops is written, and the file closed.
            try
            {
                lock (sb)
                {
                    sw.Write(sb.ToString());
                    sb.Clear();
                }
                sw.Close();
            }
            catch { }
        }

        private void stop()
        {
            try
            {
                sw?.Close();
            }
            catch { }
        }
    }
}
