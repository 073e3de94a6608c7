/*
 * Checks that AppSettings resolves AppName to a running process and derives the kind of
 * application from that name, using the test host's own process as a name certain to be running.
 */
using System.Diagnostics;
using Xunit;

namespace AppFollower.Tests
{
    public class AppSettingsTests
    {
        [Fact]
        public void AppNameFindsTheRunningProcessAndAnUnknownNameFindsNone()
        {
            var current = Process.GetCurrentProcess();
            var settings = new AppSettings { AppName = current.ProcessName };
            Assert.Equal(current.ProcessName, settings.AppProcess.ProcessName);
            // The cached processId must match the process that AppProcess resolved to.
            Assert.Equal(settings.AppProcess.Id, settings.processId);
            Assert.Equal(current.ProcessName, settings.OriginalAppName);

            // Reassigning the name on the same instance drops the earlier process, leaving both
            // the process and the handle empty.
            settings.AppName = "no-such-process-here";
            Assert.Null(settings.AppProcess);
            Assert.Equal(System.IntPtr.Zero, settings.AppHandle);
        }

        [Fact]
        public void KindOfApplicationFollowsFromItsNameAndTheVoipSwitch()
        {
            var settings = new AppSettings { AppName = "VLC" };
            Assert.True(settings.IsPlayer);
            Assert.False(settings.IsGame || settings.IsRecording);

            settings.AppName = "audacity";
            Assert.True(settings.IsRecording);
            // Marking the application as VoIP overrides the recording kind that its name alone
            // gives.
            settings.IsVoIP = true;
            Assert.False(settings.IsRecording);

            settings = new AppSettings { AppName = "lync" };
            Assert.Equal(AppSettings.FollowerApp.MslyncUcApp, settings.Follower);
            Assert.False(settings.IsPlayer || settings.IsGame || settings.IsRecording);
        }
    }
}
