/*
 * Process-wide logging front that wraps one LogManagerClass instance and implements the logger's
 * manager and console interfaces, mostly by forwarding calls to it. Callers get LogServiceClient
 * objects either by class and instance name, kept in one list, or by owner object reference, kept
 * in a second list. GetConsole hands back this same object, so console calls also pass through
 * here. Log resolves the inner log client from the sender's names on every call, writes the line
 * there and then raises OnLogLine with the same fields plus the inner client's timestamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LOGGERATLLib;

namespace ObvoFen.Logger
{
    public sealed class LogServiceManager : ILogManager, ILogManager2, ILogManager3, ILogManagerConsole
    {
        /// <summary>
        /// Created lazily on the first read of Instance; the private constructor keeps other code
        /// from building a second manager.
        /// </summary>
        private static LogServiceManager instance_ = null;
        private LogManagerClass innerLogManager_ = new LogManagerClass();

        /// <summary>
        /// Clients looked up by class and instance name through GetLogServiceClient and
        /// GetLogClient; ReleaseLogClient removes entries from this list only.
        /// </summary>
        private List<LogServiceClient> anonymousLogClients_ = new List<LogServiceClient>();

        /// <summary>
        /// Clients keyed by owner object reference through the indexer; entries are added here and
        /// no method of this class removes them.
        /// </summary>
        private List<LogServiceClient> ownedClients_ = new List<LogServiceClient>();

        private LogServiceManager()
        {
        }

        /// <summary>
        /// LogServiceManager singleton access point
        /// </summary>
        public static LogServiceManager Instance
        {
            get
            {
                if (instance_ == null)
                {
                    instance_ = new LogServiceManager();
                }
                return instance_;
            }
        }

        #region ILogManager, 2 and 3 implementations

        public event EventHandler<LogServiceEvent> OnLogLine;

        /// <summary>
        /// Returns the manager itself, so console operations on the result reach the forwarding
        /// members below rather than the inner manager's console directly.
        /// </summary>
        public LOGGERATLLib.ILogManagerConsole GetConsole()
        {
            return this;
        }
        /// <summary>
        /// Returns the LogServiceClient as the library's LogClient type, creating it and
        /// registering it with the inner manager if no client with these two names exists yet.
        /// </summary>
        public LOGGERATLLib.LogClient GetLogClient(string className, string instanceName)
        {
            return GetLogServiceClient(className, instanceName);
        }
        /// <summary>
        /// Drops every name-keyed client whose class and instance names both match; owner-keyed
        /// clients and the inner manager's own client are left as they are.
        /// </summary>
        public void ReleaseLogClient(string className, string instanceName)
        {
            anonymousLogClients_.RemoveAll(l => l.ClassName == className && l.InstanceName == instanceName);
        }
        public string GetCurrentLogFileName()
        {
            return ((LOGGERATLLib.ILogManager2)innerLogManager_).GetCurrentLogFileName();
        }
        /// <summary>
        /// Renames only inside the inner manager; the ClassName and InstanceName held by local
        /// clients are not changed here.
        /// </summary>
        public void RenameLogClient(string oldName, string newName)
        {
            ((LOGGERATLLib.ILogManager2)innerLogManager_).RenameLogClient(oldName, newName);
        }
        /// <summary>
        /// Same lookup as GetLogClient, returned as object for callers that take a variant.
        /// </summary>
        public object GetLogClientAsVariant(string typeName, string instanceName)
        {
            return GetLogClient(typeName, instanceName);
        }

        public bool CacheActive
        {
            get
            {
                return ((LOGGERATLLib.ILogManager3)innerLogManager_).CacheActive;
            }
            set
            {
                ((LOGGERATLLib.ILogManager3)innerLogManager_).CacheActive = value;
            }
        }
        public LOGGERATLLib.LogCache_Folder CacheFolder
        {
            get
            {
                return ((LOGGERATLLib.ILogManager3)innerLogManager_).CacheFolder;
            }
        }

        /// <summary>
        /// The color is reached through the inner manager's console object on each get and set.
        /// </summary>
        public uint BackGroundColor
        {
            get
            {
                return innerLogManager_.GetConsole().BackGroundColor;
            }
            set
            {
                innerLogManager_.GetConsole().BackGroundColor = value;
            }
        }
        public void ClearConsole()
        {
            innerLogManager_.ClearConsole();
        }
        public void DisplayConsole(bool display, string title, int parentHwnd, bool child, bool displayTopToolbar, bool displayBottomToolbar, int left, int top, int width, int height)
        {
            innerLogManager_.DisplayConsole(display, title, parentHwnd, child, displayTopToolbar, displayBottomToolbar, left, top, width, height);
        }
        public int GetConsoleHwnd()
        {
            return innerLogManager_.GetConsoleHwnd();
        }
        public void LockConsole(bool @lock)
        {
            innerLogManager_.LockConsole(@lock);
        }
        public void MoveConsoleWindow(int left, int top, int width, int height)
        {
            innerLogManager_.MoveConsoleWindow(left, top, width, height);
        }
        public void SetCreationPeriod(LOGGERATLLib.enLogCreationInterval interval, short quantity, short maxFileSizeKb)
        {
            innerLogManager_.SetCreationPeriod(interval, quantity, maxFileSizeKb);
        }
        public void SetDeletionPeriod(LOGGERATLLib.enLogDeletionInterval interval, short quantity)
        {
            innerLogManager_.SetDeletionPeriod(interval, quantity);
        }
        public void SetDiskLogLevel(LOGGERATLLib.enLogLevel level)
        {
            innerLogManager_.SetDiskLogLevel(level);
        }
        public void SetLogPath(string logPath, bool forceCreation)
        {
            innerLogManager_.SetLogPath(logPath, forceCreation);
        }
        public void SetScreenLogLevel(LOGGERATLLib.enLogLevel level)
        {
            innerLogManager_.SetScreenLogLevel(level);
        }

        public string LogConsoleSettings
        {
            get
            {
                // The inner manager is probed for ILogConsole2 at each access; when it lacks that
                // interface the getter returns an empty string and the setter does nothing.
                LOGGERATLLib.ILogConsole2 logConsole = (innerLogManager_ as LOGGERATLLib.ILogConsole2);
                if (logConsole != null)
                {
                    return logConsole.Settings;
                }
                return "";
            }
            set
            {
                LOGGERATLLib.ILogConsole2 logConsole = (innerLogManager_ as LOGGERATLLib.ILogConsole2);
                if (logConsole != null)
                {
                    logConsole.Settings = value;
                }
            }
        }

        #endregion

        /// <summary>
        /// Accessor to get or create the log client associated to an object owner
        /// </summary>
        /// <param name="obj"> owner Object instance</param>
        /// <returns>the requested LogServiceClient instance</returns>
        public LogServiceClient this[object obj]
        {
            get
            {
                LogServiceClient logClient = null;

                // Owners are matched by reference, so two distinct objects that compare equal get
                // separate clients; the first read for an object adds a client and later reads for
                // the same reference return it.
                if (ownedClients_.Count(x => (object.ReferenceEquals(x.Owner, obj))) != 0)
                {
                    logClient = ownedClients_.First(x => (object.ReferenceEquals(x.Owner, obj)));
                }
                
                if (logClient == null)
                {
                    // The new client gets its Owner and manager here; this class assigns it no
                    // class or instance name.
                    logClient = new LogServiceClient { LoggingManager = this, Owner = obj };
                    ownedClients_.Add(logClient);
                }
                return logClient;
            }
        }

        /// <summary>
        /// Log a line on the named LogServiceClient instance
        /// </summary>
        /// <param name="sender">the owner LogServiceClient instance</param>
        /// <param name="level">log verbosity level associated with the line</param>
        /// <param name="functionName">function name (GetObjectName...)</param>
        /// <param name="data">loglime</param>
        /// <param name="specialMark">special mark flag to highlight the line in the console</param>
        /// <param name="sublevel">sublevel of verbosity</param>
        public void Log(LogServiceClient sender, enLogLevel level, string functionName, string data,
            bool specialMark, short sublevel)
        {
            // Any exception, whether from the inner logger or from an OnLogLine handler, is caught
            // and discarded, so a failed log line does not reach the caller.
            try
            {
                LogServiceClient client = sender;
                // The inner client is fetched by the sender's class and instance names on every
                // call rather than stored on the sender.
                LOGGERATLLib.LogClient logClient = innerLogManager_.GetLogClient(client.ClassName, client.InstanceName);
                ((LOGGERATLLib.ILogClient)logClient).Log(level, functionName, data, specialMark, sublevel);

                if (OnLogLine != null)
                {
                    // Subscribers receive the timestamp the inner client recorded for the line
                    // just written, read through ILogClient2 after Log returns.
                    OnLogLine(this, new LogServiceEvent
                    {
                        TimeStamp = ((LOGGERATLLib.ILogClient2)logClient).LastLogTimeStamp,
                        ClassName = client.ClassName,
                        InstanceName = client.InstanceName,
                        FunctionName = functionName,
                        LogLevel = level,
                        Data = data,
                        SpecialMark = specialMark,
                        SubLevel = sublevel
                    });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Gets or create the log client associated to a specific type and instance  name.
        /// </summary>
        /// <param name="typeName">class name of the owner</param>
        /// <param name="instanceName">instance name of the owner</param>
        /// <returns>the retrieved/created instance</returns>
        public LogServiceClient GetLogServiceClient(string typeName, string instanceName)
        {

            // Both names must match exactly; a miss creates and stores a new client, so a second
            // call with the same names returns the same object.
            LogServiceClient logClient = anonymousLogClients_.Find(l => l.ClassName == typeName && l.InstanceName == instanceName);
            if (logClient == null)
            {
                logClient = new LogServiceClient { ClassName = typeName, InstanceName = instanceName, LoggingManager = this };
                //make this call to instantiate the object in the log manager
                anonymousLogClients_.Add(logClient);
                innerLogManager_.GetLogClient(typeName, instanceName);
            }
            return logClient;
        }
    }
}
