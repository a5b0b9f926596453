/*
 * Runs an executable with an argument string and no window, waits for it to exit and returns its
 * exit code. It can also send each stdout and stderr line to the debug log, gather both streams
 * into one string, or both. The constructor builds one Process with redirected streams. Each Start
 * call stores the logging and collecting flags in fields, attaches line handlers, starts the
 * process and reads both streams asynchronously through one shared handler. A finally block
 * detaches the handlers and clears the process id and collector, so the same instance can be
 * started again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using log4net;

namespace EvraRio
{
    /// <summary>
    /// https://stackoverflow.com/questions/4291912/process-start-how-to-get-the-output
    /// https://stackoverflow.com/questions/285760/how-to-spawn-a-process-and-capture-its-stdout-in-net
    /// </summary>
    class WinProcessExecutionHelper
    {
        public const string ErrMsgUnexpectedProcessReuse = "Unexpected process reuse signaled by Process.Start().";
        public const string ErrMsgFailedToStopProcess = "Unexpectedly, process id {0} signals it's still running.";

        public const string WrnMsgErrorHiddenWhileCollectingStdoutInMemory = "WARNING! An error was hidden. It appeared while collecting stdout in memory. Details: {0}";
        public const string WrnMsgErrorHiddenWhileCollectingStderrInMemory = "WARNING! An error was hidden. It appeared while collecting stderr in memory. Details: {0}";

        public FileInfo Exe { get; private set; }
        public String Args { get; private set; }

        public WinProcessExecutionHelper(FileInfo exe, string args)
        {
            this.Exe = exe;
            this.Args = args;
            // UseShellExecute must be false for the streams to be redirected, and CreateNoWindow
            // keeps the child from opening a console window.
            process = new Process()
            {
                StartInfo = new ProcessStartInfo(Exe.FullName, Args)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                }
            };
        }

        /// <summary>
        /// Runs without collecting; the collected-output value is discarded.
        /// </summary>
        public int Start(bool logStandardStreams)
        {
            string collectedStandardStreams;
            return Start(logStandardStreams, false, out collectedStandardStreams);
        }

        /// <summary>
        /// Runs and returns stdout and stderr merged into one string, one line per received line.
        /// </summary>
        public int Start(bool logStandardStreams, out string collectedStandardStreams)
        {
            return Start(logStandardStreams, true, out collectedStandardStreams);
        }

        int Start(bool logStandardStreams, bool enableStandardStreamsCollection, out string collectedStandardStreams)
        {
            logger.Debug("Executing process with args: \"" + process.StartInfo.FileName + "\" " + process.StartInfo.Arguments);

            this.logStandardStreams = logStandardStreams;
            this.collectStandardStreamsInMemory = enableStandardStreamsCollection;

            DataReceivedEventHandler oHandler = null;
            DataReceivedEventHandler eHandler = null;
            // Handlers are attached only when logging or collecting is on; otherwise the
            // redirected output is still read but dropped.
            if (this.logStandardStreams || collectStandardStreamsInMemory)
            {
                AddStandardStreamEventHandlers(ref process, ref oHandler, ref eHandler);

                if (enableStandardStreamsCollection)
                {
                    // Initializing here the collector Stdout stream, even if we may
                    // not end up using, since wa sure that we won't have an exception because of it
                    this.standardStreamsCollectorStream = new StringWriter();
                }
            }

            try
            {
                // The process id is reset to the sentinel before starting and replaced by the real
                // id once Start succeeds; log lines show it in brackets.
                processId = noProcessId;
                if (!process.Start())
                {
                    throw new Exception(ErrMsgUnexpectedProcessReuse);
                }
                var pid = processId = process.Id;
                logger.Debug(string.Format("Started process with id: {0}", pid));

                // Asynchronous reading can begin only after Start. It runs during WaitForExit so
                // the child is not left blocked on a full pipe.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // The parameterless WaitForExit also waits for the asynchronous readers to reach
                // end of stream, so every line has been handled before the collector is read.
                process.WaitForExit();

                process.CancelOutputRead();
                process.CancelErrorRead();
                // A process that still reports running here is treated as an error carrying its
                // pid.
                if (!process.HasExited)
                {
                    throw new Exception(string.Format(ErrMsgFailedToStopProcess, pid));
                }

                logger.Debug(string.Format("Process id {0} finished with exit status code: {1}",
                    pid, process.ExitCode));

                if (enableStandardStreamsCollection)
                {
                    this.standardStreamsCollectorStream.Flush();
                    // Stdout "a" and stderr "b" give "a" and "b" lines in arrival order, each
                    // ended by the environment newline, plus an empty line for each stream's
                    // closing event.
                    collectedStandardStreams = this.standardStreamsCollectorStream.ToString();
                }
                else
                {
                    collectedStandardStreams = null;
                }

                return process.ExitCode;
            }
            finally
            {
                // This runs on success and on any exception, including a failed Start, so handlers
                // do not pile up on the reused Process across calls.
                RemoveStandardStreamEventHandlersAndCleanupStuff(ref process, ref oHandler, ref eHandler);
            }
        }

        private void OnOutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            ProcessDataReceivedEvent(true, e);
        }

        private void OnErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            ProcessDataReceivedEvent(false, e);
        }

        private void ProcessDataReceivedEvent(bool isForStdout, DataReceivedEventArgs e)
        {
            // e.Data is null on the final event when a stream closes; it becomes an empty string,
            // so that event still logs and adds an empty line.
            var data = string.IsNullOrEmpty(e.Data) ? "" : e.Data; // avoiding e.Data == null

            if (logStandardStreams)
            {
                // "SO" marks stdout and "SE" stderr, e.g. "SO(1234): text".
                logger.Debug((isForStdout ? "SO" : "SE") + string.Format("({0}): {1}", processId, data));
            }
            if (collectStandardStreamsInMemory)
            {
                try
                {
                    // Stdout and stderr events arrive on different threads and share this writer,
                    // so each line is written under a lock; whole lines from the two streams
                    // interleave in arrival order.
                    lock (standardStreamsCollectorLock)
                    {
                        standardStreamsCollectorStream.WriteLine(data);
                    }
                }
                catch (Exception ex)
                {
                    var whatMsg = isForStdout ?
                        WrnMsgErrorHiddenWhileCollectingStdoutInMemory :
                        WrnMsgErrorHiddenWhileCollectingStderrInMemory;

                    // A write failure is logged and swallowed so one bad line does not stop the
                    // reading thread or fail the run.
                    logger.Warn(string.Format(whatMsg, ex.Message), ex);
                    // Not throwing! Just warning!
                }
            }
        }

        /// <summary>
        /// The created delegates are stored in the caller's variables because removal with -= needs
        /// the same delegate instances.
        /// </summary>
        private void AddStandardStreamEventHandlers(
            ref Process p, ref DataReceivedEventHandler oHandler, ref DataReceivedEventHandler eHandler)
        {
            p.OutputDataReceived += (oHandler = new DataReceivedEventHandler(OnOutputDataReceived));
            p.ErrorDataReceived += (eHandler = new DataReceivedEventHandler(OnErrorDataReceived));
        }

        private void RemoveStandardStreamEventHandlersAndCleanupStuff(
            ref Process p, ref DataReceivedEventHandler oHandler, ref DataReceivedEventHandler eHandler)
        {
            processId = noProcessId;
            if (standardStreamsCollectorStream != null)
            {
                standardStreamsCollectorStream = null;
            }

            // The null checks cover runs where neither logging nor collecting was on and no
            // handlers were attached.
            if (oHandler != null)
                p.OutputDataReceived -= oHandler;
            if (eHandler != null)
                p.ErrorDataReceived -= eHandler;
        }

        Process process;
        /// <summary>
        /// processId holds this sentinel whenever no process is running.
        /// </summary>
        const int noProcessId = -2362489;
        int processId;
        /// <summary>
        /// Set on each Start call and read by the handlers on the reader threads.
        /// </summary>
        bool logStandardStreams;
        bool collectStandardStreamsInMemory;
        /// <summary>
        /// Non-null only during a collecting run; shared by both stream handlers.
        /// </summary>
        StringWriter standardStreamsCollectorStream;
        readonly object standardStreamsCollectorLock = new object();
        /// <summary>
        /// The logger name is "Main." followed by the type name.
        /// </summary>
        static ILog logger = LogManager.GetLogger("Main." + typeof(WinProcessExecutionHelper));
    }
}
