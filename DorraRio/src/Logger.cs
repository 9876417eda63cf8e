using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace DorraRio
{
    /// <summary>
    /// Logs diagnostic information such as debug messages and errors. 
    /// </summary>
    public class Logger
    {
        #region Variables

        /// <summary>
        /// Singleton instance of Logger
        /// </summary>
        private static Logger instance = null;

        /// <summary>
        /// Lock object
        /// </summary>
        private static readonly object padlock = new object();

        /// <summary>
        /// TraceSource used for tracing.
        /// </summary>
        private TraceSource source;

        /// <summary>
        /// Lock context
        /// </summary>
        static ReaderWriterLockSlim _readWriteLock = new ReaderWriterLockSlim();

        /// <summary>
        /// File cache holding the debug log file.
        /// </summary>
        private readonly InsightsFileCache fileCache;

        /// <summary>
        /// Identifier of the next trace event.
        /// </summary>
        private int loggerIndex = 1;

        /// <summary>
        /// Flag to if file logging should be enabled.
        /// </summary>
        public static bool EnableFileLogging = false;

        #endregion

        /// <summary>
        /// EventHandler for logging received.
        /// </summary>
        public event EventHandler<String> OnLogReceived;

        /// <summary>
        /// Default constructor
        /// </summary>
        private Logger()
        {
            // The debug flag selects the debug log file in the cache; this file cache is used only
            // for the lines Log writes.
            this.fileCache = new InsightsFileCache(isDebugLogFile: true);
            source = new TraceSource("DorraRio");
            // The switch starts at Off, so the trace source emits nothing until a caller raises
            // Switch.Level. File logging and OnLogReceived do not depend on this level.
            source.Switch = new SourceSwitch("DorraRio") { Level = SourceLevels.Off };
        }

        /// <summary>
        /// Writes an error message related to specified exception to a log.
        /// </summary>
        /// <param name="exception"> The exception to log.</param>
        /// <param name="additionalInfo"> Additional information to be logged.</param>
        public void Log(Exception exception, String additionalInfo)
        {
            // Only the exception's message is logged, not its stack trace. The exception must not
            // be null.
            Log($"{exception.Message} - additionalInfo : {additionalInfo}", type: TraceEventType.Error);
        }

        /// <summary>
        /// Log an TraceEvent
        /// </summary>
        /// <param name="info"> info message to be logged.</param>
        /// <param name="type"> severity of the log event.</param>
        public void Log(String info, TraceEventType type = TraceEventType.Information)
        {
            // Each call takes the next event id, atomically, so ids follow call order on the single
            // instance even when threads log at once.
            source.TraceEvent(type, Interlocked.Increment(ref loggerIndex) - 1, info);
            if (EnableFileLogging)
            {
                // The append runs on the thread pool and the caller waits for it. Log returns only
                // after the line is written, or after the write has failed and been reported.
                Task.Run(async () => await AddLineToLogFile(traceLogInfo: new TraceLogInfo(info, type))).Wait();
            }
            // Subscribers get the bare message, without its severity. They are raised whether or
            // not file logging is on.
            OnLogReceived?.Invoke(this, info);
        }

        /// <summary>
        /// Gets the Switch used for controlling the logging state.
        /// </summary>
        public SourceSwitch Switch
        {
            get
            {
                return source.Switch;
            }

        } // Switch

        #region Singleton

        /// <summary>
        /// Instance of Logger.
        /// </summary>
        public static Logger Instance
        {
            get
            {
                // The instance is created on first use, and every read takes the lock, so only one
                // Logger is ever built.
                lock (padlock)
                {
                    if (instance == null)
                    {
                        instance = new Logger();
                    }
                    return instance;
                }
            }
        } // Instance

        #endregion

        /// <summary>
        ///  Writes a line to the debug log file in local storage.
        /// </summary>
        /// <param name="traceLogInfo"></param>
        /// <returns>True if able to write contents to log file. Return false otherwise.</returns>
        private async Task<bool> AddLineToLogFile(TraceLogInfo traceLogInfo)
        {
            bool sucess = false;

            try
            {
                // The semaphore lets only one debug-file write run at a time.
                await LockManager.SemaphoreDebugFileLock.WaitAsync();
                // When the cache reports the log file unusable, nothing is written and false is
                // returned, without an error.
                var ableToEnsure = this.fileCache.IsLogFileValid();
                if (ableToEnsure)
                {
                    sucess = await this.fileCache.AppendFileContents(false, traceLogInfo.toString());
                }
            }
            catch (Exception)
            {
                sucess = false;
                // The failure goes to the trace source directly, not back through Log. Otherwise a
                // failing write could start another file write.
                source.TraceEvent(TraceEventType.Information, Interlocked.Increment(ref loggerIndex) - 1, "Unable to write debug log file");
            }
            finally
            {
                LockManager.SemaphoreDebugFileLock.Release();
            }

            return sucess;
        }
    }
}
