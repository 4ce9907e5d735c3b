/*
 * Reads a shared directory from the local-machine registry, waits briefly for the parent process
 * to exit, then starts PRReboot.exe from that directory in a hidden window with an argument that
 * requests a verbose log in the temp folder. Main trims the path and hands it to
 * doLaunchDelayedReboot. Errors while finding or waiting on the parent are only traced. A missing
 * executable or a failed start is reported in a message box. Defining TRACE keeps the
 * Trace.WriteLine calls compiled in.
 */
#define TRACE

using System;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LaunchDelayedReboot
{
    public class Program
    {
        #region CONSTANT
        public static readonly string MSG_MISSING_PRREBOOT_TITLE = "Required File Missing";
        public static readonly string MSG_MISSING_PRREBOOT = "File not found :\n{0}";
        public static readonly string MSG_PROBLEM_PRREBOOT_TITLE = "Error";
        public static readonly string MSG_PROBLEM_PRREBOOT = "Error launching: PRReboot.exe\nError code: {0}";

        /// <summary>
        /// The parent-exit loop polls at most this many times, EXIT_LOOP_SLEEP milliseconds apart,
        /// so it waits about 10 seconds at most.
        /// </summary>
        public static readonly int MAX_EXIT_LOOP = 10;
        public static readonly int EXIT_LOOP_SLEEP = 1000;
        #endregion

        #region STATIC FIELD
        private static string _sharedFolder;
        #endregion

        #region METHOD
        private static void Main()
        {
            // The key and its value must exist, or the chained call throws before anything is
            // launched.
            _sharedFolder = Program.SetSharedPath(Registry.LocalMachine.OpenSubKey(@"Software\Timberline\General").GetValue("Shared Directory").ToString());

            Program ldr = new Program();

            ldr.doLaunchDelayedReboot(_sharedFolder);
        }

        public void doLaunchDelayedReboot(string pSharedFolder)
        {
            var arguments = "";

            var logFileFullPath = $@"{System.IO.Path.GetTempPath()}DelayedPRReboot.log";
            Trace.WriteLine("doLaunchDelayedReboot->Log File: {0}", logFileFullPath);

            // The log path sits inside the quoted /v value, so a path with spaces gets doubled
            // inner quotes. Without spaces, C:\Temp\DelayedPRReboot.log becomes /v"/l*v
            // "C:\Temp\DelayedPRReboot.log"".
            if (logFileFullPath.Contains(" "))
            {
                arguments = " /v\"/l*v \"\"\""+logFileFullPath+"\"\"\"\"";
            }
            else
            {
                arguments = " /v\"/l*v \"" + logFileFullPath + "\"\"";
            }

            Trace.WriteLine("doLaunchDelayedReboot->CmdLine: {0}", arguments);

            try {
                string procName = Process.GetCurrentProcess().ProcessName;
                Trace.WriteLine("doLaunchDelayedReboot->Current Process: {0}", procName);
                // The parent's process ID is read from the "Creating Process ID" counter of the
                // instance named after this process.
                System.Diagnostics.PerformanceCounter myParentID = new System.Diagnostics.PerformanceCounter("Process", "Creating Process ID", procName);
                Trace.WriteLine("doLaunchDelayedReboot->After PerformanceCounter myParentID = new PerformanceCounter(Process, Creating Process ID, procName)");
                Process proc = Process.GetProcessById((int)myParentID.RawValue);
                Trace.WriteLine("doLaunchDelayedReboot->After Process proc = Process.GetProcessById((int)myParentID.RawValue)");
                string processName = proc.ProcessName;
                Trace.WriteLine("doLaunchDelayedReboot->Parent Process: {0}", processName);
                int max_exit_loop = Program.MAX_EXIT_LOOP;
                // A parent named cmd sets the budget to zero, so the loop is skipped and the
                // launch happens at once.
                if (processName.Equals("cmd")) max_exit_loop = 0;
                while (!proc.HasExited && max_exit_loop > 0)
                {
                    Trace.WriteLine("In Wait for Exit Loop");
                    System.Threading.Thread.Sleep(Program.EXIT_LOOP_SLEEP);
                    max_exit_loop --;
                }

                // An empty folder is only traced through the catch below. Execution still goes on
                // to build the executable path.
                if (pSharedFolder.Equals("")) throw new SystemException();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
            }

            String path = pSharedFolder + @"\PRReboot.exe";
            Trace.WriteLine("doLaunchDelayedReboot->PRReboot.exe Path: {0}", path);
            if (System.IO.File.Exists(path))
            {
                Process prRebootProc = new Process();
                try
                {
                    prRebootProc.StartInfo.FileName = path;
                    prRebootProc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    prRebootProc.StartInfo.Arguments = arguments;
                    // ErrorDialog only works when UseShellExecute is true.
                    prRebootProc.StartInfo.UseShellExecute = true;
                    prRebootProc.StartInfo.ErrorDialog = true;
                    prRebootProc.Start();
                }
                catch (System.ComponentModel.Win32Exception exc)
                {
                    System.Windows.Forms.MessageBox.Show(String.Format(MSG_PROBLEM_PRREBOOT, exc.ErrorCode), MSG_PROBLEM_PRREBOOT_TITLE);
                }
            }
            else
            {

                System.Windows.Forms.MessageBox.Show(String.Format(MSG_MISSING_PRREBOOT, path), MSG_MISSING_PRREBOOT_TITLE);
            }
        }

        /// <summary>
        /// Strips at most one trailing backslash, so C:\Shared\ becomes C:\Shared. This keeps the
        /// later \PRReboot.exe join from producing a double separator.
        /// </summary>
        private static string RemoveTrailingSlash(string path)
        {
            string output = path;

            if (path.EndsWith("\\"))
                output = path.Remove(path.Length - 1, 1);

            return output;
        }

        private static string SetSharedPath(string registryKeyPath)
        {
            return RemoveTrailingSlash(registryKeyPath);
        }
        #endregion
    }
}
