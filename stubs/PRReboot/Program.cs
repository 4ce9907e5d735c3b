// Stand-in for Timberline's PRReboot.exe, which can't be had here. It reboots nothing: it appends
// one line naming itself and its arguments to the log that follows /l*v, and prints that line.
using System;
using System.IO;

namespace PRReboot
{
    public class Program
    {
        private static void Main(string[] args)
        {
            var arguments = String.Join(" ", args);
            var logFileFullPath = arguments.Substring(arguments.IndexOf("/l*v") + 4).Trim(' ', '"');
            var line = "PRReboot.exe " + arguments;

            File.AppendAllText(logFileFullPath, line + Environment.NewLine);
            Console.WriteLine(line);
        }
    }
}
