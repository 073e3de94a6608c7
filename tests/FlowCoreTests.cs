/*
 * Exercises the Flow.Core helpers: typed reads and writes under a current-user test key, a monitor
 * that raises an event when a watched value changes, the per-process log file, and description
 * lookup on enum values.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Flow.Core;
using Microsoft.Win32;
using Xunit;

namespace AppFollower.Tests
{
    public class FlowCoreTests
    {
        const string Key = @"SOFTWARE\Flow\Tests";

        [Fact]
        public void ValuesWrittenAreReadBackAndMissingOnesLeaveTheValue()
        {
            // The override bit is OR-ed in so the round trip covers a value carrying that flag, as
            // stored mode values do.
            Assert.True(RegistryUtils.WriteInt32(RegistryHive.CurrentUser, Key, "Number", 7 | GlobalDefinitions.OutputOvrdBit));
            Assert.True(RegistryUtils.WriteString(RegistryHive.CurrentUser, Key, "Text", "lync"));
            int number = 0;
            string text = null;
            Assert.True(RegistryUtils.ReadInt32(RegistryHive.CurrentUser, Key, "Number", ref number));
            Assert.True(RegistryUtils.ReadString(RegistryHive.CurrentUser, Key, "Text", ref text));
            Assert.Equal(7 | GlobalDefinitions.OutputOvrdBit, number);
            Assert.Equal("lync", text);

            int missing = -1;
            // A failed read, whether the value is absent or holds a string instead of an integer,
            // returns false and leaves the ref argument at its prior value.
            Assert.False(RegistryUtils.ReadInt32(RegistryHive.CurrentUser, Key, "Missing", ref missing));
            Assert.False(RegistryUtils.ReadInt32(RegistryHive.CurrentUser, Key, "Text", ref missing));
            Assert.Equal(-1, missing);
        }

        [Fact]
        public void MonitorReportsAnotherWritersChangeButNotOneMadeWhileStopped()
        {
            RegistryUtils.WriteInt32(RegistryHive.CurrentUser, Key, "Watched", 1);
            var monitor = new RegistryMonitor<int>(RegistryHive.CurrentUser, Key, "Watched", 0);
            // A blocking collection lets the test wait, with a timeout, for a value the handler
            // adds.
            var seen = new System.Collections.Concurrent.BlockingCollection<int>();
            monitor.RegistryKeyChangedEvent += (sender, e) =>
            {
                Assert.Equal("Watched", ((RegistryMonitor<int>)sender)._registryValueName);
                seen.Add(((RegistryMonitor<int>.RegistryValueEventArgs)e).valueAfter);
            };

            monitor.Start();
            RegistryUtils.WriteInt32(RegistryHive.CurrentUser, Key, "Watched", 2);
            Assert.True(seen.TryTake(out int after, 5000));
            Assert.Equal(2, after);

            monitor.Stop();
            // A write made while the monitor is stopped is not reported once it starts again; the
            // one-second wait only bounds how long the test looks for a stray event.
            RegistryUtils.WriteInt32(RegistryHive.CurrentUser, Key, "Watched", 3);
            monitor.Start();
            Assert.False(seen.TryTake(out _, 1000));
            monitor.Stop();
        }

        [Fact]
        public void LogLinesReachTheFileOnSaveOnExit()
        {
            var process = Process.GetCurrentProcess();
            // The log file sits in a Flow folder under the temp path, named from the process name
            // and id.
            string path = Path.Combine(Path.GetTempPath(), "Flow", process.ProcessName + "_" + process.Id + ".log");
            FlowLog.Log("Tests.Log", Severity.Info, "first");
            FlowLog.Log("Tests.Log", Severity.Error, "while closing: ", new InvalidOperationException("closed twice"));
            FlowLog.SaveOnExit();

            string log = File.ReadAllText(path);
            Assert.Contains("Info Tests.Log: first", log);
            // Each line holds the severity, the source, a colon and the message; an exception is
            // appended as its type name, a colon and its message.
            Assert.Contains("Error Tests.Log: while closing: System.InvalidOperationException: closed twice", log);
        }

        [Fact]
        public void DescriptionIsTheProcessNameOrElseTheValuesName()
        {
            Assert.Equal("lync", AppSettings.FollowerApp.MslyncUcApp.GetDescription());
            Assert.Equal("Music", OutputModeValues.Music.GetDescription());
        }
    }
}
