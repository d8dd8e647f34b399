/*
 * Checks that LogServiceManager, one shared instance, gives each owner object a single
 * LogServiceClient. It also checks that a client's line reaches both the OnLogLine event and the
 * current log file under the path set with SetLogPath. The Collection attribute keeps xUnit from
 * running tests of that shared instance in parallel.
 */
using System;
using System.IO;
using LOGGERATLLib;
using ObvoFen.Logger;
using Xunit;

namespace ObvoFen.Tests
{
    [Collection("LogServiceManager")]
    public class LoggerTests
    {
        [Fact]
        public void LinesOfAnOwnersClientReachTheFileAndOnLogLine()
        {
            string folder = Path.Combine(Path.GetTempPath(), "obvofen-log-" + Guid.NewGuid().ToString("N"));
            LogServiceManager manager = LogServiceManager.Instance;
            manager.SetLogPath(folder, true);
            LogServiceEvent seen = null;
            // The handler keeps only this test's function name and is removed after logging, so
            // lines from other users of the shared manager are ignored.
            EventHandler<LogServiceEvent> handler = (s, e) => { if (e.FunctionName == "Owned") seen = e; };
            manager.OnLogLine += handler;
            object owner = new object();
            LogServiceClient client = manager[owner];
            client.ClassName = "Meter";
            client.InstanceName = "COM9";
            client.Log(enLogLevel.LOG_ERR, "Owned", "first line");
            manager.OnLogLine -= handler;

            Assert.Same(client, manager[owner]);
            Assert.Equal("first line", seen.Data);
            // File lines read as ClassName[InstanceName].FunctionName: data.
            Assert.Contains("Meter[COM9].Owned: first line", File.ReadAllText(manager.GetCurrentLogFileName()));
            Directory.Delete(folder, true);
        }
    }
}
