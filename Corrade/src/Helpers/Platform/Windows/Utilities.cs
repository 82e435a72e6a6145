/*
 * Windows-only helpers: restarting the program through the shell's "runas" verb so it runs with
 * raised rights, and telling whether the current OS belongs to a Windows platform family.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Corrade.Constants;

namespace Corrade.Helpers.Platform.Windows
{
    public static class Utilities
    {
        public static bool ElevatePrivileges()
        {
            try
            {
                // The program path is dropped and each remaining argument is quoted and joined by
                // spaces, so args [prog, a, b c] become "a" "b c".
                var procInfo = new ProcessStartInfo(Files.CurrentWorkingDirectory,
                    string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(argument => $"\"{argument}\"")))
                {
                    Verb = "runas",
                    UseShellExecute = true
                };
                var proc = new Process {EnableRaisingEvents = true, StartInfo = procInfo};
                proc.Start();
                // The call blocks until the elevated copy exits; any failure to start it, such as
                // a declined elevation prompt, reaches the catch and returns false.
                proc.WaitForExit();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        public static bool IsWindows()
        {
            return Environment.OSVersion.Platform.Equals(PlatformID.Win32NT) ||
                   Environment.OSVersion.Platform.Equals(PlatformID.Win32S) ||
                   Environment.OSVersion.Platform.Equals(PlatformID.Win32Windows) ||
                   Environment.OSVersion.Platform.Equals(PlatformID.WinCE);
        }
    }
}
