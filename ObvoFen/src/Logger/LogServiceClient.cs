using System;
using LOGGERATLLib;

namespace ObvoFen.Logger
{
    /// <summary>
    /// Log client handed out by LogServiceManager: every line goes through the manager, which
    /// writes it with the inner log client of the same class and instance name and raises OnLogLine.
    /// </summary>
    public class LogServiceClient : LogClient
    {
        public string ClassName { get; set; }
        public string InstanceName { get; set; }
        public LogServiceManager LoggingManager { get; set; }
        public object Owner { get; set; }

        public void Log(enLogLevel level, string functionName, string data)
        {
            Log(level, functionName, data, false, 0);
        }

        public void Log(enLogLevel level, string functionName, string data, bool specialMark, short sublevel)
        {
            LoggingManager.Log(this, level, functionName, data, specialMark, sublevel);
        }
    }

    /// <summary>
    /// One logged line, as LogServiceManager.OnLogLine hands it on.
    /// </summary>
    public class LogServiceEvent : EventArgs
    {
        public DateTime TimeStamp { get; set; }
        public string ClassName { get; set; }
        public string InstanceName { get; set; }
        public string FunctionName { get; set; }
        public enLogLevel LogLevel { get; set; }
        public string Data { get; set; }
        public bool SpecialMark { get; set; }
        public short SubLevel { get; set; }
    }
}
