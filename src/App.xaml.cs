/*
 * Lets only one instance start, and on a logon start only while the stored Auto setting is on.
 * OnStartup tries to take a named mutex without waiting. On first run it creates the settings key
 * under the current user through RegSet and registers the program under the Run key. It then uses
 * the command line to decide between calling base.OnStartup and shutting down. CheckReg reads the
 * Auto value back for that decision.
 */
using System;
using System.Data;
using System.Threading;
using System.Windows;
using Microsoft.Win32;

namespace TG_MPower
{
    public partial class App : Application
    {
        private Mutex mutex;
        string keyName = @"Software\EVDEFEN\TG_GreenSwitch"; 

        protected override void OnStartup(StartupEventArgs e)
        {
            string MutexName = "EVDEFEN Green Switch";

            try
            {
                mutex = new Mutex(false, MutexName);
            }
            catch
            {
                Application.Current.Shutdown();
            }

            // A zero timeout makes this a non-blocking check: a second instance fails at once,
            // shows a message and shuts down.
            if (mutex.WaitOne(0, false))
            {
                string[] cmdArgs = Environment.GetCommandLineArgs();
                
                // Only the first run creates the key, stores Auto and Run as true and adds a logon
                // entry whose command line ends in "/a".
                if (Registry.CurrentUser.OpenSubKey(keyName) == null)//해당 서브키에 값이 없으면
                {
                    Registry.CurrentUser.CreateSubKey(keyName);
                    RegSet(1, 1);
                    Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run").SetValue(MutexName, "\"" + System.Reflection.Assembly.GetExecutingAssembly().Location + "\" /a");//로그온 때 /a로 실행
                }

                // A logon start with "/a" continues only while Auto reads true. With no arguments
                // the app always continues. Any other first argument shuts it down.
                if (cmdArgs.Length > 1)
                {
                    if (cmdArgs[1].ToLower() == "/a")//Auto = On
                    {
                        if (CheckReg(0))
                        {
                            base.OnStartup(e);
                        }
                        else
                        {
                            Application.Current.Shutdown();
                        }
                    }
                    else
                    {
                        Application.Current.Shutdown();
                    }
                }
                else
                {
                    base.OnStartup(e);
                }
            }
            else
            {
                MessageBox.Show("이미 실행중 입니다.", MutexName, MessageBoxButton.OK, MessageBoxImage.Hand);
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Each argument takes 1 for true and 0 for false. -1, or any other value, leaves that
        /// setting as it is.
        /// </summary>
        private void RegSet(int _auto, int _run)
        {
            RegistryKey regKey = Registry.CurrentUser.OpenSubKey(keyName, true);

            if (regKey == null)
            {
                MessageBox.Show("레지스트리 에러!!");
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
        /// _toggle 0 reads Auto and 1 reads Run; any other value gives false. An absent value comes
        /// back null and converts to false.
        /// </summary>
        private bool CheckReg(int _toggle)
        {
            bool reg = false;
            RegistryKey regKey = Registry.CurrentUser.OpenSubKey(keyName, true);

            if (regKey == null)
            {
                MessageBox.Show("레지스트리 에러!!");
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
