/*
 * Wraps Win32 power calls around a window. A window handle is registered for lid-switch
 * notifications, and the window passes each WM_POWERBROADCAST's wParam and lParam to
 * OnPowerBroadcast to learn whether the lid has just closed. The thread execution state is set to
 * hold the display and system on, or to release them.
 */
using System;
using System.Runtime.InteropServices;

namespace NativeHelpers
{
    /// <summary>
    /// Tells a window when the lid closes, and keeps the display on while a hub is connected.
    /// </summary>
    public class LidStatus
    {
        /// <summary>
        /// Not readonly, because it is passed by ref to RegisterPowerSettingNotification and is
        /// also compared in OnPowerBroadcast.
        /// </summary>
        private static Guid GUID_LIDSWITCH_STATE_CHANGE = new Guid("BA3E0F4D-B817-4094-A2D1-D56379E6A0F3");
        private const int PBT_POWERSETTINGCHANGE = 0x8013;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;
        private const uint ES_DISPLAY_REQUIRED = 0x00000002;

        private IntPtr _notificationHandle = IntPtr.Zero;

        /// <summary>
        /// Pack 4 puts DataLength at offset 16 and Data at offset 20, so Data reads the first DWORD
        /// of the setting's data.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting;
            public uint DataLength;
            public uint Data;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid powerSettingGuid, int flags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterPowerSettingNotification(IntPtr handle);

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);

        public void RegisterLidEventNotifications(IntPtr hwnd)
        {
            // Windows then sends WM_POWERBROADCAST to hwnd, and the window must pass those
            // messages to OnPowerBroadcast.
            _notificationHandle = RegisterPowerSettingNotification(hwnd, ref GUID_LIDSWITCH_STATE_CHANGE, DEVICE_NOTIFY_WINDOW_HANDLE);
        }

        public void UnregisterLidEventNotifications()
        {
            // Zero means not registered; resetting the handle after unregistering makes a second
            // call do nothing.
            if (_notificationHandle != IntPtr.Zero)
            {
                UnregisterPowerSettingNotification(_notificationHandle);
                _notificationHandle = IntPtr.Zero;
            }
        }

        /// <summary>True only when a WM_POWERBROADCAST reports the lid switch closed (state 0).</summary>
        public bool OnPowerBroadcast(IntPtr wParam, IntPtr lParam)
        {
            // lParam is read as a POWERBROADCAST_SETTING only for a power-setting change; any
            // other broadcast returns false before lParam is touched.
            if (wParam.ToInt64() != PBT_POWERSETTINGCHANGE)
            {
                return false;
            }
            var setting = (POWERBROADCAST_SETTING)Marshal.PtrToStructure(lParam, typeof(POWERBROADCAST_SETTING));
            // For the lid switch, Data 0 means closed; any other value returns false.
            return setting.PowerSetting == GUID_LIDSWITCH_STATE_CHANGE && setting.Data == 0;
        }

        public void PreventMonitorPowerdown()
        {
            // ES_CONTINUOUS keeps these flags in force until the next call; AllowMonitorPowerdown
            // clears them by passing ES_CONTINUOUS alone.
            SetThreadExecutionState(ES_CONTINUOUS | ES_DISPLAY_REQUIRED | ES_SYSTEM_REQUIRED);
        }

        public void AllowMonitorPowerdown()
        {
            SetThreadExecutionState(ES_CONTINUOUS);
        }
    }
}
