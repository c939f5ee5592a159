/*
 * Writes log lines to one file in a fixed folder under the user's local application data, and
 * passes each written line to LogEventCenter subscribers. A level method adds the caller's file,
 * method, line and column. FormatMsg adds date, time and level and echoes the line to Trace.
 * WriteLog appends it under a static lock, and the same lock also guards creation of the shared
 * instance.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace loggers
{
    public class loger
    {
        /// <summary>
        /// Only FormatMsg uses it, and the member name rather than the number appears in the line,
        /// e.g. [warn].
        /// </summary>
        private enum Loglevel
        {
            debug = 0,
            info = 1,
            warn = 2,
            error = 3,
            alert = 4,
        }

        /// <summary>
        /// Opened on the first write and kept open between writes; set to null on rotation so the
        /// next write opens the new file.
        /// </summary>
        private StreamWriter m_StreamWriter;
        /// <summary>
        /// Used both for creating the singleton and as WriteLog's write lock, so a write and the
        /// first Instance access wait on each other.
        /// </summary>
        static private readonly object m_singltonHelper = new object();
        static private loger instance = null;
        /// <summary>
        /// The local application-data folder with any trailing backslash removed, followed by a
        /// fixed subfolder that ends in a backslash.
        /// </summary>
        static private string m_path = string.Format("{0}\\PelvaDor\\Raltero\\Logs\\", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).TrimEnd(new[] { '\\' })); 
        /// <summary>
        /// 2 * 1024 * 1024 = 2,097,152 bytes, checked before each line, so a file can pass it by up
        /// to one line before it is rotated.
        /// </summary>
        static private Int64 MAX_LOG_LENGTH = 2 * 1024 * 1024;//2MB
        static private int BUFFER_SIZE = 4 * 1024;//4KB

        private string m_name { get; set; }

        /// <summary>
        /// With the default name, m_name becomes the log folder plus run.log; the folder is created
        /// here if it is absent.
        /// </summary>
        private loger(string name = "run")
        {
            m_logevent = new LogEventCenter();
            if (!Directory.Exists(m_path))
                Directory.CreateDirectory(m_path);
            m_name = string.Format("{0}\\{1}.log", m_path.TrimEnd(new[] { '\\' }), name);
        }

        public static loger Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (m_singltonHelper)
                    {
                        // The second null test stops two threads that both passed the outer test
                        // from each building an instance.
                        if (instance == null)
                        {
                            instance = new loger();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Replaces the shared instance without taking the lock; the new object has its own
        /// LogEventCenter, so subscribers of the previous one stop receiving lines.
        /// </summary>
        public static void CreateInstance(string name = "run")
        {
            instance = new loger(name);
        }

        public LogEventCenter m_logevent
        {
            get;
            set;
        }

        /// <summary>
        /// Appends the line to the log file and hands it to LogEvent's subscribers. The lock is
        /// static, so instances that share a file never interleave; a full file is moved aside
        /// under its name with the time appended before the next line begins a new one.
        /// </summary>
        void WriteLog(string msg)
        {
            lock (m_singltonHelper)
            {
                // A new FileInfo reads the length from disk on each call, and the flush after
                // every line keeps that length current.
                var file = new FileInfo(m_name);
                if (file.Exists && file.Length >= MAX_LOG_LENGTH)
                {
                    if (m_StreamWriter != null)
                        m_StreamWriter.Dispose();
                    m_StreamWriter = null;
                    // The rotated name is the full path plus a dot and the time down to
                    // milliseconds.
                    File.Move(m_name, string.Format("{0}.{1:yyyyMMddHHmmssfff}", m_name, DateTime.Now));
                }
                if (m_StreamWriter == null)
                {
                    // Append mode creates a missing file and keeps existing content; sharing
                    // ReadWrite and Delete lets other processes read the file or rename it while
                    // it is held.
                    var stream = new FileStream(m_name, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete, BUFFER_SIZE);
                    m_StreamWriter = new StreamWriter(stream, new System.Text.UTF8Encoding(false), BUFFER_SIZE);
                }
                m_StreamWriter.WriteLine(msg);
                m_StreamWriter.Flush();
            }
            // Raised after the lock is released, on the caller's thread, so a slow subscriber
            // delays only this call.
            m_logevent.OnLogEvent(new LogEventArgs { msg = msg });
        }

        private static string FormatMsg(Loglevel level, string msg)
        {
            var now = DateTime.Now;
            var date = now.ToString("yyyy-MM-dd");
            var time = now.ToString("HH:mm:ss.fff");
            // Produces e.g. "<date> <time> | [error] | [file: Main.cs] | ... | text", with the
            // level printed by its enum name.
            var format = string.Format("{0} {1} | [{2}] | {3}", date, time, level, msg);

            Trace.WriteLine(format);

            return format;
        }

        private string TrimFileName(string filename)
        {
            try
            {
                // "C:\src\app\Main.cs" becomes "C:/src/app/Main.cs"; the last '/' is at index 10,
                // so "Main.cs" is returned. With no slash the index is -1 and the whole string is
                // kept.
                var path = filename.Replace("\\", "/");
                var index = path.TrimEnd(new[] { '/' }).LastIndexOf('/');
                return path.Substring(index + 1);
            }
            catch (Exception e)
            {
                // Without debug symbols the frame gives a null file name, so Replace throws and
                // the null is returned, leaving the file field empty.
                Console.WriteLine(e.Message);
            }
            return filename;
        }

        public void Debug(string errmsg)
        {
            // Frame 1 is the method that called Debug, and true asks for file, line and column,
            // which read as 0 when unavailable.
            StackFrame stackFrame = new StackFrame(1, true);
            errmsg = string.Format("[file: {0}] | [func: {1}] | [line: {2}] | [col: {3}] | {4}", TrimFileName(stackFrame.GetFileName()), stackFrame.GetMethod().Name, stackFrame.GetFileLineNumber(), stackFrame.GetFileColumnNumber(), errmsg);

            WriteLog(FormatMsg(Loglevel.debug, errmsg));
        }

        public void Info(string errmsg)
        {
            StackFrame stackFrame = new StackFrame(1, true);
            errmsg = string.Format("[file: {0}] | [func: {1}] | [line: {2}] | [col: {3}] | {4}", TrimFileName(stackFrame.GetFileName()), stackFrame.GetMethod().Name, stackFrame.GetFileLineNumber(), stackFrame.GetFileColumnNumber(), errmsg);

            WriteLog(FormatMsg(Loglevel.info, errmsg));
        }

        public void Warn(string errmsg)
        {
            StackFrame stackFrame = new StackFrame(1, true);
            errmsg = string.Format("[file: {0}] | [func: {1}] | [line: {2}] | [col: {3}] | {4}", TrimFileName(stackFrame.GetFileName()), stackFrame.GetMethod().Name, stackFrame.GetFileLineNumber(), stackFrame.GetFileColumnNumber(), errmsg);

            WriteLog(FormatMsg(Loglevel.warn, errmsg));
        }

        public void Error(string errmsg)
        {
            StackFrame stackFrame = new StackFrame(1, true);
            errmsg = string.Format("[file: {0}] | [func: {1}] | [line: {2}] | [col: {3}] | {4}", TrimFileName(stackFrame.GetFileName()), stackFrame.GetMethod().Name, stackFrame.GetFileLineNumber(), stackFrame.GetFileColumnNumber(), errmsg);

            WriteLog(FormatMsg(Loglevel.error, errmsg));
        }

        public void Alert(string errmsg)
        {
            StackFrame stackFrame = new StackFrame(1, true);
            // Same as Debug at the highest level; no level is filtered out, so every call is
            // written.
            errmsg = string.Format("[file: {0}] | [func: {1}] | [line: {2}] | [col: {3}] | {4}", TrimFileName(stackFrame.GetFileName()), stackFrame.GetMethod().Name, stackFrame.GetFileLineNumber(), stackFrame.GetFileColumnNumber(), errmsg);

            WriteLog(FormatMsg(Loglevel.alert, errmsg));
        }

    }
}
