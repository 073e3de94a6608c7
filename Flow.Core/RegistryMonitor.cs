using System;
using System.Threading;
using Microsoft.Win32;

namespace Flow.Core
{
    /// <summary>
    /// Watches one value on a background thread and raises RegistryKeyChangedEvent, on that
    /// thread, each time the value differs from the one last seen. Start takes the current value
    /// as the one last seen, so a value written while the monitor was stopped is not reported.
    /// On Windows the thread wakes on the key's change notification; it also reads the value
    /// every PollInterval, which is all it does where that notification does not exist.
    /// </summary>
    public class RegistryMonitor<T>
    {
        public class RegistryValueEventArgs : EventArgs
        {
            public T valueAfter;
        }

        const int PollInterval = 200;
        const int RegNotifyChangeLastSet = 4;

        public event EventHandler RegistryKeyChangedEvent;
        public string _registryValueName;
        readonly RegistryHive _registryHive;
        readonly string _registryKey;
        readonly T _defaultValue;
        readonly object _sync = new object();
        ManualResetEvent _stop;

        public RegistryMonitor(RegistryHive registryHive, string registryKey, string registryValueName, T defaultValue)
        {
            _registryHive = registryHive;
            _registryKey = registryKey;
            _registryValueName = registryValueName;
            _defaultValue = defaultValue;
        }

        public void Start()
        {
            lock (_sync)
            {
                if (_stop != null)
                    return;
                var stop = _stop = new ManualResetEvent(false);
                T last = ReadValue();
                new Thread(() => Watch(stop, last)) { IsBackground = true, Name = "RegistryMonitor " + _registryValueName }.Start();
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                _stop?.Set();
                _stop = null;
            }
        }

        void Watch(ManualResetEvent stop, T last)
        {
            RegistryKey key = null;
            bool armed = false;
            using (stop)
            using (var changed = new AutoResetEvent(false))
            using (var root = RegistryKey.OpenBaseKey(_registryHive, RegistryView.Default))
            {
                try
                {
                    while (Wait(stop, changed, root, ref key, ref armed) != 0)
                    {
                        T now = ReadValue();
                        if (Equals(now, last))
                            continue;
                        last = now;
                        // A Stop that came while the value was read wins, so the stopping caller's own
                        // write is not reported back to it.
                        if (!stop.WaitOne(0))
                            RegistryKeyChangedEvent?.Invoke(this, new RegistryValueEventArgs { valueAfter = now });
                    }
                }
                finally
                {
                    key?.Dispose();
                }
            }
        }

        /// <summary>
        /// Index 0 when stopped, otherwise the value may have changed. The key stays open for the
        /// thread's life (closing it would signal the notification) and the notification is armed
        /// again only after it has fired.
        /// </summary>
        int Wait(ManualResetEvent stop, AutoResetEvent changed, RegistryKey root, ref RegistryKey key, ref bool armed)
        {
            if (key == null && Environment.OSVersion.Platform == PlatformID.Win32NT)
                key = root.OpenSubKey(_registryKey);
            if (key != null && !armed)
                armed = WinSDKHelpers.NativeMethods.RegNotifyChangeKeyValue(key.Handle, false, RegNotifyChangeLastSet, changed.SafeWaitHandle, true) == 0;
            int index = WaitHandle.WaitAny(new WaitHandle[] { stop, changed }, PollInterval);
            if (index == 1)
                armed = false;
            return index;
        }

        T ReadValue()
        {
            object value = RegistryUtils.Read(_registryHive, _registryKey, _registryValueName);
            try
            {
                return value == null ? _defaultValue : (T)Convert.ChangeType(value, typeof(T));
            }
            catch (Exception ex)
            {
                FlowLog.Log("Flow.Core.RegistryMonitor.ReadValue", Severity.Error, _registryValueName + ": ", ex);
                return _defaultValue;
            }
        }
    }
}
