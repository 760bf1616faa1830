using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace HD1Uninstaller
{
    static class Program
    {
        public static string HD1InstallerPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\CaltetecDesktop";
        public static string FUin32InstallerPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\FamilyUpdater";
        /// <summary>
        /// Wow6432Node holds the entries that 32-bit programs write on 64-bit Windows.
        /// </summary>
        public static string FUin64InstallerPath = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\FamilyUpdater";



        public enum WindowsVersions
        {

            UnKnown = 0,
            Win95 = 1,
            Win98 = 2,
            WinMe = 3,
            WinNT3or4 = 4,
            Win2000 = 5,
            WinXP = 6,
            WinServer2003 = 7,
            WinVista = 8,
            Win7 = 9,
            MacOSX = 10,
            Unix = 11,
            Xbox = 12
        }

        private const int ATTACH_PARENT_PROCESS = -1;

        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int dwProcessId);

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                // Attaches to the parent's console so that Post output shows up when run from a
                // command prompt. The result is ignored, and without a parent console the output
                // is lost.
                AttachConsole(ATTACH_PARENT_PROCESS);
                Post("Saying hello to family updater");
                HelloToFamilyUpdater();
                if (InstalledHD1())
                {
                    Post("Removing HD1");
                    // Both processes are stopped before the uninstaller runs, so it does not meet
                    // running copies.
                    KillProcess("CaltetecAgent");
                    KillProcess("CaltetecDesktop");
                    TryUninstall(HD1InstallerPath);
                    Post("Removing index");

                    // Runs only after the uninstaller above has exited.
                    RemoveIndex();
                }
                Post("Killing updater");

                KillProcess("FamilyUpdater");
                Post("Uninstalling updater");
                // Both uninstall keys are tried; a key that does not exist is a no-op.
                TryUninstall(FUin32InstallerPath);
                TryUninstall(FUin64InstallerPath);
               
            }
            catch { 
            }
        }

        private static void RemoveIndex() {
            WindowsVersions windowsVersion = GetCurrentWindowsVersion();
            // The same folder name is removed from both the roaming and the local application data
            // folders.
            string firsToRemove = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Torrorix");
            string secondToRemove = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Torrorix");

            RemoveData(new string[] { firsToRemove,secondToRemove});
        }


        private static void HelloToFamilyUpdater()
        {
            try
            {
                RegistryKey regitry;
                regitry = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\RalriLor Technologies GmbH\CaltetecDesktop", true);
                if (regitry == null) return;
                regitry.SetValue("Version", new Version(9, 9, 9, 9));
                regitry.Close();
            }
            catch (Exception ex)
            {
                Post("Changing registry key "+ex);
            }
        }
        private static void Post(string mesage)
        {
            Console.WriteLine(mesage);
        }

        /// <summary>
        /// Deletes recursively. Missing folders are skipped, and a failed delete does not stop the
        /// remaining folders.
        /// </summary>
        private static void RemoveData(string[] dirs)
        {
            foreach (string dir in dirs)
            {
                if (Directory.Exists(dir))
                {
                    try
                    {
                        Directory.Delete(dir,true);
                    }
                    catch { }
                }
            }
        }
        private static void RemoveConfigFiles(string[] dirs)
        {
            foreach (string dir in dirs)
            {
                if (Directory.Exists(dir))
                {
                    foreach (string file in Directory.GetFiles(dir, "caltetec*"))
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch { }
                    }
                    // If the first settings file cannot be deleted, the second one is skipped.
                    try
                    {
                        File.Delete(Path.Combine(dir, "agent_settings.xml"));
                        File.Delete(Path.Combine(dir, "desktop_settings.xml"));
                    }
                    catch { }

                }
            }
        }
        private static void KillProcess(string processName)
        {
            Process[] app_procs = Process.GetProcessesByName(processName);
            if (app_procs != null && app_procs.Length > 0)
            {
                foreach (Process proc in app_procs)
                {
                    try
                    {
                        // Kill returns without waiting for the process to end. Failures, such as a
                        // process that already exited, are ignored.
                        proc.Kill();
                    }
                    catch { }
                }
            }
        }
        private static bool InstalledHD1()
        {
            try
            {
                RegistryKey regitry;
                regitry = Registry.LocalMachine.OpenSubKey(HD1InstallerPath);
                if (regitry == null) return false;
                var ver = regitry.GetValue("DisplayVersion", "").ToString();
                regitry.Close();
                // Only a DisplayVersion beginning with "1." counts, so "1.4.2" matches but "10.0"
                // does not. A missing value reads as "", which gives false.
                return ver.StartsWith("1.");
            }
            catch (Exception)
            {
                return false;
            }
        }
        private static void TryUninstall(string keysPath)
        {
            try
            {
                RegistryKey regitry;
                regitry = Registry.LocalMachine.OpenSubKey(keysPath);
                if (regitry == null) return;
                string uninstallString = regitry.GetValue("UninstallString", "").ToString();
                regitry.Close();
                if (string.IsNullOrEmpty(uninstallString)) return;
                // The whole UninstallString is used as the program to start, with "/silent" as its
                // only argument. Any failure to start is swallowed by the catch below.
                Process process = Process.Start(uninstallString, "/silent");
                if (process == null) return;
                // Blocks until the uninstaller exits, so each removal step finishes before the
                // next one starts.
                process.WaitForExit();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Anything not matched here yields UnKnown, including NT versions above 6.1.
        /// </summary>
        public static WindowsVersions GetCurrentWindowsVersion()
        {
            OperatingSystem os = Environment.OSVersion;
            switch (os.Platform)
            {
                case PlatformID.Win32Windows:
                    {
                        switch (os.Version.Minor)
                        {
                            case 0:
                                return WindowsVersions.Win95;
                            case 10:
                                return WindowsVersions.Win98;
                            case 90:
                                return WindowsVersions.WinMe;
                        }
                    }
                    break;
                case PlatformID.Win32NT:
                    {
                        switch (os.Version.Major)
                        {
                            case 3:
                            case 4:
                                return WindowsVersions.WinNT3or4;
                            case 5:
                                {
                                    switch (os.Version.Minor)
                                    {
                                        case 0:
                                            return WindowsVersions.Win2000;
                                        case 1:
                                            return WindowsVersions.WinXP;
                                        case 2:
                                            return WindowsVersions.WinServer2003;
                                    }
                                }
                                break;
                            case 6:
                                {
                                    switch (os.Version.Minor)
                                    {
                                        case 0:
                                            return WindowsVersions.WinVista;
                                        case 1:
                                            return WindowsVersions.Win7;
                                    }
                                }
                                break;
                        }
                    }
                    break;
                case PlatformID.Unix:
                    return WindowsVersions.Unix;
                case PlatformID.MacOSX:
                    return WindowsVersions.MacOSX;
                case PlatformID.Xbox:
                    return WindowsVersions.Xbox;
            }
            return WindowsVersions.UnKnown;
        }
    }
}
