/*
 * Starts socat to join two pseudo-terminals, reachable through the symlinks A and B in a new
 * temporary folder, so that serial-port code under test and a device stub can talk to each other;
 * the assembly attribute also makes xUnit run test collections one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ObvoFen.Tests
{
    /// <summary>
    /// A socat pseudo-terminal pair: what is written to A is read from B and back.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        private readonly Process socat_;
        private readonly string folder_;

        public string A { get; }
        public string B { get; }

        public PtyPair()
        {
            folder_ = Path.Combine(Path.GetTempPath(), "obvofen-pty-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder_);
            A = Path.Combine(folder_, "a");
            B = Path.Combine(folder_, "b");
            socat_ = Process.Start(new ProcessStartInfo("socat",
                $"pty,raw,echo=0,link={A} pty,raw,echo=0,link={B}") { UseShellExecute = false });
            // Polls up to 100 times at 20 ms, about 2 s, for both links, and returns after that
            // even if socat has not made them.
            for (int i = 0; i < 100 && !(File.Exists(A) && File.Exists(B)); i++) Thread.Sleep(20);
        }

        public void Dispose()
        {
            try { socat_.Kill(); socat_.WaitForExit(); } catch (InvalidOperationException) { }
            Directory.Delete(folder_, true);
        }
    }
}
