/*
 * Runs a device application manager once per setup INI file when the install commits, one file
 * after another. Commit finds the manager's path in the registry and keeps it in appPath. For each
 * INI file it queues RunInstallerTask on the thread pool, then blocks on an AutoResetEvent until
 * that worker sets it. The worker starts the manager, polls until it exits, and then signals. If
 * the manager can't be started, the worker stores the exception in taskError, and Commit wraps it
 * and throws before the next file is tried.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Threading;
using System.Diagnostics;

using Microsoft.Win32;

namespace CABInstallCustomAction
{
    [RunInstallerAttribute(true)]
    public class CABFileInstaller : Installer
    {
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Carries the event the worker must set and the INI file name to the thread-pool callback,
        /// which takes a single object.
        /// </summary>
        public class InstallParams
        {
            private AutoResetEvent reset;
            private string strIniFile;

            public InstallParams(AutoResetEvent ev, string ini_file)
            {
                // The worker calls Set on this event unconditionally, so a null would leave Commit
                // waiting forever.
                if (ev == null)
                    throw new System.Exception("Null reset event");

                reset = ev;
                strIniFile = ini_file;
            }
            public AutoResetEvent Reset { get { return reset; } }
            public string IniFile { get { return strIniFile; } }
        }

        /// <summary>
        /// Set by Commit before any worker is queued and only read by the workers.
        /// </summary>
        private string appPath = null;
        // Set by the worker when the manager can't be started; Commit throws it once the event is set.
        private System.Exception taskError = null;

        public CABFileInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        public override void Commit(System.Collections.IDictionary savedState)
        {
            base.Commit(savedState);

            AutoResetEvent ev;
            InstallParams p;
            // Reads the default value of the manager's App Paths key under HKLM.
            RegistryKey appReg = Registry.LocalMachine.OpenSubKey(@"Software\microsoft\windows\currentversion\app paths\ceappmgr.exe");

            if (appReg != null)
            {
                object appValue = appReg.GetValue(null);
                appPath = appValue != null ? appValue.ToString() : null;
                appReg.Close();
                // A key with no default value skips both installs without any error.
                if(appPath != null)
                {
                    ev = new AutoResetEvent(false);
                    p = new InstallParams(ev, "NETCFv35.ini");
                    ThreadPool.QueueUserWorkItem(new WaitCallback(RunInstallerTask), p);
                    // Waiting here keeps the installs in sequence: sql.ini is not launched until
                    // the first manager process has exited.
                    ev.WaitOne();
                    if (taskError != null)
                        throw new System.Exception("Could not start " + appPath, taskError);


                    // Launch the install
                    ev = new AutoResetEvent(false);
                    p = new InstallParams(ev, "sql.ini");
                    ThreadPool.QueueUserWorkItem(new WaitCallback(RunInstallerTask), p);
                    ev.WaitOne();
                    if (taskError != null)
                        throw new System.Exception("Could not start " + appPath, taskError);
                }
            }
            else
            {
                // Only a missing key reaches this throw; an empty key value does not.
                throw new System.Exception("ActiveSync Not Installed");
            }
        }

        // Our thread task
        private void RunInstallerTask(object iparam)
        {
            InstallParams p = iparam as InstallParams;
            AutoResetEvent ev = p.Reset;
            // The target directory is joined directly to the file name, so it must end in a
            // separator: "C:\App\" gives "\"C:\App\NETCFv35.ini\"".
            string strIniParam = "\"" + this.Context.Parameters["targetdir"] + p.IniFile + "\"";

            // Call the install for the .cab file
            Process process = new Process();
            process.StartInfo.FileName = appPath;
            process.StartInfo.Arguments = strIniParam;
            try
            {
                process.Start();
            }
            catch (System.Exception e)
            {
                // The error is stored before Set so that Commit sees it when it wakes.
                taskError = e;
                process.Dispose();
                ev.Set();
                return;
            }

            // Polls once a second and has no timeout.
            while (!process.HasExited)
            {
                Thread.Sleep(1000);
            }

            process.Dispose();
            ev.Set();
        }


    }
}
