/*
 * Runs as a hidden tray window that sends a VCP write to qualifying monitors when the session
 * ends, the system suspends or the monitor turns off. Loaded starts a BackgroundWorker that calls
 * ms.GetMonitors off the UI thread. Its completion runs SetMonitors, which reads
 * ms.MonitorItemList to set the Monitor1 and Monitor2 flags and show the result. Every trigger,
 * including the test button, goes through SendCommand, which acts only while FunctionEnabled is
 * set. Tray menu items toggle FunctionEnabled and the auto-run choice and persist them as Run and
 * Auto through RegSet; the constructor reads both back through CheckReg.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Forms;
using System.ComponentModel;
using System.Threading;
using DevMoong.Monitor;
using System.Windows.Controls;
using System.Drawing;
using Microsoft.WindowsAPICodePack.ApplicationServices;

namespace TG_MPower
{
    public partial class MainWindow : Window
    {
        private MonitorWork ms;

        /// <summary>
        /// Only one run may be active at a time, so Loaded and DisplaySettingsChanging check IsBusy
        /// before starting it.
        /// </summary>
        private BackgroundWorker bw;

        /// <summary>
        /// Monitor1 and Monitor2 mark whether list entries 0 and 1 are written to by SendCommand.
        /// SetMonitors recomputes both each time the worker finishes.
        /// </summary>
        private bool Monitor1 = false;
        private bool Monitor2 = false;

        private string progName = "EVDEFEN 그린 스위치";

        /// <summary>
        /// Mirrors the stored Run value; while false, SendCommand does nothing. The constructor
        /// overwrites this initial true from the registry.
        /// </summary>
        private bool FunctionEnabled = true;

        /// <summary>
        /// The tray menu is built in code by SetContextMenu, so these items exist only after it
        /// runs.
        /// </summary>
        private ContextMenuStrip conMenu;
        private ToolStripLabel toolStripMenuItem1;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem toolStripMenuItem2;
        private ToolStripMenuItem toolStripMenuItem6;
        private ToolStripMenuItem toolStripMenuItem7;
        private ToolStripMenuItem toolStripMenuItem3;
        private ToolStripMenuItem toolStripMenuItem4;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripMenuItem toolStripMenuItem5;
        private ToolStripMenuItem toolStripMenuItem8;
        private NotifyIcon notyCon;
        
        /// <summary>
        /// Must match the key used in App so both classes read and write the same Auto and Run
        /// values.
        /// </summary>
        string keyName = @"Software\EVDEFEN\TG_GreenSwitch"; 

        public MainWindow()
        {
            InitializeComponent();
            Monitor1 = false;
            Monitor2 = false;

            FunctionEnabled = true;

            Title = progName;
            this.ShowInTaskbar = false; // 실행하면 표시줄에 표시가 안됨!

            // Must run before the registry checks below, which set Checked and Enabled on the
            // items this creates.
            SetContextMenu();

            Loaded += new RoutedEventHandler(MainWindow_Loaded);
            Closing += new CancelEventHandler(MainWindow_Closing);

            ms = new MonitorWork();

            // When started from Loaded on the UI thread, the completed handler is raised back on
            // that thread, so SetMonitors can update Text_Info.
            bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);

            // A display change reruns monitor detection; the other three events all lead to
            // SendCommand.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanging += new EventHandler(SystemEvents_DisplaySettingsChanging);
            Microsoft.Win32.SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
            Microsoft.Win32.SystemEvents.SessionEnding += new SessionEndingEventHandler(SystemEvents_SessionEnding);
            PowerManager.IsMonitorOnChanged += new EventHandler(PowerManager_IsMonitorOnChanged);

            Text_Version.Text = "버전 : " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;


            // Auto decides which of the two auto-run items is checked; exactly one of them ends up
            // checked.
            if (CheckReg(0))
            {
                toolStripMenuItem6.Checked = true;
                toolStripMenuItem7.Checked = false;
            }
            else
            {
                toolStripMenuItem7.Checked = true;
                toolStripMenuItem6.Checked = false;
            }

            // Run decides FunctionEnabled. Item 3, whose click turns the function off, is enabled
            // only while it is on; item 4, whose click turns it on, only while it is off.
            if (CheckReg(1))
            {
                toolStripMenuItem4.Enabled = false;
                toolStripMenuItem3.Enabled = true;
                FunctionEnabled = true;
            }
            else
            {
                toolStripMenuItem4.Enabled = true;
                toolStripMenuItem3.Enabled = false;
                FunctionEnabled = false;
            }

            Btn_Hide.Click += new RoutedEventHandler(Btn_Hide_Click);
            Btn_Help.Click += new RoutedEventHandler(Btn_Help_Click);
            Btn_Test.Click += new RoutedEventHandler(Btn_Test_Click);
        }

        private void Btn_Test_Click(object sender, RoutedEventArgs e)
        {
            SendCommand();
        }

        private void SystemEvents_DisplaySettingsChanging(object sender, EventArgs e)
        {
            // A display change that arrives while a detection run is still going is not queued; it
            // only shows a message.
            if (!bw.IsBusy)
            {
                bw.RunWorkerAsync();
            }
            else
            {
                //이미 스레드가 동작중입니다. 메 시지 박스로 알림
                System.Windows.MessageBox.Show("Is Busy!!", progName);
            }
        }
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Hiding and then disposing the icon removes it from the notification area when the
            // window closes.
            this.notyCon.Visible = false;
            this.notyCon.Dispose();
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (!bw.IsBusy)
            {
                bw.RunWorkerAsync();
            }
            else
            {
                //이미 스레드가 동작중입니다. 메 시지 박스로 알림
                System.Windows.MessageBox.Show("Is Busy!!", progName);
            }
            // The window is hidden right after detection starts, so the app lives in the tray.
            // Double-clicking the icon or choosing item 8 shows it again.
            this.Hide();
        }

        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            SetMonitors();
        }

        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread and touches no UI elements; the results are applied in the
            // completed handler.
            ms.GetMonitors();
        }

        public void SetContextMenu()
        {
            // The menu order follows the AddRange below: title label, separator, item 4, item 3,
            // the auto-run submenu (items 6 and 7), item 8, separator, item 5.
            conMenu = new ContextMenuStrip();
            toolStripMenuItem1 = new ToolStripLabel();
            toolStripSeparator1 = new ToolStripSeparator();
            toolStripMenuItem2 = new ToolStripMenuItem();
            toolStripMenuItem6 = new ToolStripMenuItem();
            toolStripMenuItem7 = new ToolStripMenuItem();
            toolStripMenuItem3 = new ToolStripMenuItem();
            toolStripMenuItem4 = new ToolStripMenuItem();
            toolStripSeparator2 = new ToolStripSeparator();
            toolStripMenuItem5 = new ToolStripMenuItem();
            toolStripMenuItem8 = new ToolStripMenuItem();

            
             // 
             // contextmenu
             // 
            conMenu.Items.AddRange(new ToolStripItem[] {
            this.toolStripMenuItem1,
            this.toolStripSeparator1,
            this.toolStripMenuItem4,
            this.toolStripMenuItem3,
            this.toolStripMenuItem2,
            this.toolStripMenuItem8,
            this.toolStripSeparator2,
            this.toolStripMenuItem5});
            
            // 
            // toolStripMenuItem1
            // 
            toolStripMenuItem1.Text = "EVDEFEN 그린 스위치";
            toolStripMenuItem1.Font = new Font("맑은고딕", 9, System.Drawing.FontStyle.Regular);
            // 
            // toolStripMenuItem2
            // 
            toolStripMenuItem2.DropDownItems.AddRange(new ToolStripItem[] {
            this.toolStripMenuItem6,
            this.toolStripMenuItem7});
            toolStripMenuItem2.Text = "자동 실행";
            // 
            // toolStripMenuItem6
            // 
            toolStripMenuItem6.Text = "자동 실행 On";
            toolStripMenuItem6.Click += new EventHandler(toolStripMenuItem6_Click);
            // 
            // toolStripMenuItem7
            // 
            toolStripMenuItem7.Text = "자동 실행 Off";
            toolStripMenuItem7.Click += new EventHandler(toolStripMenuItem7_Click);
            // 
            // toolStripMenuItem3
            //
            this.toolStripMenuItem3.Text = "스마트절전 중지";
            toolStripMenuItem3.Click += new EventHandler(this.toolStripMenuItem3_Click);
            this.toolStripMenuItem3.Image = TG_MPower.Properties.Resources.menu_2.ToBitmap(); 
            // 
            // toolStripMenuItem4
            // 
            this.toolStripMenuItem4.Text = "스마트절전 시작";
            // Starts disabled; the constructor then sets this item and item 3 from the stored Run
            // value.
            this.toolStripMenuItem4.Enabled = false;
            this.toolStripMenuItem4.Click += new System.EventHandler(this.toolStripMenuItem4_Click);
            this.toolStripMenuItem4.Image = TG_MPower.Properties.Resources.menu_1.ToBitmap(); 
            // 
            // toolStripMenuItem5
            //
            toolStripMenuItem5.Text = "종료";
            toolStripMenuItem5.Click += new EventHandler(toolStripMenuItem5_Click);
            this.toolStripMenuItem5.Image = TG_MPower.Properties.Resources.menu_4.ToBitmap(); 
            //
            // toolStripMenuItem8
            //
            toolStripMenuItem8.Text = "정보";
            toolStripMenuItem8.Click += new EventHandler(toolStripMenuItem8_Click);
            this.toolStripMenuItem8.Image = TG_MPower.Properties.Resources.menu_3.ToBitmap(); 

            // The tray icon is the only way back to the hidden window and the menu.
            this.notyCon = new System.Windows.Forms.NotifyIcon();

            this.notyCon.ContextMenuStrip = this.conMenu;
            this.notyCon.Visible = true;
            this.notyCon.Text = "EVDEFEN 그린 스위치";
            this.notyCon.Icon = TG_MPower.Properties.Resources.Icon;

            this.notyCon.BalloonTipTitle = "EVDEFEN 그린 스위치";
            this.notyCon.BalloonTipText = "시스템 트레이 아이콘이 활성화 됩니다.";
            this.notyCon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notyCon_MouseDoubleClick);

        }

        private void notyCon_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            this.Show();
        }

        private void Btn_Hide_Click(object sender, RoutedEventArgs e)
        {
            this.Hide();
        }
        private void Btn_Help_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.vendor.example/etc/greenswitch_help.html");
        }
        private void toolStripMenuItem8_Click(object sender, EventArgs e)
        {
            this.Show();
        }
        private void toolStripMenuItem7_Click(object sender, EventArgs e)
        {
            toolStripMenuItem7.Checked = true;
            toolStripMenuItem6.Checked = false;
            // -1 leaves Run unchanged, so only Auto is written; App checks it on the next "/a"
            // logon start.
            RegSet(0, -1);
        }
        private void toolStripMenuItem6_Click(object sender, EventArgs e)
        {
            toolStripMenuItem7.Checked = false;
            toolStripMenuItem6.Checked = true;
            RegSet(1, -1);
        }
        private void toolStripMenuItem5_Click(object sender, EventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }
        private void toolStripMenuItem4_Click(object sender, EventArgs e)
        {
            toolStripMenuItem4.Enabled = false;
            toolStripMenuItem3.Enabled = true;
            FunctionEnabled = true;
            // Enables SendCommand at once and stores Run, so the next start restores the same
            // state.
            RegSet(-1, 1);
        }
        private void toolStripMenuItem3_Click(object sender, EventArgs e)
        {
            toolStripMenuItem4.Enabled = true;
            toolStripMenuItem3.Enabled = false;
            FunctionEnabled = false;
            // Disables SendCommand at once and stores Run as false for the next start.
            RegSet(-1, 0);
        }  
        /// <summary>
        /// Sends before the session ends, so the monitors get the write while the program is still
        /// running.
        /// </summary>
        private void SystemEvents_SessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e)
        {
            SendCommand();
        }
        private void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            // Only the Suspend transition sends; Resume and StatusChange are ignored.
            if (e.Mode == Microsoft.Win32.PowerModes.Suspend)
            {
                SendCommand();
            }
        }
        private void PowerManager_IsMonitorOnChanged(object sender, EventArgs e)
        {
            // The change event fires on both transitions, so the current state is checked and only
            // the off transition sends.
            if(!PowerManager.IsMonitorOn) //모니터가 꺼지면
            {
                SendCommand();
            }
        }

        private void SetMonitors()
        {
            // Both flags are cleared first, so a monitor that has gone since the last run is no
            // longer targeted. An empty list leaves both flags false and Text_Info unchanged.
            Monitor1 = false;
            Monitor2 = false;

            if (this.ms.MonitorItemList.Count > 0)
            {
                // Only the first two entries are considered; with three or more, the rest are
                // ignored. An entry qualifies when DDCCI is true and ModelName starts with "TG"
                // compared ordinally, so "TG24" qualifies but "tg24" and "ATG" do not.
                if (this.ms.MonitorItemList.Count >= 2)//모니터가 2개일경우
                {
                    bool Monitor1DDCCI = this.ms.MonitorItemList[0].DDCCI;
                    string Monitor1ModelName = this.ms.MonitorItemList[0].ModelName;
                    bool Monitor2DDCCI = this.ms.MonitorItemList[1].DDCCI;
                    string Monitor2ModelName = this.ms.MonitorItemList[1].ModelName;

                    if (Monitor1DDCCI)
                    {
                        if (Monitor1ModelName.StartsWith("TG", StringComparison.Ordinal))
                        {
                            Monitor1 = true;
                        }
                    }

                    if (Monitor2DDCCI)
                    {
                        if (Monitor2ModelName.StartsWith("TG", StringComparison.Ordinal))
                        {
                            Monitor2 = true;
                        }
                    }

                    // The second model name goes on a new line, padded with spaces so it sits
                    // under the first name after the label.
                    Text_Info.Text = "모니터 지원 여부 : " + this.ms.MonitorItemList[0].ModelName +
                    (Monitor1 == true ? " (지원)" : " (미지원)") +
                    "\r\n                         " +
                    this.ms.MonitorItemList[1].ModelName +
                    (Monitor2 == true ? " (지원)" : " (미지원)");
                }
                else if (this.ms.MonitorItemList.Count == 1)//모니터가 1개일경우
                {
                    // With one entry only Monitor1 can be set, and Monitor2 stays false from the
                    // reset above.
                    bool Monitor1DDCCI = this.ms.MonitorItemList[0].DDCCI;
                    string Monitor1ModelName = this.ms.MonitorItemList[0].ModelName;

                    if (Monitor1DDCCI)
                    {
                        if (Monitor1ModelName.StartsWith("TG", StringComparison.Ordinal))
                        {
                            Monitor1 = true;
                        }
                    }
                    Text_Info.Text = "모니터 지원 여부 : " + this.ms.MonitorItemList[0].ModelName +
                    (Monitor1 == true ? " (지원)" : " (미지원)");
                }

            }
        }

        private void SendCommand()
        {
            // While the function is disabled nothing is sent, even if monitors are flagged.
            if (FunctionEnabled)
            {
                // Each pass writes VCP code 0xD6 with value 0x04 to index 0 and then index 1 when
                // they are flagged, with a 10 ms pause between them. Three passes block the
                // calling thread for about 30 ms plus the time the writes take.
                for (int i = 0; i < 3; i++ )// 적어도 하나는 통신에 성공하도록 3번 반복해줘!
                {
                    if (Monitor1)
                    {
                        this.ms.SetVCPValue(0, 0xD6, 0x04);
                    }

                    Thread.Sleep(10);

                    if (Monitor2)
                    {
                        this.ms.SetVCPValue(1, 0xD6, 0x04);
                    }
                }
                
            }

        }



        /// <summary>
        /// Same rules as App's RegSet: 1 writes true, 0 writes false, and -1 or any other value
        /// leaves the setting alone. A missing key shows an error and nothing is written.
        /// </summary>
        private void RegSet(int _auto, int _run)
        {
            RegistryKey regKey =  Registry.CurrentUser.OpenSubKey(keyName, true);

            if (regKey == null)
            {
                System.Windows.MessageBox.Show("레지스트리 에러!!");
                return;
            }

            if (_auto != -1)
            {
                if (_auto == 1)
                {
                    regKey.SetValue("Auto", true);
                }
                else if (_auto == 0)
                {
                    regKey.SetValue("Auto", false);
                }

            }

            if (_run != -1)
            {
                if (_run == 1)
                {
                    regKey.SetValue("Run", true);
                }
                else if (_run == 0)
                {
                    regKey.SetValue("Run", false);
                }
            }

            regKey.Close();
        }
        /// <summary>
        /// Returns false when the key is missing, when the value is absent (null converts to
        /// false), or when _toggle is anything other than 0 or 1.
        /// </summary>
        private bool CheckReg(int _toggle)
        {
            bool reg = false;
            RegistryKey regKey = Registry.CurrentUser.OpenSubKey(keyName, true);

            if (regKey == null)
            {
                System.Windows.MessageBox.Show("레지스트리 에러!!");
                return false;
            }
            
            if (_toggle == 0)
            {
                reg = Convert.ToBoolean(regKey.GetValue("Auto"));
            }
            else if (_toggle == 1)
            {
                reg = Convert.ToBoolean(regKey.GetValue("Run"));
            }

            regKey.Close();
            return reg;
        }
    }
}
