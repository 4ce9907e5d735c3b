/*
 * Checks that the launch starts PRReboot.exe from a shared folder with its log in the temp folder,
 * and that it shows a box with a given caption when that file is absent or can't run. SharedFolder
 * makes a fresh folder and optionally places a file there, Logged polls the log for the line the
 * copied program appends, and BoxCaption captures and closes the box. The first test runs the
 * whole program under mono, with the registry and temp folder redirected through environment
 * variables.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace LaunchDelayedReboot
{
    public class ProgramTests
    {
        // A new shared folder; put writes PRReboot.exe at both names that Mono looks at (../shared/NOTES.md).
        private static string SharedFolder(Action<string> put)
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "Shared");
            Directory.CreateDirectory(folder);
            // Both separators are written so the file is found whichever way the launch joins the
            // folder and file name.
            put?.Invoke(folder + "/PRReboot.exe");
            put?.Invoke(folder + "\\PRReboot.exe");
            return folder;
        }

        private static void CopyStandIn(string path) => File.Copy("PRReboot.exe", path);

        // The stand-in runs after the launch returns: wait, bounded, for its line naming the log.
        private static bool Logged(string logFileFullPath)
        {
            // The sleep sits in the loop's increment, so it runs only after a failed check: at
            // most 100 checks about 100 ms apart, roughly ten seconds.
            for (var i = 0; i < 100; i++, System.Threading.Thread.Sleep(100))
                if (File.Exists(logFileFullPath) && File.ReadAllText(logFileFullPath).Contains("PRReboot.exe /v/l*v " + logFileFullPath)) return true;
            return false;
        }

        // The caption of the box the launch shows, closed by a timer that ticks in its modal loop.
        private static string BoxCaption(string folder)
        {
            string caption = null;
            using (var timer = new Timer { Interval = 200 })
            {
                // A Windows Forms timer ticks only while a message loop runs, here the box's modal
                // loop; without the close the launch call would never return.
                timer.Tick += (s, e) => { if (Application.OpenForms.Count > 0) { caption = Application.OpenForms[0].Text; Application.OpenForms[0].Close(); } };
                timer.Start();
                new Program().doLaunchDelayedReboot(folder);
            }
            return caption;
        }

        [Fact]
        public void Main_StartsPRRebootFromRegistryFolder_WithLogInTempPathHoldingSpace()
        {
            var shared = SharedFolder(CopyStandIn);
            // The " x" puts a space in the path, and the trailing "/" lets the strings below be
            // built by plain concatenation.
            var tmp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + " x") + "/";
            var key = tmp + "LocalMachine/software/timberline/general/";
            Directory.CreateDirectory(key);
            File.WriteAllText(key + "values.xml", $"<values><value name=\"Shared Directory\" type=\"string\">{shared}\\</value></values>");
            var start = new ProcessStartInfo("mono", "LaunchDelayedReboot.exe") { UseShellExecute = false };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = tmp;
            start.EnvironmentVariables["TMPDIR"] = tmp;
            using (var child = Process.Start(start))
                if (!child.WaitForExit(30000)) child.Kill();
            Assert.True(Logged(tmp + "DelayedPRReboot.log"));
        }

        [Fact]
        public void DoLaunchDelayedReboot_StartsPRReboot_WithLogInTempPath()
        {
            var logFileFullPath = Path.GetTempPath() + "DelayedPRReboot.log";
            // Deleting first keeps a line from an earlier run from satisfying Logged.
            File.Delete(logFileFullPath);
            new Program().doLaunchDelayedReboot(SharedFolder(CopyStandIn));
            Assert.True(Logged(logFileFullPath));
        }

        [Fact]
        public void DoLaunchDelayedReboot_ShowsBox_WhenPRRebootIsMissingOrNotAProgram()
        {
            Assert.Equal(Program.MSG_MISSING_PRREBOOT_TITLE, BoxCaption(SharedFolder(null)));
            // A null put leaves the folder empty; plain text in place of the program gives the
            // other caption.
            Assert.Equal(Program.MSG_PROBLEM_PRREBOOT_TITLE, BoxCaption(SharedFolder(path => File.WriteAllText(path, "not a program"))));
        }
    }
}
