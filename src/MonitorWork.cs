/*
 * Finds every physical monitor behind each display through user32 and dxva2, records whether it
 * answered a DDC/CI capabilities request and what model it reports, and writes VCP feature values
 * to one of them. GetMonitors must run before SetVCPValue: it releases the physical monitor
 * handles from the previous run, empties MonitorItemList and refills it through the MonitorEnum
 * callback. SetVCPValue addresses a monitor by its position in that list, so indexes follow
 * enumeration order and are only valid until the next GetMonitors.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace DevMoong.Monitor
{
    public class MonitorItem
    {
        /// <summary>
        /// True only when both capabilities calls succeeded for this monitor.
        /// </summary>
        public bool DDCCI;
        public string ModelName;
        /// <summary>
        /// Physical monitor handle from dxva2; GetMonitors hands it to DestroyPhysicalMonitor
        /// before dropping the item.
        /// </summary>
        internal IntPtr Handle;
    }

    public class MonitorWork
    {
        public List<MonitorItem> MonitorItemList = new List<MonitorItem>();

        public void GetMonitors()
        {
            foreach (MonitorItem item in this.MonitorItemList)
            {
                DestroyPhysicalMonitor(item.Handle);
            }
            this.MonitorItemList.Clear();

            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, new MonitorEnumProc(this.MonitorEnum), IntPtr.Zero);
        }

        /// <summary>
        /// An index outside MonitorItemList throws ArgumentOutOfRangeException before any native
        /// call is made.
        /// </summary>
        public void SetVCPValue(int index, byte code, uint value)
        {
            SetVCPFeature(this.MonitorItemList[index].Handle, code, value);
        }

        private bool MonitorEnum(IntPtr hMonitor, IntPtr hdcMonitor, IntPtr lprcMonitor, IntPtr dwData)
        {
            uint count;
            // A display whose count query fails or reports zero physical monitors adds no item.
            if (GetNumberOfPhysicalMonitorsFromHMONITOR(hMonitor, out count) && count > 0)
            {
                PHYSICAL_MONITOR[] monitors = new PHYSICAL_MONITOR[count];
                if (GetPhysicalMonitorsFromHMONITOR(hMonitor, count, monitors))
                {
                    foreach (PHYSICAL_MONITOR monitor in monitors)
                    {
                        // If either capabilities call fails, caps stays null: the monitor is still
                        // listed, with DDCCI false and the driver description as its name.
                        string caps = null;
                        uint length;
                        if (GetCapabilitiesStringLength(monitor.hPhysicalMonitor, out length))
                        {
                            // The length from GetCapabilitiesStringLength sizes the buffer the
                            // reply is written into.
                            StringBuilder reply = new StringBuilder((int)length);
                            if (CapabilitiesRequestAndCapabilitiesReply(monitor.hPhysicalMonitor, reply, length))
                            {
                                caps = reply.ToString();
                            }
                        }

                        this.MonitorItemList.Add(new MonitorItem
                        {
                            DDCCI = caps != null,
                            ModelName = ReadModelName(caps, monitor.szPhysicalMonitorDescription),
                            Handle = monitor.hPhysicalMonitor
                        });
                    }
                }
            }
            return true; // 다음 모니터도 계속
        }

        // 능력 문자열의 model(...) 이름, 없으면 모니터 설명
        internal static string ReadModelName(string caps, string description)
        {
            // For caps "(prot(monitor)model(TG2480)cmds(01))" group 1 is "TG2480", because [^)]+
            // stops at the first closing parenthesis. Null caps becomes "", which never matches,
            // so the description is returned.
            Match model = Regex.Match(caps ?? "", @"model\(([^)]+)\)");
            return model.Success ? model.Groups[1].Value : description;
        }

        private delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdcMonitor, IntPtr lprcMonitor, IntPtr dwData);

        /// <summary>
        /// Unicode layout with a 128-character inline buffer, so the array elements match the
        /// native structure that GetPhysicalMonitorsFromHMONITOR fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PHYSICAL_MONITOR
        {
            public IntPtr hPhysicalMonitor;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szPhysicalMonitorDescription;
        }

        [DllImport("user32.dll")]
        private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);

        [DllImport("dxva2.dll")]
        private static extern bool GetNumberOfPhysicalMonitorsFromHMONITOR(IntPtr hMonitor, out uint pdwNumberOfPhysicalMonitors);

        [DllImport("dxva2.dll")]
        private static extern bool GetPhysicalMonitorsFromHMONITOR(IntPtr hMonitor, uint dwPhysicalMonitorArraySize, [Out] PHYSICAL_MONITOR[] pPhysicalMonitorArray);

        [DllImport("dxva2.dll")]
        private static extern bool DestroyPhysicalMonitor(IntPtr hMonitor);

        [DllImport("dxva2.dll")]
        private static extern bool GetCapabilitiesStringLength(IntPtr hMonitor, out uint pdwCapabilitiesStringLengthInCharacters);

        /// <summary>
        /// Ansi marshaling, because the capabilities reply is an ASCII string.
        /// </summary>
        [DllImport("dxva2.dll", CharSet = CharSet.Ansi)]
        private static extern bool CapabilitiesRequestAndCapabilitiesReply(IntPtr hMonitor, StringBuilder pszASCIICapabilitiesString, uint dwCapabilitiesStringLengthInCharacters);

        [DllImport("dxva2.dll")]
        private static extern bool SetVCPFeature(IntPtr hMonitor, byte bVCPCode, uint dwNewValue);
    }
}
