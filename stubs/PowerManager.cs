// Stand-in for the Windows API Code Pack's PowerManager (Microsoft.WindowsAPICodePack.ApplicationServices),
// which no registry here serves: only the two members that MainWindow calls, on user32's monitor power notification.
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.ApplicationServices
{
    public static class PowerManager
    {
        private const int WM_POWERBROADCAST = 0x0218;
        private const int PBT_POWERSETTINGCHANGE = 0x8013;
        private static Guid GUID_MONITOR_POWER_ON = new Guid("02731015-4510-4526-99e6-e5a17ebd1aea");

        private static PowerWindow window;
        private static EventHandler monitorOnChanged;

        /// <summary>
        /// In this stub IsMonitorOn stays false until the first power notification reaches the
        /// hidden window. The Code Pack property instead waits for Windows to report the monitor
        /// state before returning.
        /// </summary>
        public static bool IsMonitorOn { get; private set; }

        public static event EventHandler IsMonitorOnChanged
        {
            add
            {
                if (window == null)
                {
                    window = new PowerWindow();
                }
                monitorOnChanged += value;
            }
            remove
            {
                monitorOnChanged -= value;
            }
        }

        // 구독한 UI 스레드의 숨은 창: WPF 디스패처가 그 메시지도 돌린다
        private class PowerWindow : NativeWindow
        {
            public PowerWindow()
            {
                this.CreateHandle(new CreateParams());
                RegisterPowerSettingNotification(this.Handle, ref GUID_MONITOR_POWER_ON, 0); // DEVICE_NOTIFY_WINDOW_HANDLE
            }

            protected override void WndProc(ref Message m)
            {
                if (m.Msg == WM_POWERBROADCAST && (int)m.WParam == PBT_POWERSETTINGCHANGE)
                {
                    POWERBROADCAST_SETTING setting = (POWERBROADCAST_SETTING)Marshal.PtrToStructure(m.LParam, typeof(POWERBROADCAST_SETTING));
                    IsMonitorOn = setting.Data != 0; // 0 = 꺼짐
                    if (monitorOnChanged != null)
                    {
                        monitorOnChanged(null, EventArgs.Empty);
                    }
                }
                base.WndProc(ref m);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting;
            public uint DataLength;
            public uint Data;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid PowerSettingGuid, int Flags);
    }
}
