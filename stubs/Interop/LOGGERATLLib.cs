// Stand-in for the LOGGERATL COM type library (log manager and log clients), which cannot be had here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace LOGGERATLLib {
    /// <summary>
    /// Log levels. The files of the project were written against several versions of the library,
    /// so every name they use stands here, on four severities (the lower, the more severe).
    /// </summary>
    public enum enLogLevel {
        logERROR = 1, enLogLevelError = 1, enLogLevel_ERROR = 1, LOG_ERR = 1, LOG_ERROR = 1,
        enLogLevelWarning = 2, LOG_WARN = 2,
        logDETAILED = 3, enLogLevelInfo = 3, enLogLevel_INFO = 3, enLogLevel_MESSAGE = 3, LOG_INF = 3, LOG_SUC = 3,
        logVERY_DETAILED = 4, enLogLevelDebug = 4, enLogLevel_DEBUG = 4, LOG_DEBUG = 4
    }
    public enum enLogCreationInterval { Day }
    public enum enLogDeletionInterval { Day }

    public interface ILogClient {
        void Log(enLogLevel level, string functionName, string data, bool specialMark, [Optional, DefaultParameterValue((short)0)] short sublevel);
    }
    public interface ILogClient2 {
        DateTime LastLogTimeStamp { get; }
    }
    public interface LogClient : ILogClient { }
    public interface ILogConsole2 { string Settings { get; set; } }
    public interface LogCache_Folder { }
    public interface ILogManagerConsole {
        uint BackGroundColor { get; set; }
    }
    public interface ILogManager {
        ILogManagerConsole GetConsole();
        LogClient GetLogClient(string className, string instanceName);
        void ReleaseLogClient(string className, string instanceName);
        void ClearConsole();
        void DisplayConsole(bool display, string title, int parentHwnd, bool child, bool displayTopToolbar, bool displayBottomToolbar, int left, int top, int width, int height);
        int GetConsoleHwnd();
        void LockConsole(bool @lock);
        void MoveConsoleWindow(int left, int top, int width, int height);
        void SetCreationPeriod(enLogCreationInterval interval, short quantity, short maxFileSizeKb);
        void SetDeletionPeriod(enLogDeletionInterval interval, short quantity);
        void SetDiskLogLevel(enLogLevel level);
        void SetLogPath(string logPath, bool forceCreation);
        void SetScreenLogLevel(enLogLevel level);
    }
    public interface ILogManager2 {
        string GetCurrentLogFileName();
        void RenameLogClient(string oldName, string newName);
        object GetLogClientAsVariant(string typeName, string instanceName);
    }
    public interface ILogManager3 {
        bool CacheActive { get; set; }
        LogCache_Folder CacheFolder { get; }
    }
    public interface LogManager : ILogManager { }

    /// <summary>
    /// Keeps one client per class and instance name; each client writes one line per call,
    /// "time level class[instance].function: text", to the file of the day under the log path
    /// (when the level reaches the disk level) and to the console (when it reaches the screen level).
    /// There is no console window here: the window calls do nothing.
    /// </summary>
    public class LogManagerClass : LogManager, ILogManager, ILogManager2, ILogManager3, ILogManagerConsole {
        private readonly Dictionary<string, Client> clients_ = new Dictionary<string, Client>();
        private readonly object lock_ = new object();
        private string logPath_;
        private enLogLevel diskLevel_ = enLogLevel.LOG_DEBUG;
        private enLogLevel? screenLevel_;

        public uint BackGroundColor { get; set; }
        public bool CacheActive { get; set; }
        public LogCache_Folder CacheFolder { get; }

        public ILogManagerConsole GetConsole() { return this; }

        public LogClient GetLogClient(string className, string instanceName) {
            lock (lock_) {
                string key = className + "[" + instanceName + "]";
                if (!clients_.TryGetValue(key, out Client client)) {
                    client = new Client(this, key);
                    clients_[key] = client;
                }
                return client;
            }
        }
        public void ReleaseLogClient(string className, string instanceName) {
            lock (lock_) clients_.Remove(className + "[" + instanceName + "]");
        }
        public object GetLogClientAsVariant(string typeName, string instanceName) { return GetLogClient(typeName, instanceName); }
        public void RenameLogClient(string oldName, string newName) {
            lock (lock_) {
                if (clients_.Remove(oldName, out Client client)) {
                    client.Name = newName;
                    clients_[newName] = client;
                }
            }
        }

        public void SetLogPath(string logPath, bool forceCreation) {
            if (forceCreation) Directory.CreateDirectory(logPath);
            logPath_ = logPath;
        }
        public void SetDiskLogLevel(enLogLevel level) { diskLevel_ = level; }
        public void SetScreenLogLevel(enLogLevel level) { screenLevel_ = level; }
        public string GetCurrentLogFileName() {
            return logPath_ == null ? null : Path.Combine(logPath_, DateTime.Now.ToString("yyyyMMdd") + ".log");
        }

        public void SetCreationPeriod(enLogCreationInterval interval, short quantity, short maxFileSizeKb) { }
        public void SetDeletionPeriod(enLogDeletionInterval interval, short quantity) { }
        public void ClearConsole() { }
        public void DisplayConsole(bool display, string title, int parentHwnd, bool child, bool displayTopToolbar, bool displayBottomToolbar, int left, int top, int width, int height) { }
        public int GetConsoleHwnd() { return 0; }
        public void LockConsole(bool @lock) { }
        public void MoveConsoleWindow(int left, int top, int width, int height) { }

        private void Write(DateTime time, enLogLevel level, string name, string functionName, string data) {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}.{3}: {4}", time, level, name, functionName, data);
            lock (lock_) {
                string fileName = GetCurrentLogFileName();
                if (fileName != null && level <= diskLevel_) File.AppendAllText(fileName, line + Environment.NewLine);
                if (screenLevel_ != null && level <= screenLevel_) Console.WriteLine(line);
            }
        }

        private class Client : LogClient, ILogClient2 {
            private readonly LogManagerClass manager_;
            public string Name;
            public DateTime LastLogTimeStamp { get; private set; }

            public Client(LogManagerClass manager, string name) { manager_ = manager; Name = name; }

            public void Log(enLogLevel level, string functionName, string data, bool specialMark, short sublevel = 0) {
                LastLogTimeStamp = DateTime.Now;
                manager_.Write(LastLogTimeStamp, level, Name, functionName, (specialMark ? "* " : "") + data);
            }
        }
    }
}
