/*
 * Points the stub's ExitWindowsEx log at a fresh temp file for each test through EXITWINDOWS_LOG.
 * The tests then check which flag value each ShutDownWindows action writes, and that a delayed
 * action writes nothing until its delay has passed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using HomeLibrary.Security;
using Xunit;

namespace HomeLibrary.Tests
{
    // Runs against the Windows API stand-in (stubs/win32), whose ExitWindowsEx logs its flags.
    public class ShutDownWindowsTests : IDisposable
    {
        private readonly string log = Path.GetTempFileName();

        public ShutDownWindowsTests()
        {
            Environment.SetEnvironmentVariable("EXITWINDOWS_LOG", log);
        }

        public void Dispose()
        {
            File.Delete(log);
        }

        [Fact]
        public void EachActionReachesExitWindowsExWithForceAndItsFlag()
        {
            ShutDownWindows.Reboot();
            ShutDownWindows.PowerOff();
            ShutDownWindows.LogOff();

            // One line for each call, in call order: Reboot, PowerOff, LogOff.
            Assert.Equal(new[] { "6", "12", "4" }, File.ReadAllLines(log));
        }

        [Fact]
        public void DelayedActionWaitsItsSecondsFirst()
        {
            Stopwatch watch = Stopwatch.StartNew();
            Thread delayed = new Thread(() => ShutDownWindows.PowerOff(1));
            delayed.Start();
            // At 300 ms, well inside the one-second delay, the log must still be empty.
            Thread.Sleep(300);
            Assert.Empty(File.ReadAllLines(log));
            delayed.Join();

            Assert.True(watch.ElapsedMilliseconds >= 1000);
            Assert.Equal(new[] { "12" }, File.ReadAllLines(log));
        }
    }
}
