// Stand-in for the test engine's logging: named sources, listeners fed from one background queue,
// and the session log file.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using OpenTap.Diagnostic;

namespace OpenTap.Diagnostic
{
    public enum LogEventType { Error = 10, Warning = 20, Information = 30, Debug = 40 }

    /// <summary> One log message. </summary>
    public class Event
    {
        public LogEventType EventType { get; }
        public string Source { get; }
        /// <summary> UTC time in ticks. </summary>
        public long Timestamp { get; }
        public string Message { get; }

        public Event(LogEventType eventType, string source, string message)
        {
            EventType = eventType;
            Source = source;
            Message = message;
            Timestamp = DateTime.UtcNow.Ticks;
        }
    }

    /// <summary> Receives the log events in the order they were written. </summary>
    public interface ILogListener
    {
        void EventsLogged(IEnumerable<Event> events);
        void Flush();
    }
}

namespace OpenTap
{
    public class TraceSource
    {
        public string Name { get; }
        internal TraceSource(string name) => Name = name;
        public void Flush() => Log.Flush();
        public override string ToString() => Name;
    }

    public static class Log
    {
        static readonly List<ILogListener> listeners = new List<ILogListener>();
        static readonly BlockingCollection<Event> queue = new BlockingCollection<Event>();
        static long written, delivered;

        static Log()
        {
            new Thread(Deliver) { IsBackground = true, Name = "Log" }.Start();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Flush();
        }

        static void Deliver()
        {
            foreach (var evt in queue.GetConsumingEnumerable())
            {
                ILogListener[] current;
                lock (listeners) current = listeners.ToArray();
                foreach (var listener in current)
                {
                    try { listener.EventsLogged(new[] { evt }); }
                    catch { /* a failing listener must not stop the others */ }
                }
                Interlocked.Increment(ref delivered);
            }
        }

        public static TraceSource CreateSource(string name) => new TraceSource(name);

        public static void AddListener(ILogListener listener)
        {
            lock (listeners) listeners.Add(listener);
        }

        internal static void RemoveListener(ILogListener listener)
        {
            lock (listeners) listeners.Remove(listener);
        }

        /// <summary> Waits until every event written so far has reached the listeners. </summary>
        public static void Flush()
        {
            var target = Interlocked.Read(ref written);
            var timeout = Stopwatch.StartNew();
            while (Interlocked.Read(ref delivered) < target && timeout.ElapsedMilliseconds < 5000)
                Thread.Sleep(1);
            ILogListener[] current;
            lock (listeners) current = listeners.ToArray();
            foreach (var listener in current) listener.Flush();
        }

        static void Write(TraceSource source, LogEventType type, string message, object[] args)
        {
            if (args != null && args.Length > 0) message = string.Format(message, args);
            Interlocked.Increment(ref written);
            queue.Add(new Event(type, source?.Name ?? "", message));
        }

        static string Timed(Stopwatch timer, string message) => $"{message} [{timer.Elapsed.TotalMilliseconds:0.0} ms]";

        public static void Debug(this TraceSource trace, string message, params object[] args) => Write(trace, LogEventType.Debug, message, args);
        public static void Info(this TraceSource trace, string message, params object[] args) => Write(trace, LogEventType.Information, message, args);
        public static void Warning(this TraceSource trace, string message, params object[] args) => Write(trace, LogEventType.Warning, message, args);
        public static void Error(this TraceSource trace, string message, params object[] args) => Write(trace, LogEventType.Error, message, args);

        public static void Debug(this TraceSource trace, Stopwatch timer, string message, params object[] args) => Write(trace, LogEventType.Debug, Timed(timer, message), args);
        public static void Warning(this TraceSource trace, Stopwatch timer, string message, params object[] args) => Write(trace, LogEventType.Warning, Timed(timer, message), args);
        public static void Error(this TraceSource trace, Stopwatch timer, string message, params object[] args) => Write(trace, LogEventType.Error, Timed(timer, message), args);

        public static void Debug(this TraceSource trace, Exception exception) => Write(trace, LogEventType.Debug, exception.ToString(), null);

        public static void Error(this TraceSource trace, Exception exception)
        {
            Write(trace, LogEventType.Error, exception.Message, null);
            Write(trace, LogEventType.Debug, exception.ToString(), null);
        }
    }

    /// <summary> Writes every log event to one text file. </summary>
    public static class SessionLogs
    {
        class FileListener : ILogListener
        {
            readonly StreamWriter writer;
            public FileListener(string path) => writer = new StreamWriter(path, true) { AutoFlush = true };

            public void EventsLogged(IEnumerable<Event> events)
            {
                lock (writer)
                    foreach (var e in events)
                        writer.WriteLine($"{new DateTime(e.Timestamp):yyyy-MM-dd HH:mm:ss.fff} ; {e.Source,-16} ; {e.EventType,-11} ; {e.Message}");
            }

            public void Flush()
            {
                lock (writer) writer.Flush();
            }
        }

        static FileListener current;

        /// <summary> Starts writing the log to logFile, in place of any earlier file. </summary>
        public static void Initialize(string logFile)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logFile)));
            var next = new FileListener(logFile);
            if (current != null) Log.RemoveListener(current);
            current = next;
            Log.AddListener(next);
        }
    }
}
