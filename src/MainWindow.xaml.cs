/*
 * Runs the overlay window. The constructor reads command-line switches, takes a global mutex for
 * the followed application, reads the shared audio values from the registry, hands its setters to
 * the skin and queues registry monitors. Form1_Load then waits for the followed window, and
 * FollowWindow places the overlay above it, hooks that process's focus and location events and
 * starts an exit-check timer chosen by application kind. WinEventProc and SetFollowerPosition keep
 * the overlay on the window until the user drags it away, and a double-click reattaches it. Clicks
 * write new modes into the registry with the override bit set, while OnRegistryKeyChanged feeds
 * outside changes back into buttons and panels. Timer checks and kill requests end in
 * CloseFollowerApp, which does its shutdown work once, on the UI thread.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Automation;
using System.Runtime.InteropServices;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.Threading;
using Flow.Core;
using Flow.Core.Localization;
using Flow.Core.WinSDKHelpers;
using FollowerSkin;
using FollowerSkin.Templates;
using System.Windows.Threading;
using static Flow.Core.GlobalDefinitions;
using System.Security.Principal;
using System.Security.AccessControl;

namespace AppFollower
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set by the constructor only after CheckMutex passes, so it stays null in a follower that
        /// shuts down because another follower for the same application holds the mutex.
        /// </summary>
        static MainWindow _instance = null;

        public static MainWindow Instance
        {
            get { return _instance; }
            set { _instance = value; }
        }

        #region Flow methods calls

        /// <summary>
        /// One monitor per value under GlobalDefinitions.AppSyncKey. All are created from a
        /// Background dispatcher item queued at the end of the constructor. The SSP,
        /// noise-reduction and microphone monitors are only created when the followed application
        /// is neither a player nor a game, so code that uses them must allow for null.
        /// </summary>
        static RegistryMonitor<int> regMonitorMode = null;
        static RegistryMonitor<int> regMonitorSsp = null;
        static RegistryMonitor<int> regMonitorIbnr = null;
        static RegistryMonitor<int> regMonitorMic = null;
        static RegistryMonitor<int> regMonitorUtil = null;

        /// <summary>
        /// Cleared by OnRegistryKeyChanged while it applies an outside change. SetIbnrMode and the
        /// menu item handlers write nothing while it is false, so a value that arrives from the
        /// registry is not written straight back by a control reacting to it.
        /// </summary>
        static bool updateOk = true;
        public static AppSettings Settings = new AppSettings();

        /// <summary>
        /// Current modes without GlobalDefinitions.OutputOvrdBit. They are -1 until the constructor
        /// reads them. Output and SSP modes stay -1 for players and games, because the constructor
        /// does not read them for those.
        /// </summary>
        public static int outputMode = -1;
        public static int sspMode = -1;
        public static int ibnrMode = -1;

        /// <summary>
        /// Exit-check timer intervals in milliseconds: appClosedSpan for HasProcessExited,
        /// skypeClosedSpan for HasLyncExited and HasSkypeExited, skypeHostClosedSpan for
        /// HasSkypeHostExited.
        /// </summary>
        const int appClosedSpan = 250;
        const int skypeClosedSpan = 300;
        const int skypeHostClosedSpan = 400;

        SkinClass AppSkin;
        /// <summary>
        /// Overlay top used while the followed window is maximized: half of borderThickness minus
        /// half of Settings.AppHeight, with integer division. It is recomputed whenever AppHeight
        /// changes.
        /// </summary>
        int maximizedTop;
        bool centerOverlay;
        bool resizeSupported;
        /// <summary>
        /// Set by the /ShowMsg switch. While it is true, hovering the expand button opens the
        /// message panel, and the first click on a toolbar button clears it.
        /// </summary>
        bool showMsg;
        bool autoMode;
        System.Timers.Timer appClosedTimer;
        bool menuStyleGui;
        /// <summary>
        /// Named global mutex keyed by the original application name. Only the first follower for
        /// that application holds it, and CloseFollowerApp releases it.
        /// </summary>
        Mutex followerMutex;
        /// <summary>
        /// True when CheckMutex could not take the mutex. Form1_Load then does nothing, and
        /// CloseFollowerApp skips ReleaseMutex.
        /// </summary>
        bool appLaunchPrev;
        /// <summary>
        /// Set once a menu item or the one-click toggle has applied a value. ContextMenu_Closed
        /// writes back the snapshot taken at opening only while this is still false.
        /// </summary>
        bool bypassReset;

        /// <summary>
        /// Win-event hook handle set in FollowWindow. It is zero before that, and CloseFollowerApp
        /// unhooks it only when it is non-zero.
        /// </summary>
        IntPtr hhook = IntPtr.Zero;
        /// <summary>
        /// Frame height of a standard window: top and bottom resize borders plus the caption, in
        /// device-independent units truncated to int. It is the basis of maximizedTop.
        /// </summary>
        int borderThickness = (int)(SystemParameters.WindowResizeBorderThickness.Top +
            SystemParameters.WindowResizeBorderThickness.Bottom + SystemParameters.WindowCaptionHeight);
        /// <summary>
        /// Read once at construction. DisplayMenu compares the overlay's right edge plus 325
        /// against it to choose which side tooltips open on.
        /// </summary>
        double screenWidth = SystemParameters.VirtualScreenWidth;
        double? _win7DpiFactor;
        /// <summary>
        /// Fraction subtracted from screen coordinates on Windows 7 at 125% or 150% scaling. A
        /// scale of 1.5 gives 0.33, so a Left of 600 becomes 600 - (int)(600 * 0.33) = 402. Any
        /// other scale gives 0. The value is cached after the first call that finds a presentation
        /// source.
        /// </summary>
        double Win7DpiFactor
        {
            get
            {//special compensation factors
                if (!_win7DpiFactor.HasValue)
                {
                    var source = PresentationSource.FromVisual(this);
                    if (source != null)
                    {
                        double scale = source.CompositionTarget.TransformToDevice.M11;
                        if (scale == 1.5)
                            _win7DpiFactor = 0.33;
                        else if (scale == 1.25)
                            _win7DpiFactor = 0.2;
                        else
                            _win7DpiFactor = 0.0;
                    }
                }
                return _win7DpiFactor.Value;
            }
        }

        bool? _isWin7;
        /// <summary>
        /// True when the OS version reports major 6 and minor 1 (Windows 7). It is worked out on
        /// first use and cached.
        /// </summary>
        bool IsWin7
        {
            get
            {
                if (!_isWin7.HasValue)
                {
                    _isWin7 = (Environment.OSVersion.Version.Major == 6
                        && Environment.OSVersion.Version.Minor == 1);
                }
                return _isWin7.Value;
            }
        }

        bool _detachedfromWin = false;
        /// <summary>
        /// Set when the user starts dragging the overlay. While it is true, WinEventProc ignores
        /// the followed window's events, so the overlay stays where it was dropped.
        /// Window_MouseDoubleClick clears it.
        /// </summary>
        bool DetachedfromWin
        {
            get { return _detachedfromWin; }
            set
            {
                if (value != _detachedfromWin)
                    _detachedfromWin = value;
            }
        }

        /// <summary>
        /// Typed view of the static outputMode field. The cast accepts any integer, including -1
        /// before the registry is read.
        /// </summary>
        public OutputModeValues OutputMode
        {
            get { return (OutputModeValues)outputMode; }
            set { outputMode = (int)value; }
        }

        /// <summary>
        /// Given to the skin as SkinClass.SetOutputMode. It only updates the cached mode; unlike
        /// SetSspMode and SetIbnrMode, it writes nothing to the registry and updates no button.
        /// </summary>
        public void SetOutputMode(OutputModeValues newMode)
        {
            OutputMode = newMode;
        }

        public SspValues SspMode
        {
            get { return (SspValues)sspMode; }
            set { sspMode = (int)value; }
        }

        /// <summary>
        /// Given to the skin as SkinClass.SetSspMode. It stops the SSP monitor, writes the mode
        /// with the override bit and updates the cache and, outside menu style, the SSP button. The
        /// monitor restarts only from a Background dispatcher item, after the current UI work.
        /// regMonitorSsp must already exist when this runs, because there is no null check here.
        /// </summary>
        public void SetSspMode(SspValues newMode)
        {
            regMonitorSsp.Stop();
            RegistryUtils.WriteInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "SspStatus",
                (int)newMode | GlobalDefinitions.OutputOvrdBit);
            SspMode = newMode;
            if (!menuStyleGui)
                buttonSsp.Ssp = (int)newMode;
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                regMonitorSsp.Start();
            }));
        }

        public IbnrValues IbnrMode
        {
            get { return (IbnrValues)ibnrMode; }
            set { ibnrMode = (int)value; }
        }

        /// <summary>
        /// Given to the skin as SkinClass.SetIbnrMode and also called by the one-click toggles. The
        /// cached mode always changes. The registry and button change only while updateOk is true
        /// and the monitor exists. AlwaysOff and ThisCallOff are stored as ThisCallOff, and AlwaysOn
        /// (ThisCallOn combined with AlwaysOn) as itself. Any other mode leaves ibnrValue at -1,
        /// and -1 ORed with the override bit is still -1. `click` is copied into bypassReset so
        /// that a menu closing afterwards does not restore the old value.
        /// </summary>
        public void SetIbnrMode(IbnrValues newMode, bool click)
        {
            IbnrMode = newMode;
            if (updateOk && regMonitorIbnr != null)
            {
                regMonitorIbnr.Stop();
                int ibnrValue = -1;
                switch (newMode)
                {
                    case IbnrValues.AlwaysOff:
                    case IbnrValues.ThisCallOff:
                        ibnrValue = (int)IbnrValues.ThisCallOff;
                        break;
                    case IbnrValues.AlwaysOn:
                        ibnrValue = (int)(IbnrValues.ThisCallOn | IbnrValues.AlwaysOn);
                        break;
                }
                RegistryUtils.WriteInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "IbnrStatus",
                    ibnrValue | GlobalDefinitions.OutputOvrdBit);
                buttonIbnr.Ibnr = ibnrValue;
                bypassReset = click;
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    regMonitorIbnr.Start();
                }));
            }
        }

        /// <summary>
        /// Returns true when another follower for the same original application name already holds
        /// the mutex; in that case shutdown has already begun through CloseFollowerApp. With
        /// OriginalAppName "app", the name is Global\{app}, which puts it in the global namespace
        /// shared by all sessions. The access rule gives the world SID full control, so a follower
        /// running under a different account can open the same mutex.
        /// </summary>
        public bool CheckMutex()
        {
            string mutexName = string.Format("Global\\{{{0}}}", Settings.OriginalAppName);
            var allowEveryoneRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                MutexRights.FullControl, AccessControlType.Allow);
            var securitySettings = new MutexSecurity();
            securitySettings.AddAccessRule(allowEveryoneRule);

            bool createdNew;
            // initiallyOwned is false, so ownership is taken only by the WaitOne below, and
            // createdNew is not consulted.
            followerMutex = new Mutex(false, mutexName, out createdNew, securitySettings);

            bool hasHandle = false;
            try
            {
                try
                {
                    // A follower that already owns the mutex keeps it, so this times out after 10
                    // ms. An abandoned mutex is counted as not held here, even though WaitOne
                    // reports it through an exception.
                    hasHandle = followerMutex.WaitOne(10, false);
                }
                catch (AbandonedMutexException)
                {
                    hasHandle = false;
                }
            }
            finally
            {
                // The finally also runs if WaitOne throws something other than
                // AbandonedMutexException. Shutdown then starts before that exception propagates
                // to the constructor's catch.
                if (!hasHandle)
                {
                    appLaunchPrev = true;
                    CloseFollowerApp(false);
                }
            }
            return appLaunchPrev;
        }

        /// <summary>
        /// The native placement and rectangle calls fill wp and localrect on every reposition. rect
        /// holds the followed window's last applied top-left, which SetFollowerPosition compares
        /// against to detect a move.
        /// </summary>
        NativeMethods.WINDOWPLACEMENT wp;
        NativeMethods.Rect rect, localrect;
        /// <summary>
        /// CloseFollowerApp enters this lock once and never releases it; lockAcquired records that
        /// it is held.
        /// </summary>
        public object exitLock = new Object();
        /// <summary>
        /// fullScreenBusy is set when a location event arrives in presentation mode, and
        /// HasSkypeExited clears it when that mode ends. pquns holds the notification state last
        /// read by WinEventProc.
        /// </summary>
        bool fullScreenBusy = false;
        NativeMethods.QUERY_USER_NOTIFICATION_STATE pquns;
        bool lockAcquired = false;

        /// <summary>
        /// Loaded handler. It does nothing in a follower that lost the mutex check. Otherwise it
        /// sizes the window to the skin's minimum, hides it from the task switcher, waits for the
        /// followed window handle and then calls FollowWindow, either at once or deferred.
        /// </summary>
        private void Form1_Load(object sender, System.EventArgs e)
        {
            if (appLaunchPrev)
                return;

            if (!menuStyleGui)
            {
                // Outside menu style, the message panel is given CloseMessageWindow as the
                // callback it uses to shut itself.
                msgControl.CloseMsgWindow = new AudioMsgControl.CloseMsgWindowDelegate(CloseMessageWindow);
            }

            // Byte size of the native placement structure.
            wp.length = Marshal.SizeOf(wp);
            this.Height = System.Convert.ToDouble(SkinSettingsAccess.GetResource("IntAppHeightMin"));
            this.Width = System.Convert.ToDouble(SkinSettingsAccess.GetResource("IntAppWidthMin"));

            // -20 is GWL_EXSTYLE and 0x80 is WS_EX_TOOLWINDOW. Adding that style keeps the overlay
            // out of the Alt+Tab switcher as well as the taskbar.
            IntPtr windowPtr = new System.Windows.Interop.WindowInteropHelper(Application.Current.MainWindow).Handle;
            int extendedStyle = NativeMethods.GetWindowLong(windowPtr, -20);
            extendedStyle = extendedStyle | 0x80;
            NativeMethods.SetWindowLong(windowPtr, -20, (IntPtr)extendedStyle);

            if (Settings.AppProcess != null)
            {
                // Polls up to 39 times, half a second each (about 19.5 seconds), until the
                // followed window handle is known. It stops early once the process's main window
                // handle no longer names a window. Because && short-circuits, i stays 40 when the
                // handle already exists before the first test.
                int i = 40;//timeout in multiple of 500ms
                while ((Settings.AppHandle == IntPtr.Zero) && ((--i) != 0))
                {
                    Thread.Sleep(500);
                    if (!NativeMethods.IsWindow(Settings.AppProcess.MainWindowHandle))
                        break;//exit if docked or embedded
                }

                // Having no handle after the wait is treated the same as having no process: the
                // error is logged and the follower closes.
                if (Settings.AppHandle == IntPtr.Zero)
                {
                    FlowLog.Log("Flow.FormMain.Form1_Load", Severity.Error, "Process handle not found: " + Settings.AppName);
                    CloseFollowerApp(false);
                    return;
                }
                else
                {
                    // i != 40 means at least one wait happened, so the handle appeared late. In
                    // that case, a second running AppFollower process started with the same
                    // /AppName (in any case) ends this one; followers of other applications run
                    // beside it. Otherwise FollowWindow runs from an ApplicationIdle dispatcher
                    // item after a further one-second pause on the UI thread. A handle that was
                    // present at once goes straight to FollowWindow.
                    if (i != 40)
                    {
                        var followers = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE Name = 'AppFollower.exe'").Get();
                        if (followers.Cast<ManagementObject>().Count(p => Convert.ToString(p["CommandLine"]).Split(' ', '"')
                            .Contains("/AppName:" + Settings.AppName, StringComparer.OrdinalIgnoreCase)) > 1)
                        {
                            FlowLog.Log("Flow.FormMain.Form1_Load", Severity.Error, "Duplicate follower: " + Settings.AppName);
                            CloseFollowerApp(false);
                            return;
                        }
                        else
                        {
                            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                            {
                                Thread.Sleep(1000);
                                FollowWindow();
                            }));
                        }
                    }
                    else
                        FollowWindow();
                }
            }
            else
            {
                // No process was given at all, so the overlay closes without being shown.
                FlowLog.Log("Flow.FormMain.Form1_Load", Severity.Error, "Process not found: " + Settings.AppName);
                CloseFollowerApp(false);
            }
        }

        /// <summary>
        /// Attaches the overlay and starts tracking. In the non-centered case, with the window not
        /// maximized, at Left 100 and Top 300, and AppHeight 40, the overlay goes to Left 110 and
        /// Top 260, just above the window. In the centered case, a window from Left 100 to Right
        /// 900 with an overlay 200 wide gives 100 + 400 - 100 = 400. Any exception logs and closes.
        /// </summary>
        void FollowWindow()
        {
            try
            {
                this.Topmost = true;
                NativeMethods.GetWindowRect(Settings.AppHandle, ref localrect);
                // Only top, left and right are compensated, because the bottom edge plays no part
                // in placement.
                if (IsWin7)
                {
                    localrect.Top -= (int)(localrect.Top * Win7DpiFactor);
                    localrect.Left -= (int)(localrect.Left * Win7DpiFactor);
                    localrect.Right -= (int)(localrect.Right * Win7DpiFactor);
                }
                this.Topmost = true;

                NativeMethods.GetWindowPlacement(Settings.AppHandle, ref wp);
                this.Left = centerOverlay ? localrect.Left + (localrect.Right - localrect.Left) / 2 - (this.Width / 2) :
                    localrect.Left + (wp.showCmd == 3 ? 40 : 10);
                // showCmd 3 is SW_SHOWMAXIMIZED. A maximized window puts the overlay at
                // maximizedTop and 40 px in from the left, instead of 10 px in and AppHeight above
                // the window.
                this.Top = wp.showCmd == 3 ? maximizedTop : (localrect.Top - Settings.AppHeight);
                // Recording the applied top-left lets SetFollowerPosition skip location events in
                // which the window did not actually move.
                rect.Top = localrect.Top;
                rect.Left = localrect.Left;

                this.Show();

                DoubleAnimation fadeIn = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = new Duration(TimeSpan.FromMilliseconds(750))
                };
                // Opacity animates from 0 to 1 over 750 ms after the window is shown.
                this.BeginAnimation(Window.OpacityProperty, fadeIn);

                // The exit check and its interval depend on the kind of followed application, and
                // only one handler is attached. System.Timers.Timer raises Elapsed on a
                // thread-pool thread, not the UI thread, which is why the handlers share
                // callbackLock and why CloseFollowerApp marshals its work through the dispatcher.
                if (Settings.Follower == AppSettings.FollowerApp.MslyncUcApp)
                {
                    appClosedTimer = new System.Timers.Timer(skypeClosedSpan);
                    appClosedTimer.Elapsed += HasLyncExited;
                    FlowLog.Log("Flow.FormMain.FollowWindow", Severity.Info, "Lync timer started");
                }
                else if (Settings.Follower == AppSettings.FollowerApp.SkypeHost)
                {
                    appClosedTimer = new System.Timers.Timer(skypeHostClosedSpan);
                    appClosedTimer.Elapsed += HasSkypeHostExited;
                    FlowLog.Log("Flow.FormMain.FollowWindow", Severity.Info, "Skype timer started");
                }
                else if (Settings.Follower == AppSettings.FollowerApp.SkypeApp)
                {
                    appClosedTimer = new System.Timers.Timer(skypeClosedSpan);
                    appClosedTimer.Elapsed += HasSkypeExited;
                    FlowLog.Log("Flow.FormMain.FollowWindow", Severity.Info, "Skype timer started");
                }
                else
                {
                    appClosedTimer = new System.Timers.Timer(appClosedSpan);
                    appClosedTimer.Elapsed += HasProcessExited;
                }

                // The timer starts one second after the UI reaches ContextIdle, and that sleep
                // also runs on the UI thread.
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() =>
                {
                    Thread.Sleep(1000);
                    appClosedTimer.Start();
                }));

                // Listen for window focus and location change events
                procDelegate = new NativeMethods.WinEventDelegate(WinEventProc);
                // procDelegate keeps the callback delegate reachable while native code holds it.
                // The hook covers every event from focus (0x8005) to location change (0x800B) for
                // the followed process's threads only. With WINEVENT_OUTOFCONTEXT, callbacks
                // arrive through this UI thread's message loop, so WinEventProc can touch the
                // window directly. Events between the two bounds fall to its default branch.
                hhook = NativeMethods.SetWinEventHook(
                    EVENT_OBJECT_FOCUS, EVENT_OBJECT_LOCATIONCHANGE,
                    IntPtr.Zero, procDelegate,
                    (uint)Settings.AppProcess.Id, // Filter by process ID.
                    0, // All threads.
                    WINEVENT_OUTOFCONTEXT); // Callback is out of context.

                // Topmost was set around the placement so the overlay comes up above the followed
                // window. Turning it off leaves normal z-order behaviour until WinEventProc raises
                // it again.
                this.Topmost = false;
            }
            catch (Exception ex)
            {
                FlowLog.Log("Flow.FormMain.FollowWindow", Severity.Error, ex);
                CloseFollowerApp(false);
            }
        }

        /// <summary>
        /// Only EVENT_OBJECT_FOCUS, EVENT_OBJECT_LOCATIONCHANGE and WINEVENT_OUTOFCONTEXT feed the
        /// hook set in FollowWindow.
        /// </summary>
        const uint EVENT_MIN = 0x00000001;
        const uint EVENT_OBJECT_FOCUS = 0x8005;
        const uint EVENT_OBJECT_LOCATIONCHANGE = 0x800B;
        const uint EVENT_MAX = 0x7FFFFFFF;
        const uint WINEVENT_OUTOFCONTEXT = 0;
        NativeMethods.WinEventDelegate procDelegate;

        /// <summary>
        /// Hook callback for the followed process, ignored entirely while the overlay is detached.
        /// Location changes either pin the overlay for presentation mode or pass to
        /// SetFollowerPosition. Focus changes may raise it. Exceptions in either branch are logged
        /// and the event is dropped.
        /// </summary>
        void WinEventProc(IntPtr hWinEventHook, uint eventType,
            IntPtr hwnd, int idObject, int idChild,
            uint dwEventThread, uint dwmsEventTime)
        {
            if (DetachedfromWin)
                return;

            switch (eventType)
            {
                case EVENT_OBJECT_LOCATIONCHANGE:
                    try
                    {
                        Settings.AppProcess.Refresh();
                        // The notification state is stored in pquns, which HasSkypeExited also
                        // reads from its timer thread.
                        NativeMethods.SHQueryUserNotificationState(ref pquns);
                        // In presentation mode, the overlay is pinned topmost at maximizedTop on
                        // the primary screen: centered, or 40 or 10 px from the left according to
                        // the last placement read. The exit timer pauses and restarts from a
                        // Background dispatcher item after half a second.
                        if (pquns == NativeMethods.QUERY_USER_NOTIFICATION_STATE.QUNS_PRESENTATION_MODE)
                        {
                            appClosedTimer.Stop();

                            fullScreenBusy = true;
                            this.Topmost = true;
                            this.Left = centerOverlay ?
                                (System.Windows.SystemParameters.PrimaryScreenWidth) / 2 - (this.Width / 2) :
                                wp.showCmd == 3 ? 40 : 10;
                            this.Top = maximizedTop;

                            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                            {
                                Thread.Sleep(500);
                                appClosedTimer.Start();
                            }));
                        }
                        else
                            SetFollowerPosition();
                    }
                    catch (Exception ex)
                    {
                        FlowLog.Log("Flow.FormMain.WinEventProc -> EVENT_OBJECT_LOCATIONCHANGE", Severity.Error, ex);
                    }
                    break;

                case EVENT_OBJECT_FOCUS:
                    try
                    {
                        // A foreground window whose top-left equals the last tracked position is
                        // taken to be the followed window coming to the front. The overlay is
                        // raised above it and then left non-topmost unless the followed window is
                        // maximized.
                        IntPtr hWnd = NativeMethods.GetForegroundWindow();
                        NativeMethods.GetWindowRect(hWnd, ref localrect);
                        if (localrect.Top == rect.Top && localrect.Left == rect.Left)
                        {
                            this.Topmost = true;
                            NativeMethods.GetWindowPlacement(Settings.AppHandle, ref wp);
                            if (wp.showCmd != 3)
                                this.Topmost = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        FlowLog.Log("Flow.FormMain.WinEventProc -> EVENT_OBJECT_FOCUS", Severity.Error, ex);
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Moves the overlay only when the followed window's top-left differs from rect. For
        /// example, a window moved from (100, 300) to (150, 320), not maximized and with AppHeight
        /// 40, puts the overlay at Left 160 and Top 280. When the position is unchanged and the
        /// window is not maximized, Topmost is simply dropped, so a maximized window keeps the
        /// overlay on top.
        /// </summary>
        void SetFollowerPosition()
        {
            NativeMethods.GetWindowPlacement(Settings.AppHandle, ref wp);
            NativeMethods.GetWindowRect(Settings.AppHandle, ref localrect);
            if ((localrect.Top != rect.Top) || (localrect.Left != rect.Left))
            {
                if (IsWin7)
                {
                    localrect.Top -= (int)(localrect.Top * Win7DpiFactor);
                    localrect.Left -= (int)(localrect.Left * Win7DpiFactor);
                    localrect.Right -= (int)(localrect.Right * Win7DpiFactor);
                }
                this.Topmost = true;
                this.Left = centerOverlay ?
                    localrect.Left + (localrect.Right - localrect.Left) / 2 - (this.Width / 2) :
                    localrect.Left + (wp.showCmd == 3 ? 40 : 10);
                this.Top = wp.showCmd == 3 ? maximizedTop : (localrect.Top - Settings.AppHeight);
                rect.Top = localrect.Top;
                rect.Left = localrect.Left;
            }
            else
            {
                if (wp.showCmd != 3)
                    this.Topmost = false;
            }
        }

        /// <summary>
        /// Reattaches a dragged overlay using the same placement rule as FollowWindow, without the
        /// Windows 7 compensation. btnContract_LeftClick calls this with null arguments, and
        /// neither argument is used. DetachedfromWin is cleared from a Background dispatcher item,
        /// not at once, so location tracking resumes only after the current UI work.
        /// </summary>
        private void Window_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DetachedfromWin)
            {
                NativeMethods.GetWindowPlacement(Settings.AppHandle, ref wp);
                NativeMethods.GetWindowRect(Settings.AppHandle, ref localrect);
                this.Topmost = true;
                this.Left = centerOverlay ? localrect.Left + (localrect.Right -
                    localrect.Left) / 2 - (this.Width / 2) : localrect.Left + (wp.showCmd == 3 ? 40 : 10);
                this.Top = wp.showCmd == 3 ? maximizedTop : (localrect.Top - Settings.AppHeight);
                rect.Top = localrect.Top;
                rect.Left = localrect.Left;
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    DetachedfromWin = false;
                }));
            }
        }

        /// <summary>
        /// Every press on the overlay, except under the IsHP2016 skin, detaches it and starts a
        /// native move. ReleaseCapture followed by WM_NCLBUTTONDOWN (0xA1) with HTCAPTION (2) makes
        /// Windows drag the window as if by its caption. MouseUp_Clicked then returns focus to the
        /// followed window.
        /// </summary>
        public void MoveWindow(object sender, MouseButtonEventArgs e)
        {
            if (!SkinSettingsAccess.IsHP2016)  //these audio button are in the app region, so that user can move window
            {
                DetachedfromWin = true;
                NativeMethods.ReleaseCapture();
                NativeMethods.SendMessage(new System.Windows.Interop.WindowInteropHelper(Application.Current.MainWindow).Handle,
                    0xa1, 0x02, 0);
            }
        }

        /// <summary>
        /// Default exit check, on a pool thread every 250 ms. For one specific application name,
        /// the followed window is searched through UI Automation for a button with the play/pause
        /// automation id, and the overlay closes when it is gone. Otherwise it closes once no
        /// process with the original name is left. While the process lives, a pending kill request
        /// in UtilStatus is applied through CheckForClose without writing VoipStreamClose. Errors
        /// are logged, and the next tick tries again.
        /// </summary>
        void HasProcessExited(object source, ElapsedEventArgs e)
        {
            try
            {
                if (Settings.OriginalAppName == "music.ui")
                {
                    var root = AutomationElement.FromHandle(Settings.AppHandle);
                    var btnPlay = root.FindFirst(TreeScope.Subtree,
                        new AndCondition(new PropertyCondition(AutomationElement.ClassNameProperty, "Button"),
                        new PropertyCondition(AutomationElement.AutomationIdProperty, "PlayPauseButton")));

                    if (btnPlay == null)
                    {
                        FlowLog.Log("Flow.FormMain.HasProcessExited", Severity.Info, "Process has exited: " + Settings.AppName);
                        CloseFollowerApp(false);
                        return;
                    }
                }
                Process[] processes = Process.GetProcessesByName(Settings.OriginalAppName);
                if (processes.FirstOrDefault() == null)
                {
                    FlowLog.Log("Flow.FormMain.HasProcessExited", Severity.Info, "Process has exited: " + Settings.AppName);
                    CloseFollowerApp(false);
                }
                else
                {
                    int val = 0;
                    RegistryUtils.ReadInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "UtilStatus", ref val);
                    if (CheckForClose(val, false))
                        return;
                }
            }
            catch (Exception ex)
            {
                FlowLog.Log("Flow.FormMain.HasProcessExited", Severity.Error, ex);
            }
        }

        /// <summary>
        /// skypeRetry counts consecutive misses in HasSkypeExited and is reset by each hit.
        /// callbackLock serialises the timer checks. appTimerCounter counts ticks of
        /// HasSkypeHostExited and HasLyncExited so that the first tick can be handled differently.
        /// </summary>
        static int skypeRetry = 0;
        public static object callbackLock = new Object();
        int appTimerCounter = 0;
        /// <summary>
        /// The call counts as active while the followed window holds a window element of this
        /// process with the expected name, containing an in-call avatar text, a mute text or an
        /// end-call button. If that window element is missing on the very first tick, the timer
        /// stops and the overlay stays. Later ticks, a minimized window and exceptions fall through
        /// to the placement test below. For example, a call that ends while the window is shown
        /// stops the timer and calls CloseFollowerApp(true), which writes VoipStreamClose.
        /// </summary>
        void HasSkypeHostExited(object source, ElapsedEventArgs e)
        {
            Monitor.Enter(callbackLock);
            appTimerCounter++;

            try
            {

                // check from position
                NativeMethods.GetWindowPlacement(Settings.AppHandle, ref wp);

                var root = AutomationElement.FromHandle(Settings.AppHandle);
                AutomationElement skypeWin = root.FindFirst(TreeScope.Subtree,
                                                new AndCondition(
                                                    new PropertyCondition(AutomationElement.ProcessIdProperty, Settings.processId),
                                                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Window),
                                                    new PropertyCondition(AutomationElement.NameProperty, "Skype")
                                                    ));

                if (skypeWin != null)
                {
                    AutomationElement skypeAvatar = skypeWin.FindFirst(TreeScope.Subtree,
                                                                new AndCondition(
                                                                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text),
                                                                new PropertyCondition(AutomationElement.AutomationIdProperty, "AvatarInCall")
                                                                ));

                    AutomationElement skypeMuteText = skypeWin.FindFirst(TreeScope.Subtree,
                                                                new AndCondition(
                                                                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text),
                                                                new PropertyCondition(AutomationElement.AutomationIdProperty, "MuteButton")
                                                                ));

                    AutomationElement skypeEndBut = skypeWin.FindFirst(TreeScope.Subtree,
                                                                new AndCondition(
                                                                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button),
                                                                new PropertyCondition(AutomationElement.AutomationIdProperty, "RecentsEndCallButton")
                                                                ));

                    if ((skypeAvatar != null) || (skypeMuteText != null) || (skypeEndBut != null))
                    {
                        Monitor.Exit(callbackLock);
                        return;
                    }
                }
                else if (appTimerCounter == 1)
                {
                    appClosedTimer.Stop();
                    Monitor.Exit(callbackLock);
                    return;
                }
            }
            catch (Exception ex)
            {
                FlowLog.Log("Flow.FormMain.HasSkypeHostExited", Severity.Error, ex);
            }

            // wp comes from the placement read at the top of this tick. showCmd 2 is
            // SW_SHOWMINIMIZED, and a minimized followed window keeps the overlay alive for
            // another tick.
            if (wp.showCmd == 2)
            {
                Monitor.Exit(callbackLock);
                return;
            }

            appClosedTimer.Stop();
            CloseFollowerApp(true);
        }

        /// <summary>
        /// Exit check on a pool thread every 300 ms. It first handles leaving presentation mode:
        /// once pquns no longer reports presentation mode and fullScreenBusy is set, the flag is
        /// cleared and rect.Top is nudged by one. The nudge makes SetFollowerPosition, queued to the
        /// UI thread, see a change and place the overlay again. While presentation mode holds, the
        /// tick does nothing else.
        /// </summary>
        void HasSkypeExited(object source, ElapsedEventArgs e)
        {
            // applicable only again to fullscreen press problem
            if (pquns != NativeMethods.QUERY_USER_NOTIFICATION_STATE.QUNS_PRESENTATION_MODE && fullScreenBusy)
            {
                fullScreenBusy = false;
                rect.Top += 1;
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    SetFollowerPosition();
                }));
            }

            // if fullscreen, both window contexts will terminate, hence wait filling
            if (pquns == NativeMethods.QUERY_USER_NOTIFICATION_STATE.QUNS_PRESENTATION_MODE)
                return;

            Monitor.Enter(callbackLock);

            // find FP window
            try
            {
                // Two chains of window classes count as an active call. The first is a live
                // conversation panel with any child window under the main form. The second is a
                // live conversation window under a top-level conversation form. FindWindowEx
                // returns the first match only, so each level checks a single window of that
                // class. A hit resets skypeRetry.
                IntPtr mainFormHandle = NativeMethods.FindWindowEx(IntPtr.Zero, IntPtr.Zero, "tSkMainForm", null);

                if (!mainFormHandle.Equals(IntPtr.Zero))
                {
                    IntPtr mainConversationHandle = NativeMethods.FindWindowEx(mainFormHandle, IntPtr.Zero, "TConversationForm", null);

                    if (!mainConversationHandle.Equals(IntPtr.Zero))
                    {
                        IntPtr mainLivePanelHandle = NativeMethods.FindWindowEx(mainConversationHandle, IntPtr.Zero, "TLiveConversationPanel", null);

                        if (!mainLivePanelHandle.Equals(IntPtr.Zero))
                        {
                            IntPtr livePanelChildHandle = NativeMethods.FindWindowEx(mainLivePanelHandle, IntPtr.Zero, null, null);

                            if (livePanelChildHandle != IntPtr.Zero)
                            {
                                Monitor.Exit(callbackLock);
                                skypeRetry = 0;
                                return;
                            }
                        }
                    }
                }

                IntPtr conversationFormHandle = NativeMethods.FindWindowEx(IntPtr.Zero, IntPtr.Zero, "TConversationForm", null);

                if (!conversationFormHandle.Equals(IntPtr.Zero))
                {
                    IntPtr livePanelHandle = NativeMethods.FindWindowEx(conversationFormHandle, IntPtr.Zero, "TLiveConversationPanel", null);

                    if (!livePanelHandle.Equals(IntPtr.Zero))
                    {
                        IntPtr liveConversationHandle = NativeMethods.FindWindowEx(livePanelHandle, IntPtr.Zero, "TLiveConversation", null);
                        if (liveConversationHandle != IntPtr.Zero)
                        {
                            Monitor.Exit(callbackLock);
                            skypeRetry = 0;
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                FlowLog.Log("Flow.FormMain.HasSkypeExited", Severity.Error, ex);
            }

            Monitor.Exit(callbackLock);
            // wait for some retries before quitting
            skypeRetry++;
            // Closing needs eleven misses in a row. At the 300 ms interval, that is about 3.3
            // seconds without a call window. Any hit in between sets the count back to 0.
            if ((pquns != NativeMethods.QUERY_USER_NOTIFICATION_STATE.QUNS_PRESENTATION_MODE) && skypeRetry > 10)
            {
                FlowLog.Log("Flow.FormMain.HasSkypeExited", Severity.Info, "Retry counter: " + skypeRetry);
                appClosedTimer.Stop();
                CloseFollowerApp(true);
            }
        }

        /// <summary>
        /// While the followed window handle is still a window, the call counts as active if a
        /// scroll viewer element of the process contains an element of the class searched below. A
        /// missing scroll viewer on the first tick stops the timer and keeps the overlay. On a
        /// later tick, a found viewer without the element, a handle that is no longer a window, or
        /// any caught exception ends with the timer stopped and CloseFollowerApp(true).
        /// </summary>
        void HasLyncExited(object source, ElapsedEventArgs e)
        {
            try
            {
                Monitor.Enter(callbackLock);
                appTimerCounter++;

                if (NativeMethods.IsWindow(Settings.AppHandle))
                {
                    var root = AutomationElement.FromHandle(Settings.AppHandle);
                    var scrollViewer = root.FindFirst(TreeScope.Descendants,
                        new AndCondition(new PropertyCondition(AutomationElement.ProcessIdProperty, Settings.processId),
                        new PropertyCondition(AutomationElement.ClassNameProperty, "NetUIScrollViewer")
                        ));
                    if (scrollViewer != null)
                    {
                        var lyncElement = scrollViewer.FindFirst(TreeScope.Subtree,
                        new AndCondition(new PropertyCondition(AutomationElement.ProcessIdProperty, Settings.processId),
                        new PropertyCondition(AutomationElement.ClassNameProperty, "NetUINUILyncElement")
                        ));
                        if (lyncElement != null)
                        {
                            Monitor.Exit(callbackLock);
                            return;
                        }
                    }
                    else if (appTimerCounter == 1)
                    {
                        appClosedTimer.Stop();
                        Monitor.Exit(callbackLock);
                        return;
                    }
                }
            }
            catch (ArgumentException ex)
            {
                FlowLog.Log("Flow.FormMain.HasLyncExited -> ArgumentException", Severity.Error, ex);
            }
            catch (ElementNotAvailableException ex)
            {
                FlowLog.Log("Flow.FormMain.HasLyncExited -> ElementNotAvailableException", Severity.Error, ex);
            }
            catch (Exception ex)
            {
                FlowLog.Log("Flow.FormMain.HasLyncExited", Severity.Error, ex);
            }
            appClosedTimer.Stop();
            CloseFollowerApp(true);
        }

        /// <summary>
        /// Shutdown entry used from the UI thread, timers, the registry handler and the
        /// constructor. Monitor.Enter with a ref bool throws ArgumentException when that bool is
        /// already true. After the first caller sets lockAcquired, every later call, from any
        /// thread, returns here without work. The body runs synchronously on the UI thread at Send
        /// priority, so a timer thread calling this waits until the window has been closed.
        /// </summary>
        void CloseFollowerApp(bool updateAppName)
        {
            try
            {
                Monitor.Enter(exitLock, ref lockAcquired);
            }
            catch (ArgumentException)
            {
                return;
            }

            if (!lockAcquired)
                return;

            Application.Current.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() =>
            {
                try
                {
                    if (appClosedTimer != null)
                        appClosedTimer.Stop();

                    if (hhook != IntPtr.Zero)
                        NativeMethods.UnhookWinEvent(hhook);

                    // This follower's original name is written on every close, whatever the cause.
                    RegistryUtils.WriteString(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "FollowerAppToClose", Settings.OriginalAppName);
                    // True only from the exit-check timers and from a kill request handled in
                    // OnRegistryKeyChanged. The constructor, CheckMutex, Form1_Load, FollowWindow
                    // and HasProcessExited pass false.
                    if (updateAppName)
                    {
                        // indicate that video roster needs to be reset
                        RegistryUtils.WriteInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "UtilStatus",
                                (int)UtilValues.VoipStreamClose);
                        FlowLog.Log("Flow.FormMain.CloseFollowerApp", Severity.Info, "VoipStreamClose Updated, Process has exited: " + Settings.AppName);
                    }
                    FlowLog.SaveOnExit();

                    // ReleaseMutex must run on the thread that acquired the mutex. CheckMutex ran
                    // in the constructor on the UI thread, and this block runs there too. A
                    // follower that never got the mutex skips the call, and any exception is
                    // ignored.
                    if (!appLaunchPrev)
                    {
                        try
                        {
                            followerMutex.ReleaseMutex();
                        }
                        catch (Exception) { }
                    }
                }
                catch (Exception) { }

                try
                {
                    Thread.Sleep(200);  //This allows the messageWindow to start the countdown before closing down
                    Close();
                }
                catch (Exception)
                {
                    // If Close throws, the process is killed, so the follower does not outlive its
                    // shutdown.
                    Process.GetCurrentProcess().Kill();
                }
            }));
        }

        /// <summary>
        /// Turns a registry value name and value into a fixed log line. Value names and values
        /// without a case here log nothing.
        /// </summary>
        private void LogSmartAudioEvent(string type, int mode)
        {
            switch (type)
            {
                case "ModeStatus":
                    switch ((OutputModeValues)mode)
                    {
                        case OutputModeValues.Bypass:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.Info, "Output Mode: Bypass");
                            break;
                        case OutputModeValues.MovieMode:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.Info, "Output Mode: Movie");
                            break;
                        case OutputModeValues.Music:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.Info, "Output Mode: Music");
                            break;
                        case OutputModeValues.Voice:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.Info, "Output Mode: Voice");
                            break;
                    }
                    break;

                case "SspStatus":
                    switch ((SspValues)mode)
                    {
                        case SspValues.OnOff:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.Info, "SSP Mode: Only My Voice");
                            break;
                        case SspValues.MultiAngle:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.Info, "SSP Mode: Multi Angle");
                            break;
                        case SspValues.Hybrid:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.Info, "SSP Mode: Conference");
                            break;
                        case SspValues.VoiceRecognition:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.Info, "SSP Mode: Voice Recognition");
                            break;
                        case SspValues.Bypass:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.Info, "SSP Mode: Bypass");
                            break;
                    }
                    break;

                case "IbnrStatus":
                    switch ((IbnrValues)mode)
                    {
                        case IbnrValues.AlwaysOff:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.Info, "IBNR Mode: Always OFF");
                            break;
                        case IbnrValues.AlwaysOn:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.Info, "IBNR Mode: Always ON");
                            break;
                        case IbnrValues.ThisCallOff:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.Info, "IBNR Mode: This Call OFF");
                            break;
                        case IbnrValues.ThisCallOn:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.Info, "IBNR Mode: This Call ON");
                            break;
                    }
                    break;

                case "MicStatus":
                    switch ((MicValues)mode)
                    {
                        case MicValues.None:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.Info, "Mic Mode: None");
                            break;
                        case MicValues.Internal:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.Info, "Mic Mode: Internal");
                            break;
                        case MicValues.External:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.Info, "Mic Mode: External");
                            break;
                    }
                    break;

                case "UtilStatus":
                    switch ((UtilValues)mode)
                    {
                        case UtilValues.KillFollower:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.Info, "Util Mode: Close follower");
                            break;
                        case UtilValues.AutoModeOff:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.Info, "Util Mode: Auto mode was toggled OFF");
                            break;
                        case UtilValues.AutoModeOn:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.Info, "Util Mode: Auto mode was toggled ON");
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Shared handler for every registry monitor. The work goes through Dispatcher.Invoke at
        /// Send priority, so controls are touched on the UI thread whichever thread raised the
        /// event, and the raising thread waits for it. updateOk stays false for the whole block, so
        /// setters or clicks triggered by control updates write nothing back. The branch is chosen
        /// by the monitor's value name.
        /// </summary>
        private void OnRegistryKeyChanged(object sender, EventArgs e)
        {
            int newValue = ((RegistryMonitor<int>.RegistryValueEventArgs)e).valueAfter;

            Application.Current.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() =>
            {
                updateOk = false;
                if (((RegistryMonitor<int>)sender)._registryValueName == "ModeStatus")
                {
                    LogSmartAudioEvent("ModeStatus", newValue);
                    outputMode = newValue & ~GlobalDefinitions.OutputOvrdBit;
                    if (!menuStyleGui)
                        modeControl.SetControlMode();
                }
                else if (((RegistryMonitor<int>)sender)._registryValueName == "SspStatus")
                {
                    LogSmartAudioEvent("SspStatus", newValue);
                    // to eliminate voice recog set event
                    if (newValue != (SkinSettingsAccess.IsEvritra ? (int)SspValues.VoiceRecognition : (int)SspValues.Asr))
                    {
                        // Buttons receive the value with the override bit set, while the cached
                        // fields hold it without the bit.
                        buttonSsp.Ssp = newValue | GlobalDefinitions.OutputOvrdBit;
                        sspMode = newValue & ~GlobalDefinitions.OutputOvrdBit;
                        if (!menuStyleGui)
                            sspControl.SetControlSsp();
                    }
                }
                else if (((RegistryMonitor<int>)sender)._registryValueName == "IbnrStatus")
                {
                    LogSmartAudioEvent("IbnrStatus", newValue);
                    buttonIbnr.Ibnr = newValue | GlobalDefinitions.OutputOvrdBit;
                    // ibnrMode takes the new value here, as outputMode and sspMode do above.
                    ibnrMode = newValue;

                    ibnrControl.SetControlIbnr();
                }
                else if (((RegistryMonitor<int>)sender)._registryValueName == "MicStatus")
                {
                    LogSmartAudioEvent("MicStatus", newValue);
                    // The button treats None like External, while the SSP panel receives the exact
                    // value.
                    switch ((MicValues)newValue)
                    {
                        case MicValues.None:
                        case MicValues.External:
                            buttonSsp.MicPlugStatusChanged(MicValues.External);
                            break;
                        case MicValues.Internal:
                            buttonSsp.MicPlugStatusChanged(MicValues.Internal);
                            break;
                    }
                    if (!menuStyleGui)
                        sspControl.MicPlugStatusChanged((MicValues)newValue);
                }
                else if (((RegistryMonitor<int>)sender)._registryValueName == "UtilStatus")
                {
                    LogSmartAudioEvent("UtilStatus", newValue);
                    if (newValue == (int)UtilValues.AutoModeOn || newValue == (int)UtilValues.AutoModeOff)
                    {
                        modeControl.SetAutoMode(newValue == (int)UtilValues.AutoModeOn);
                    }

                    // A kill request arriving through the monitor closes with doVoipClose true, so
                    // VoipStreamClose is written. The polling path in HasProcessExited passes
                    // false.
                    CheckForClose(newValue, true);
                }
                updateOk = true;
            }));
        }

        /// <summary>
        /// Acts only on a KillFollower value whose FollowerAppToClose names this follower, so
        /// several followers can share one UtilStatus. For example, with followers for A and B
        /// running and FollowerAppToClose set to B, follower A returns false and stays, while B
        /// clears UtilStatus and closes.
        /// </summary>
        private bool CheckForClose(int val, bool doVoipClose)
        {
            if (val == (int)UtilValues.KillFollower)    // check to see if multiple followers - only close when appropriate
            {
                string TargetApp = string.Empty;
                RegistryUtils.ReadString(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "FollowerAppToClose", ref TargetApp);
                if (TargetApp == Settings.OriginalAppName)
                {
                    // Resetting UtilStatus to 0 before closing consumes the request, so a later
                    // poll or follower does not act on it again.
                    RegistryUtils.WriteInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "UtilStatus", 0);
                    CloseFollowerApp(doVoipClose);
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region Menu system

        /// <summary>
        /// Opens the named context menu under the button after hiding items by skin flags. The
        /// indices follow the XAML order. In SSPMenu they are 0 Speech Recognition, 1 Only My
        /// Voice, 2 Multi Angle, 3 Conference, 4 Voice Recognition and 5 Bypass; in ModeMenu, 3 is
        /// Game. The menus are shared resources, and nothing here makes an item visible again, so a
        /// collapsed item stays collapsed on later openings.
        /// </summary>
        void DisplayMenu(string menuName, Button button)
        {
            ContextMenu context = FindResource(menuName) as ContextMenu;
            context.PlacementTarget = button;

            // With the one-click setting, the noise-reduction menu is collapsed, so it opens
            // without being shown.
            if ((button as OverlayButton).ButtonType == 0 && SkinSettingsAccess.GetResource("SettingIbnrOneClick") == "YES")
                context.Visibility = Visibility.Collapsed;

            // remove dir-1 & dir-2 items in noise models
            if ((button as OverlayButton).ButtonType == 2 && !SkinSettingsAccess.IsTorritix)
                (context.Items[0] as MenuItem).Visibility = Visibility.Collapsed;

            if ((button as OverlayButton).ButtonType == 2 && !SkinSettingsAccess.IsEvritra)
                (context.Items[2] as MenuItem).Visibility = Visibility.Collapsed;

            if ((button as OverlayButton).ButtonType == 2 && !SkinSettingsAccess.IsEvritra)
                (context.Items[4] as MenuItem).Visibility = Visibility.Collapsed;

            if (SkinSettingsAccess.IsHP && (button as OverlayButton).ButtonType == 2)
                (context.Items[(AppSettings.IsSlice ? 1 : 5)] as MenuItem).Visibility = Visibility.Collapsed;

            if ((button as OverlayButton).ButtonType == 2 && !SkinSettingsAccess.IsCallario && !SkinSettingsAccess.IsEvritra)
                (context.Items[4] as MenuItem).Visibility = Visibility.Collapsed;

            // remove SSP VR item
            if ((button as OverlayButton).ButtonType == 1 && !SkinSettingsAccess.IsEvritra)
                (context.Items[3] as MenuItem).Visibility = Visibility.Collapsed;

            // For example, with a virtual screen 1920 wide, an overlay at Left 1500 and Width 200
            // gives 1500 + 200 + 325 = 2025 > 1920, so item tooltips open to the left with offset
            // -20. Otherwise they open to the right with offset 85.
            bool displayleft = ((Left + this.Width + 325) > screenWidth);

            for (int i = 0; i < context.Items.Count; i++)
                if ((context.Items[i] as MenuItem).Visibility == Visibility.Visible)
                {
                    ToolTipService.SetPlacement(context.Items[i] as MenuItem,
                        displayleft ? System.Windows.Controls.Primitives.PlacementMode.Left :
                        System.Windows.Controls.Primitives.PlacementMode.Right);
                    ToolTipService.SetHorizontalOffset(context.Items[i] as MenuItem, displayleft ? -20 : 85);

                }

            context.IsOpen = true;
        }
        #endregion

        #region Master transition

        /// <summary>
        /// Close callback for the message panel. It clears showMsg, shrinks the window to
        /// IntAppHeightMax and hides the panels. Under IsHP2018 the SSP panel stays visible,
        /// because the constructor moves gridControls into the main row for that skin.
        /// </summary>
        private void CloseMessageWindow()
        {
            showMsg = false;
            this.Height = Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightMax"));
            msgControl.Visibility = Visibility.Hidden;
            modeControl.Visibility = Visibility.Hidden;
            ibnrControl.Visibility = Visibility.Hidden;
            sspControl.Visibility = SkinSettingsAccess.IsHP2018 ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Outside menu style, this toggles the settings area. If the window is at
        /// IntAppHeightExpand, it shrinks to IntAppHeightMax and every button highlight is cleared
        /// with -1. At any other height, it grows and only this button shows the current mode. The
        /// panel choice below is applied in both cases. In menu style, the mode menu opens instead.
        /// </summary>
        private void Mode_LeftClick(object sender, RoutedEventArgs e)
        {
            if (!menuStyleGui)
            {
                if (showMsg)
                    showMsg = false;

                if (this.Height == Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightExpand")))
                {
                    this.Height = Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightMax"));
                    buttonOutput.Mode = -1;
                    buttonIbnr.Ibnr = -1;
                    buttonSsp.Ssp = -1;
                }
                else
                {
                    this.Height = Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightExpand"));
                    buttonOutput.Mode = outputMode;
                    buttonIbnr.Ibnr = -1;
                    buttonSsp.Ssp = -1;
                }
                rowExpand.Height = new GridLength(Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightExpand")));
                msgControl.Visibility = Visibility.Hidden;
                modeControl.Visibility = Visibility.Visible;
                ibnrControl.Visibility = Visibility.Hidden;
                sspControl.Visibility = Visibility.Hidden;
            }
            else
            {
                DisplayMenu("ModeMenu", sender as Button);
            }
        }

        /// <summary>
        /// Same toggle as Mode_LeftClick, with one difference: a pending message only clears
        /// showMsg and skips the height change, so that click just swaps the panel shown. In menu
        /// style with the one-click setting, noise reduction is toggled directly before the
        /// collapsed menu is opened.
        /// </summary>
        private void NR_LeftClick(object sender, RoutedEventArgs e)
        {
            if (!menuStyleGui)
            {
                if (showMsg)
                    showMsg = false;
                else if (this.Height == Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightExpand")))
                {
                    this.Height = Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightMax"));
                    buttonOutput.Mode = -1;
                    buttonIbnr.Ibnr = -1;
                    buttonSsp.Ssp = -1;
                }
                else
                {
                    this.Height = Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightExpand"));
                    buttonOutput.Mode = -1;
                    buttonIbnr.Ibnr = ibnrMode;
                    buttonSsp.Ssp = -1;
                }
                rowExpand.Height = new GridLength(Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightExpand")));
                msgControl.Visibility = Visibility.Hidden;
                modeControl.Visibility = Visibility.Hidden;
                ibnrControl.Visibility = Visibility.Visible;
                sspControl.Visibility = Visibility.Hidden;
            }
            else
            {
                if (SkinSettingsAccess.GetResource("SettingIbnrOneClick") == "YES")
                {
                    // If the cached mode has the AlwaysOn bit, the new mode is ThisCallOff;
                    // otherwise it is ThisCallOn combined with AlwaysOn. click is true, so
                    // bypassReset stays set and ContextMenu_Closed does not write the old value
                    // back.
                    if((ibnrMode & (int)IbnrValues.AlwaysOn) == (int)IbnrValues.AlwaysOn)
                        SetIbnrMode(IbnrValues.ThisCallOff, true);
                    else
                        SetIbnrMode(IbnrValues.ThisCallOn | IbnrValues.AlwaysOn, true);

                    DisplayMenu("IBNRMenu", sender as Button);
                    return;
                }
                DisplayMenu("IBNRMenu", sender as Button);
            }
        }

        /// <summary>
        /// Ignored under IsHP2018, where the SSP panel is always shown. Otherwise it follows the
        /// same expand and collapse toggle as Mode_LeftClick, highlighting the SSP button with
        /// sspMode.
        /// </summary>
        private void SSP_LeftClick(object sender, RoutedEventArgs e)
        {
            if (SkinSettingsAccess.IsHP2018)
                return;

            if (!menuStyleGui)
            {
                if (showMsg)
                    showMsg = false;

                if (this.Height == Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightExpand")))
                {
                    this.Height = Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightMax"));
                    buttonOutput.Mode = -1;
                    buttonIbnr.Ibnr = -1;
                    buttonSsp.Ssp = -1;
                }
                else
                {
                    this.Height = Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightExpand"));
                    buttonOutput.Mode = -1;
                    buttonIbnr.Ibnr = -1;
                    buttonSsp.Ssp = sspMode;
                }
                rowExpand.Height = new GridLength(Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightExpand")));
                msgControl.Visibility = Visibility.Hidden;
                modeControl.Visibility = Visibility.Hidden;
                ibnrControl.Visibility = Visibility.Hidden;
                sspControl.Visibility = Visibility.Visible;
            }
            else
            {
                DisplayMenu("SSPMenu", sender as Button);
            }
        }

        /// <summary>
        /// The equalizer button is only visible for players and games, because of the column widths
        /// set in the constructor. Under IsEvritra, a launch value goes to UtilStatus, and the
        /// equalizer desktop program is started from its fixed install path unless a process of
        /// that name already runs. Under the other listed skin flags, only the launch request is
        /// written. Every other skin gets EQMenu.
        /// </summary>
        private void EQ_LeftClick(object sender, RoutedEventArgs e)
        {
            if (SkinSettingsAccess.IsEvritra)
            {
                RegistryUtils.WriteInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "UtilStatus",
                        (int)UtilValues.DolbyLaunch);

                Process[] processes = Process.GetProcessesByName("DolbyDAX2DesktopUI");
                if (processes.FirstOrDefault() == null)
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo
                    {
                        FileName = @"C:\Program Files\Dolby\Dolby DAX2\DAX2_APP\DolbyDAX2DesktopUI.exe",
                        WorkingDirectory = @"C:\Program Files\Dolby\Dolby DAX2\DAX2_APP\"
                    };

                    Process.Start(startInfo);
                }
            }
            else if (SkinSettingsAccess.IsHP2017 || SkinSettingsAccess.IsHP2018 || SkinSettingsAccess.IsCallario || SkinSettingsAccess.IsTorritix)
            {
                RegistryUtils.WriteInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "UtilStatus",
                        (int)UtilValues.BangOlufsenLaunch);
            }
            else
            {
                DisplayMenu("EQMenu", sender as Button);
            }
        }

        #endregion

        #region Follower button events

        /// <summary>
        /// Any mouse release on the overlay, including the end of a drag, gives the foreground back
        /// to the followed window, when there is one.
        /// </summary>
        private void MouseUp_Clicked(object sender, MouseButtonEventArgs e)
        {
            if (Settings.AppProcess != null)
                NativeMethods.SetForegroundWindow(Settings.AppHandle);
        }

        /// <summary>
        /// The skin's AnimationCompleted callback. After an expand (expand true), only contracting
        /// is allowed; after a contract, only expanding. Together with the flags cleared when an
        /// animation starts, this allows one animation at a time.
        /// </summary>
        private void AnimationCompleted(bool expand)
        {
            allowExpand = !expand;
            allowContract = expand;
        }

        /// <summary>
        /// The overlay starts contracted, so only expanding is allowed at first.
        /// </summary>
        bool allowExpand = true, allowContract = false;
        /// <summary>
        /// Contracts the overlay, after reattaching it first if it was dragged away. The skin
        /// animates the resize and returns the new overlay height, and maximizedTop follows it. For
        /// example, a frame thickness of 31 and a new AppHeight of 40 give 31 / 2 - 40 / 2 = 15 -
        /// 20 = -5. A maximized followed window moves the overlay there at once.
        /// </summary>
        private void btnContract_LeftClick(object sender, RoutedEventArgs e)
        {
            if (resizeSupported && allowContract)
            {
                if (DetachedfromWin)
                {
                    Window_MouseDoubleClick(null, null);
                }

                NativeMethods.GetWindowPlacement(Settings.AppHandle, ref wp);

                allowContract = false;

                Settings.AppHeight = AppSkin.ContractFollower(bdrMain, imgBranding, wp.showCmd == 3);
                maximizedTop = borderThickness / 2 - Settings.AppHeight / 2;
                if (wp.showCmd == 3)
                    this.Top = maximizedTop;

                if (!menuStyleGui)
                {
                    buttonOutput.Mode = -1;
                    buttonIbnr.Ibnr = -1;
                    buttonSsp.Ssp = -1;
                }
            }
        }

        /// <summary>
        /// Runs on every mouse move over an expand button. ExpandFollower's guard makes repeats do
        /// nothing until a contract completes. With a pending message, the extra row becomes
        /// IntAppHeightExpand minus IntAppHeightMax; for example, 150 - 60 gives 90, and the
        /// message panel fills it.
        /// </summary>
        private void btnExpand_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            ExpandFollower();

            if (showMsg)
            {
                rowExpand.Height = new GridLength(Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightExpand")) -
                    Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightMax")));
                this.Height = Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightExpand"));
                msgControl.Visibility = Visibility.Visible;
                modeControl.Visibility = Visibility.Hidden;
                ibnrControl.Visibility = Visibility.Hidden;
                sspControl.Visibility = SkinSettingsAccess.IsHP2018 ? Visibility.Visible : Visibility.Hidden;
            }
        }

        /// <summary>
        /// Starts the skin's expand animation and takes the new overlay height from it. rect is set
        /// to (-100, -100) so the next location event counts as a move, and SetFollowerPosition
        /// then places the overlay for its new height.
        /// </summary>
        void ExpandFollower()
        {
            if (resizeSupported && allowExpand)
            {
                if (!menuStyleGui)
                {
                    buttonOutput.Mode = -1;
                    buttonIbnr.Ibnr = -1;
                    buttonSsp.Ssp = -1;
                }
                allowExpand = false;
                NativeMethods.GetWindowPlacement(Settings.AppHandle, ref wp);
                Settings.AppHeight = AppSkin.ExpandFollower(bdrMain, imgBranding, wp.showCmd == 3);
                maximizedTop = borderThickness / 2 - Settings.AppHeight / 2;
                if (wp.showCmd == 3)
                    this.Top = maximizedTop;
                rect.Top = -100;
                rect.Left = -100;
            }
        }

        private void IbnrOn_Click(object sender, RoutedEventArgs e)
        {
            SetIbnrMode(IbnrValues.AlwaysOn, true);
        }

        private void IbnrOff_Click(object sender, RoutedEventArgs e)
        {
            SetIbnrMode(IbnrValues.AlwaysOff, true);
        }

        /// <summary>
        /// Pattern shared by the output mode items. bypassReset marks the choice as applied for
        /// ContextMenu_Closed. Nothing is written while updateOk is false or before the monitor
        /// exists. Otherwise the monitor is stopped, the mode is written with the override bit and
        /// cached, the button update is queued at Background priority, and the monitor restarts
        /// immediately.
        /// </summary>
        private void Movie_Click(object sender, RoutedEventArgs e)
        {
            bypassReset = true;
            if (updateOk && regMonitorMode != null)
            {
                regMonitorMode.Stop();
                RegistryUtils.WriteInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "ModeStatus",
                    (int)OutputModeValues.MovieMode | GlobalDefinitions.OutputOvrdBit);
                OutputMode = OutputModeValues.MovieMode;
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    buttonOutput.Mode = (int)OutputModeValues.MovieMode;
                }));
                regMonitorMode.Start();
            }
        }

        /// <summary>
        /// Same sequence as Movie_Click, writing the music mode.
        /// </summary>
        private void Music_Click(object sender, RoutedEventArgs e)
        {
            bypassReset = true;
            if (updateOk && regMonitorMode != null)
            {
                regMonitorMode.Stop();
                RegistryUtils.WriteInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "ModeStatus",
                    (int)OutputModeValues.Music | GlobalDefinitions.OutputOvrdBit);
                OutputMode = OutputModeValues.Music;
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    buttonOutput.Mode = (int)OutputModeValues.Music;
                }));
                regMonitorMode.Start();
            }
        }

        /// <summary>
        /// Same sequence as Movie_Click, writing the voice mode.
        /// </summary>
        private void Voice_Click(object sender, RoutedEventArgs e)
        {
            bypassReset = true;
            if (updateOk && regMonitorMode != null)
            {
                regMonitorMode.Stop();
                RegistryUtils.WriteInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "ModeStatus",
                    (int)OutputModeValues.Voice | GlobalDefinitions.OutputOvrdBit);
                OutputMode = OutputModeValues.Voice;
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    buttonOutput.Mode = (int)OutputModeValues.Voice;
                }));
                regMonitorMode.Start();
            }
        }

        /// <summary>
        /// Same sequence as Movie_Click, writing the gaming mode.
        /// </summary>
        private void Game_Click(object sender, RoutedEventArgs e)
        {
            bypassReset = true;
            if (updateOk && regMonitorMode != null)
            {
                regMonitorMode.Stop();
                RegistryUtils.WriteInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "ModeStatus",
                    (int)OutputModeValues.Gaming | GlobalDefinitions.OutputOvrdBit);
                OutputMode = OutputModeValues.Gaming;
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    buttonOutput.Mode = (int)OutputModeValues.Gaming;
                }));
                regMonitorMode.Start();
            }
        }

        /// <summary>
        /// The SSP items follow the Movie_Click pattern with regMonitorSsp. Each handler sets the
        /// value written to SspStatus and the value shown on the button separately.
        /// </summary>
        private void ASR_Click(object sender, RoutedEventArgs e)
        {
            bypassReset = true;
            if (updateOk && regMonitorSsp != null)
            {
                regMonitorSsp.Stop();
                RegistryUtils.WriteInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "SspStatus",
                    (int)SspValues.Asr | GlobalDefinitions.OutputOvrdBit);
                SspMode = SspValues.Asr;
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    buttonSsp.Ssp = (int)SspValues.OnOff;
                }));
                regMonitorSsp.Start();
            }
        }

        private void OnlyMyVoice_Click(object sender, RoutedEventArgs e)
        {
            bypassReset = true;
            if (updateOk && regMonitorSsp != null)
            {
                regMonitorSsp.Stop();
                RegistryUtils.WriteInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "SspStatus",
                    (int)SspValues.OnOff | GlobalDefinitions.OutputOvrdBit);
                SspMode = SspValues.OnOff;
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    buttonSsp.Ssp = (int)SspValues.OnOff;
                }));
                regMonitorSsp.Start();
            }
        }

        private void MultiAngle_Click(object sender, RoutedEventArgs e)
        {
            bypassReset = true;
            if (updateOk && regMonitorSsp != null)
            {
                regMonitorSsp.Stop();
                RegistryUtils.WriteInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "SspStatus",
                    (int)SspValues.MultiAngle | GlobalDefinitions.OutputOvrdBit);
                SspMode = SspValues.MultiAngle;
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    buttonSsp.Ssp = (int)SspValues.Hybrid;
                }));
                regMonitorSsp.Start();
            }
        }

        private void Conference_Click(object sender, RoutedEventArgs e)
        {
            bypassReset = true;
            if (updateOk && regMonitorSsp != null)
            {
                regMonitorSsp.Stop();
                RegistryUtils.WriteInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "SspStatus",
                    (int)SspValues.Hybrid | GlobalDefinitions.OutputOvrdBit);
                SspMode = SspValues.Hybrid;
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    buttonSsp.Ssp = (int)SspValues.Hybrid;
                }));
                regMonitorSsp.Start();
            }
        }

        private void SspVoiceRecog_Click(object sender, RoutedEventArgs e)
        {
            bypassReset = true;
            if (updateOk && regMonitorSsp != null)
            {
                regMonitorSsp.Stop();
                RegistryUtils.WriteInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "SspStatus",
                    (int)SspValues.VoiceRecognition | GlobalDefinitions.OutputOvrdBit);
                SspMode = SspValues.VoiceRecognition;
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    buttonSsp.Ssp = (int)SspValues.OnOff;
                }));
                regMonitorSsp.Start();
            }
        }

        private void SspBypass_Click(object sender, RoutedEventArgs e)
        {
            bypassReset = true;
            if (updateOk && regMonitorSsp != null)
            {
                regMonitorSsp.Stop();
                RegistryUtils.WriteInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "SspStatus",
                    (int)SspValues.Bypass | GlobalDefinitions.OutputOvrdBit);
                SspMode = SspValues.Bypass;
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    buttonSsp.Ssp = (int)SspValues.OnOff;
                }));
                regMonitorSsp.Start();
            }
        }

        /// <summary>
        /// Snapshot taken by ContextMenu_Opened and written back by ContextMenu_Closed when no item
        /// was applied. buttonValueName is the registry value name of the button's setting.
        /// </summary>
        int buttonValue = -1;
        string buttonValueName = string.Empty;

        /// <summary>
        /// Acts only under the IsCallario, IsEvritra and IsTorritix skins. With the one-click
        /// setting, opening the noise-reduction menu is marked handled and toggles noise reduction
        /// as in NR_LeftClick. Otherwise bypassReset is cleared, and the current value of the
        /// button's setting is saved. Button type 0 maps to IbnrStatus, 1 to ModeStatus and 2 to SspStatus.
        /// </summary>
        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (SkinSettingsAccess.IsCallario || SkinSettingsAccess.IsEvritra || SkinSettingsAccess.IsTorritix)
            {
                if (SkinSettingsAccess.GetResource("SettingIbnrOneClick") == "YES" &&
                    ((sender as ContextMenu).PlacementTarget as OverlayButton).ButtonType == 0)
                {
                    e.Handled = true;

                    if ((ibnrMode & (int)IbnrValues.AlwaysOn) == (int)IbnrValues.AlwaysOn)
                        SetIbnrMode(IbnrValues.ThisCallOff, true);
                    else
                        SetIbnrMode(IbnrValues.ThisCallOn | IbnrValues.AlwaysOn, true);
                }
                else
                {
                    bypassReset = false;
                    var context = sender as ContextMenu;
                    var button = context.PlacementTarget as OverlayButton;

                    switch (button.ButtonType)
                    {
                        case 0:
                            buttonValueName = "IbnrStatus";
                            buttonValue = ibnrMode;
                            break;
                        case 1:
                            buttonValueName = "ModeStatus";
                            buttonValue = outputMode;
                            break;
                        case 2:
                            buttonValueName = "SspStatus";
                            buttonValue = sspMode;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// For example, if the SSP menu opens with SspMode at MultiAngle and closes with no item
        /// clicked, the cache is set back and MultiAngle is written with the override bit. If an
        /// item was clicked, its handler has set bypassReset and nothing is written here.
        /// </summary>
        private void ContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            if (SkinSettingsAccess.IsCallario || SkinSettingsAccess.IsEvritra || SkinSettingsAccess.IsTorritix)
            {
                if (!bypassReset)
                {
                    switch (buttonValueName)
                    {
                        case "IbnrStatus":
                            IbnrMode = (IbnrValues)buttonValue;
                            break;
                        case "ModeStatus":
                            OutputMode = (OutputModeValues)buttonValue;
                            break;
                        case "SspStatus":
                            SspMode = (SspValues)buttonValue;
                            break;
                    }
                    RegistryUtils.WriteInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, buttonValueName,
                        buttonValue | GlobalDefinitions.OutputOvrdBit);
                }
            }
        }

        #endregion

        #region Initialization

        /// <summary>
        /// The order matters: switches are parsed, the mutex is checked, skin settings are read,
        /// then come localisation, InitializeComponent, layout, registry reads, the kill check,
        /// skin callbacks and finally the queued monitors. Any exception is logged, with its stack
        /// trace, and closes the follower.
        /// </summary>
        public MainWindow()
        {
            try
            {
                string culture = CultureInfo.CurrentUICulture.Name;
                foreach (string s in Environment.GetCommandLineArgs())
                {
                    // The prefixes are matched with StartsWith, and the value is the remainder.
                    // "/AppName:Foo" gives "Foo" (9 characters skipped), "/Language:de-DE" gives
                    // "de-DE" (10 skipped), and "/AutoMode:YES" gives true. Any argument that
                    // begins with "/Slice", "/VoIP" or "/ShowMsg" sets its flag.
                    if (s.StartsWith("/AppName:"))
                        Settings.AppName = s.Substring(9);
                    else if (s.StartsWith("/Language:"))
                        culture = s.Substring(10);
                    else if (s.StartsWith("/Slice"))
                        AppSettings.IsSlice = true;
                    else if (s.StartsWith("/VoIP"))
                        Settings.IsVoIP = true;
                    else if (s.StartsWith("/Branding:HP"))
                        Settings.Branding = AppSettings.BrandingStyle.BrandingStyleHP;
                    else if (s.StartsWith("/ShowMsg"))
                        showMsg = true;
                    else if (s.StartsWith("/AutoMode:"))
                        autoMode = (s.Substring(10) == "YES");
                }
                // A follower that lost the mutex returns here without initialising its controls.
                // CheckMutex has already started its shutdown.
                if (CheckMutex())
                    return;
                Instance = this;

                RegistryUtils.IsAvailable();
                // An empty application name goes to the outer catch, which logs it and closes.
                if (Settings.AppName == string.Empty)
                    throw new ArgumentNullException("Null Argument!");

                FollowerSkin.SkinSettingsAccess.ReadSettings();

                AppSkin = new FollowerSkin.SkinClass(this, Settings.AppType);

                menuStyleGui = SkinSettingsAccess.GetResource("SettingMenuStyle") == "YES";

                // The localisation family is chosen from the skin flags, with IXVEVO as the
                // fallback.
                int lang = SkinSettingsAccess.IsEvritra ? (int)LangValues.Evritra : SkinSettingsAccess.IsTorritix ? (int)LangValues.Torritix : (int)LangValues.HP;
                new SetLocalization().SetLocale(culture, lang);

                // When the chosen culture differs from the current UI culture, it becomes the
                // default culture for threads created from now on.
                if (culture != CultureInfo.CurrentUICulture.Name)
                {
                    FlowLog.Log("AppFollower.MainWindow", Severity.Info,
                        "Default language changed on command line: " + culture);
                    System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo(culture);
                    System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = new System.Globalization.CultureInfo(culture);
                }

                try
                {
                    InitializeComponent();
                }
                catch (Exception ex)
                {
                    // A failed InitializeComponent is logged and starts the shutdown.
                    FlowLog.Log("AppFollower.MainWindow", Severity.Error, "InitializeComponent: ", ex);
                    FlowLog.Log("AppFollower.MainWindow", Severity.Error, ex.StackTrace);
                    CloseFollowerApp(false);
                }

                // The main row is fixed at the skin's maximum height, while Settings.AppHeight
                // starts at the minimum and maximizedTop is derived from it.
                rowMain.Height = new GridLength(Convert.ToDouble(SkinSettingsAccess.GetResource("IntAppHeightMax")));
                Settings.AppHeight = Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightMin"));
                maximizedTop = borderThickness / 2 - Settings.AppHeight / 2;
                // Centering comes from the skin setting, except for one application, whose
                // follower always uses the left offset.
                centerOverlay = (Settings.OriginalAppName != AppSettings.FollowerApp.MavenChat.GetDescription()) &&
                    (SkinSettingsAccess.GetResource("SettingCenterOverlay") == "YES");
                resizeSupported = SkinSettingsAccess.GetResource("SettingShowExpandButton") == "YES";

                // modeControl shows the auto mode taken from the /AutoMode switch.
                modeControl.SetAutoMode(autoMode);

                // hide IBNR on player,game & recording
                if (Settings.IsPlayer || Settings.IsGame || Settings.IsRecording)
                {
                    colIbnr.Width = new GridLength(0);
                    ibnrControl.Visibility = Visibility.Collapsed;
                }

                // hide SSP & player/game EQ
                if (Settings.IsPlayer || Settings.IsGame)
                {
                    colSsp.Width = new GridLength(0);
                    sspControl.Visibility = Visibility.Collapsed;
                    if (SkinSettingsAccess.IsHP2017 || SkinSettingsAccess.IsHP2018)
                        buttonEq.ToolTip = "This option allows you to fine tune\nyour equilizer settings.";
                }

                // hide EQ on CHAT
                if (!(Settings.IsPlayer || Settings.IsGame))
                    colEq.Width = new GridLength(0);

                // HP 2018 follower does not have ssp button
                if (SkinSettingsAccess.IsHP2018)
                    Grid.SetRow(gridControls, 0);   // hide button row

                // hide mode and settings while expanded (not needed within the mode expanded settings window)
                gridExpand.Visibility = (SkinSettingsAccess.GetResource("SettingShowExpandButton") == "YES") ?
                    Visibility.Visible : Visibility.Hidden;
                gridExpand.DataContext = true;

                if (!Settings.IsPlayer && !Settings.IsGame)
                {
                    // Stored values are the mode ORed with GlobalDefinitions.OutputOvrdBit. ANDing
                    // with the complement leaves the bare mode for the cached fields.
                    RegistryUtils.ReadInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "ModeStatus", ref outputMode);
                    outputMode &= ~GlobalDefinitions.OutputOvrdBit;

                    RegistryUtils.ReadInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "SspStatus", ref sspMode);
                    sspMode &= ~GlobalDefinitions.OutputOvrdBit;
                }

                RegistryUtils.ReadInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "IbnrStatus", ref ibnrMode);
                ibnrMode &= ~GlobalDefinitions.OutputOvrdBit;

                // check to see if multiple followers - only close when appropriate
                int val = 0;
                RegistryUtils.ReadInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "UtilStatus", ref val);
                if (CheckForClose(val, false))
                    return;

                // Reached only when no kill request for this follower was pending. UtilStatus is
                // reset to 0, unless it holds a kill request naming another follower.
                if (val != (int)UtilValues.KillFollower)
                    RegistryUtils.WriteInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "UtilStatus", 0);

                // The skin calls back through these static delegates: the three mode setters and
                // the animation-completed callback, which sets the expand and contract guards.
                FollowerSkin.SkinClass.SetOutputMode = new FollowerSkin.SkinClass.SetOutputModeDelegate(SetOutputMode);
                FollowerSkin.SkinClass.SetSspMode = new FollowerSkin.SkinClass.SetSspModeDelegate(SetSspMode);
                FollowerSkin.SkinClass.SetIbnrMode = new FollowerSkin.SkinClass.SetIbnrModeDelegate(SetIbnrMode);
                FollowerSkin.SkinClass.AnimationCompleted = new FollowerSkin.SkinClass.AnimationCompletedDelegate(AnimationCompleted);

                // The monitors are created after the current dispatcher work has finished. Until
                // they exist, SetIbnrMode and the menu item handlers write nothing. Each monitor
                // reports through OnRegistryKeyChanged.
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    regMonitorMode = new RegistryMonitor<int>(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "ModeStatus", 0);
                    regMonitorMode.RegistryKeyChangedEvent += new EventHandler(OnRegistryKeyChanged);
                    regMonitorMode.Start();

                    if (!Settings.IsPlayer && !Settings.IsGame)
                    {
                        regMonitorSsp = new RegistryMonitor<int>(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "SspStatus", 0);
                        regMonitorSsp.RegistryKeyChangedEvent += new EventHandler(OnRegistryKeyChanged);
                        regMonitorSsp.Start();

                        regMonitorIbnr = new RegistryMonitor<int>(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "IbnrStatus", 0);
                        regMonitorIbnr.RegistryKeyChangedEvent += new EventHandler(OnRegistryKeyChanged);
                        regMonitorIbnr.Start();

                        regMonitorMic = new RegistryMonitor<int>(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "MicStatus", 0);
                        regMonitorMic.RegistryKeyChangedEvent += new EventHandler(OnRegistryKeyChanged);
                        regMonitorMic.Start();
                    }
                    regMonitorUtil = new RegistryMonitor<int>(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "UtilStatus", 0);
                    regMonitorUtil.RegistryKeyChangedEvent += new EventHandler(OnRegistryKeyChanged);
                    regMonitorUtil.Start();
                }));
            }
            catch (Exception ex)
            {
                FlowLog.Log("AppFollower.MainWindow", Severity.Error, ex);
                FlowLog.Log("AppFollower.MainWindow", Severity.Error, ex.StackTrace);
                CloseFollowerApp(false);
            }
        }

        #endregion
    }
}
