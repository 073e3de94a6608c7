using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using Flow.Core;

namespace AppFollower
{
    /// <summary>
    /// What the follower knows of the application it follows. Setting AppName finds the running
    /// process of that name; the kind of application follows from the name and from IsVoIP.
    /// </summary>
    public class AppSettings
    {
        public enum BrandingStyle { BrandingStyleNone, BrandingStyleHP }

        /// <summary>
        /// Applications whose followers behave in their own way; the description is the process
        /// name.
        /// </summary>
        public enum FollowerApp
        {
            None,
            [Description("MavenChat")] MavenChat,
            [Description("lync")] MslyncUcApp,
            [Description("SkypeHost")] SkypeHost,
            [Description("Skype")] SkypeApp,
        }

        /// <summary>
        /// AppType values. Process names of the other kinds are listed below; any other
        /// application, and any started with /VoIP, is a chat application.
        /// </summary>
        const int Chat = 0, Player = 1, Game = 2, Recording = 3;
        static readonly string[][] KindNames =
        {
            new string[0],
            new[] { "music.ui", "video.ui", "wmplayer", "vlc" },
            new[] { "Minecraft.Windows", "Solitaire" },
            new[] { "SoundRecorder", "VoiceRecorder", "audacity" },
        };

        public static bool IsSlice;
        public bool IsVoIP { get; set; }
        public BrandingStyle Branding { get; set; }
        public int AppHeight { get; set; }

        string appName = string.Empty;
        IntPtr appHandle;

        public string AppName
        {
            get { return appName; }
            set
            {
                appName = OriginalAppName = value;
                var processes = Process.GetProcessesByName(value);
                AppProcess = processes.FirstOrDefault(p => p.MainWindowHandle != IntPtr.Zero) ?? processes.FirstOrDefault();
                appHandle = IntPtr.Zero;
            }
        }

        public string OriginalAppName { get; private set; } = string.Empty;
        public Process AppProcess { get; private set; }
        public int processId { get { return AppProcess == null ? 0 : AppProcess.Id; } }

        /// <summary>
        /// The followed process's main window. A process can show it some time after it starts,
        /// so it is looked up again on each read until it is found.
        /// </summary>
        public IntPtr AppHandle
        {
            get
            {
                if (appHandle == IntPtr.Zero && AppProcess != null)
                {
                    AppProcess.Refresh();
                    appHandle = AppProcess.MainWindowHandle;
                }
                return appHandle;
            }
        }

        public FollowerApp Follower
        {
            get
            {
                return Enum.GetValues(typeof(FollowerApp)).Cast<FollowerApp>().FirstOrDefault(app =>
                    app != FollowerApp.None && string.Equals(app.GetDescription(), OriginalAppName, StringComparison.OrdinalIgnoreCase));
            }
        }

        public int AppType
        {
            get
            {
                if (IsVoIP)
                    return Chat;
                int kind = Array.FindIndex(KindNames, names =>
                    names.Contains(OriginalAppName, StringComparer.OrdinalIgnoreCase));
                return kind < 0 ? Chat : kind;
            }
        }

        public bool IsPlayer { get { return AppType == Player; } }
        public bool IsGame { get { return AppType == Game; } }
        public bool IsRecording { get { return AppType == Recording; } }
    }
}
