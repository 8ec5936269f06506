/*
 * Records startup timing and process metrics as one text line each, appended to performance.log
 * under the local application data folder. The public recorders format a line stamped with
 * wall-clock time and milliseconds on a shared process clock, and pass it to Enqueue.
 * ScheduleWriter uses an interlocked flag so at most one DrainQueue task is queued or running at a
 * time. WriterIdle tells Flush when the queue was last seen empty. Failures are swallowed
 * throughout, so recording never throws into callers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace WPFPasterEditor
{
    /// <summary>
    /// 启动性能诊断工具。
    ///
    /// 日志先进入内存队列，再由单个后台线程追加写入文件。UI 线程只会把字符串入队，文件 I/O 不会
    /// 直接阻塞搜索窗口/MSEdgeWebView2 首屏，同时也避免多线程同时写文件造成顺序混乱。
    /// </summary>
    internal static class PerformanceDiagnostics
    {
        /// <summary>
        /// Lines are held here in enqueue order; only DrainQueue removes them.
        /// </summary>
        private static readonly ConcurrentQueue<string> PendingLines = new ConcurrentQueue<string>();
        /// <summary>
        /// The "+Nms" field of every line reads this clock, so its zero point is when the class is
        /// first initialized.
        /// </summary>
        private static readonly Stopwatch ProcessClock = Stopwatch.StartNew();
        /// <summary>
        /// Serializes the append to the log file inside DrainQueue.
        /// </summary>
        private static readonly object WriterGate = new object();
        /// <summary>
        /// Starts signalled because nothing is pending. ScheduleWriter resets it, and a drain that
        /// leaves the queue empty sets it again; Flush waits on it.
        /// </summary>
        private static readonly ManualResetEventSlim WriterIdle = new ManualResetEventSlim(true);
        /// <summary>
        /// 0 means no drain is scheduled, and 1 means one is queued or running; it is changed only
        /// through Interlocked.
        /// </summary>
        private static int _writerScheduled;

        public static void MarkProcessStarted()
        {
            // 访问静态对象会触发静态构造函数，从而把计时起点固定到应用程序入口。
            GC.KeepAlive(ProcessClock);
        }

        public static void RecordProcessMilestone(
            string operation,
            Dispatcher dispatcher = null,
            string details = null)
        {
            int threadId = Thread.CurrentThread.ManagedThreadId;
            // This is true only when a dispatcher is given and the caller is on its thread; a null
            // dispatcher always reports false.
            bool onUiThread = dispatcher != null && dispatcher.Thread.ManagedThreadId == threadId;
            string suffix = string.IsNullOrWhiteSpace(details) ? string.Empty : " " + details.Trim();
            // Index {1} appears twice, so a milestone at 1234 ms reads "+1234ms …
            // processElapsedMs=1234".
            Enqueue(string.Format(
                CultureInfo.InvariantCulture,
                "{0:O} +{1}ms op={2} processElapsedMs={1} thread={3} uiThread={4}{5}",
                DateTimeOffset.Now,
                ProcessClock.ElapsedMilliseconds,
                SanitizeToken(operation),
                threadId,
                onUiThread ? "true" : "false",
                suffix));
        }

        /// <summary>
        /// Timing starts here and a line is written only when the result is disposed, so wrap the
        /// timed work in a using block; an undisposed measurement writes nothing.
        /// </summary>
        public static IDisposable Measure(
            string operation,
            Dispatcher dispatcher = null,
            string details = null)
        {
            return new Measurement(operation, dispatcher, details);
        }

        public static void Record(
            string operation,
            long elapsedMilliseconds,
            Dispatcher dispatcher = null,
            string details = null)
        {
                int threadId = Thread.CurrentThread.ManagedThreadId;
                bool onUiThread = dispatcher != null && dispatcher.Thread.ManagedThreadId == threadId;
                string suffix = string.IsNullOrWhiteSpace(details) ? string.Empty : " " + details.Trim();
                // A negative elapsed value is written as 0. The uiThread flag describes the thread
                // that records the line, not the thread that did the work.
                Enqueue(string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:O} +{1}ms op={2} elapsedMs={3} thread={4} uiThread={5}{6}",
                    DateTimeOffset.Now,
                    ProcessClock.ElapsedMilliseconds,
                    SanitizeToken(operation),
                    Math.Max(0, elapsedMilliseconds),
                    threadId,
                    onUiThread ? "true" : "false",
                    suffix));
        }

        public static void RecordRuntimeSnapshot(string operation)
        {
            // 按固定名称统计系统中的 msedgewebview2 进程数量，不读取进程的可执行路径。
            try
            {
                using (Process current = Process.GetCurrentProcess())
                {
                    int webViewCount = 0;
                    // This counts every process on the system with that name, not just this app's
                    // children; each one is disposed at once to release its handle.
                    foreach (Process process in Process.GetProcessesByName("msedgewebview2"))
                    {
                        webViewCount++;
                        process.Dispose();
                    }

                    // Snapshot lines carry elapsedMs=0 and uiThread=false. Bytes are divided by
                    // 1048576, so 157286400 bytes prints as 150.0.
                    Record(
                        operation,
                        0,
                        null,
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "workingSetMb={0:F1} privateMb={1:F1} threads={2} systemWebViewProcesses={3}",
                            current.WorkingSet64 / 1048576.0,
                            current.PrivateMemorySize64 / 1048576.0,
                            current.Threads.Count,
                            webViewCount));
                }
            }
            catch
            {
                // RuntimeSnapshot 只是辅助指标；进程状态暂时不可读不应影响主启动或关闭流程。
            }
        }

        /// <summary>
        /// A negative timeout is clamped to 0 so it never becomes an infinite wait. The result of
        /// Wait is ignored, so callers cannot tell whether the queue actually drained.
        /// </summary>
        public static void Flush(int timeoutMilliseconds = 500)
        {
            // 关闭流程会主动等待一次队列排空；强制快速关闭路径可传入 0，只请求后台写入不逗留。
            if (!PendingLines.IsEmpty)
            {
                // If a drain is already running, this call does nothing; that drain's finally
                // block picks up the remaining lines.
                ScheduleWriter();
            }

            try
            {
                WriterIdle.Wait(Math.Max(0, timeoutMilliseconds));
            }
            catch
            {
                // 诊断不能把退出路径变成新的失败点；磁盘忙或应用正在退出时最多丢失诊断行。
            }
        }

        private static string SanitizeToken(string value)
        {
            // A null or blank operation becomes "unknown". Spaces and line breaks become
            // underscores, so op= stays one token and each record stays on one line.
            if (string.IsNullOrWhiteSpace(value))
            {
                return "unknown";
            }

            return value.Replace(' ', '_').Replace('\r', '_').Replace('\n', '_');
        }

        private static void Enqueue(string line)
        {
            // The line is queued before scheduling, so either the new drain or a running drain's
            // final emptiness check will see it.
            PendingLines.Enqueue(line);
            ScheduleWriter();
        }

        private static void ScheduleWriter()
        {
            // 同一个原子标记保证只有一个后台排空任务在运行，
            // 避免为每一行日志创建一个线程池任务。
            if (Interlocked.CompareExchange(ref _writerScheduled, 1, 0) != 0)
            {
                return;
            }

            // 在触发写入前清除 Idle，确保 Flush 看到的是“已入队但尚未写完”的状态。
            WriterIdle.Reset();
            Task.Run(DrainQueue);
        }

        private static void DrainQueue()
        {
            try
            {
                // A drain takes every line queued so far, then opens the file once per batch in
                // append mode as UTF-8 without a BOM; lines arriving during the write wait for the
                // next drain.
                var batch = new List<string>(32);
                string line;
                while (PendingLines.TryDequeue(out line))
                {
                    batch.Add(line);
                }

                if (batch.Count > 0)
                {
                    lock (WriterGate)
                    {
                        string directory = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "WPFPasterEditor",
                            "logs");
                        Directory.CreateDirectory(directory);

                        using (var writer = new StreamWriter(
                            Path.Combine(directory, "performance.log"),
                            true,
                            new UTF8Encoding(false)))
                        {
                            foreach (string item in batch)
                            {
                                writer.WriteLine(item);
                            }
                        }
                    }
                }
            }
            catch
            {
                // 诊断日志永远不能中断业务流程。
            }
            finally
            {
                // The flag is cleared before the queue is checked, so an Enqueue after this point
                // can schedule its own drain. A line whose Enqueue hit the still-set flag is
                // caught by the check below.
                Interlocked.Exchange(ref _writerScheduled, 0);

                // 后台任务结束时可能又有新日志入队；需要再次尝试启动写入器。
                if (!PendingLines.IsEmpty)
                {
                    // WriterIdle stays reset because ScheduleWriter resets it again, so Flush
                    // keeps waiting while work remains.
                    ScheduleWriter();
                }
                else
                {
                    WriterIdle.Set();

                    // 关闭前最后一次入队会与“任务返回→Set Idle”交错，导致 Flush 过早认为队列已空。
                    // 任务退出后再检查一次；若发现新行，用重新触发的后台任务补齐。
                    if (!PendingLines.IsEmpty)
                    {
                        WriterIdle.Reset();
                        ScheduleWriter();
                    }
                }
            }
        }

        /// <summary>
        /// Captures the start thread and starts its stopwatch when constructed, then emits exactly
        /// one line on its first Dispose.
        /// </summary>
        private sealed class Measurement : IDisposable
        {
            private readonly string _operation;
            private readonly Dispatcher _dispatcher;
            private readonly string _details;
            private readonly bool _startedOnUiThread;
            private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
            /// <summary>
            /// Field initializers run before the constructor body, so _threadId is already set when
            /// the constructor compares it with the dispatcher's thread.
            /// </summary>
            private readonly int _threadId = Thread.CurrentThread.ManagedThreadId;
            private bool _disposed;

            public Measurement(string operation, Dispatcher dispatcher, string details)
            {
                _operation = operation;
                _dispatcher = dispatcher;
                _details = details;
                _startedOnUiThread = dispatcher != null &&
                                     dispatcher.Thread.ManagedThreadId == _threadId;
            }

            public void Dispose()
            {
                // Repeated Dispose calls return here, so a measurement never logs twice.
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                _stopwatch.Stop();

                string suffix = string.IsNullOrWhiteSpace(_details) ? string.Empty : " " + _details.Trim();
                // The line reports the starting thread, because the thread that disposes the
                // measurement may be a different one.
                Enqueue(string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:O} +{1}ms op={2} elapsedMs={3} startThread={4} startUiThread={5}{6}",
                    DateTimeOffset.Now,
                    ProcessClock.ElapsedMilliseconds,
                    SanitizeToken(_operation),
                    _stopwatch.ElapsedMilliseconds,
                    _threadId,
                    _startedOnUiThread ? "true" : "false",
                    suffix));
            }
        }
    }
}
