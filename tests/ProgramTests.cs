using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HD1Uninstaller.Tests
{
    // Each test starts the built HD1Uninstaller.exe as its user does (mono, the kernel32 stand-in preloaded),
    // on Mono's registry, folders and processes made in temp folders, and looks at what it did.
    public class ProgramTests : IDisposable
    {
        const string HD1Key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\CaltetecDesktop";
        const string FU32Key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\FamilyUpdater";
        const string FU64Key = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\FamilyUpdater";

        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly List<Process> started = new List<Process>();

        static ProgramTests()
        {
            // Mono reads this once, at the first registry call of the process; the program inherits it.
            // It lies in the tests' own output folder, so no other checkout or user shares it.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry"));
        }

        public ProgramTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            foreach (Process proc in started)
            {
                if (!proc.HasExited) proc.Kill();
            }
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void RemovesHD1Version1()
        {
            SetValue(HD1Key, "DisplayVersion", "1.4.2");
            Uninstaller(HD1Key, "hd1");
            Process agent = Start("CaltetecAgent");
            Process desktop = Start("CaltetecDesktop");
            string roaming = Torrorix("config"), local = Torrorix("data");

            Run();

            Assert.True(Ended(agent));
            Assert.True(Ended(desktop));
            Assert.Equal(new[] { "hd1 /silent" }, Log());
            Assert.False(Directory.Exists(roaming));
            Assert.False(Directory.Exists(local));
        }

        [Fact]
        public void LeavesOtherHD1VersionsAlone()
        {
            SetValue(HD1Key, "DisplayVersion", "2.1");
            Uninstaller(HD1Key, "hd1");
            Process agent = Start("CaltetecAgent");
            string roaming = Torrorix("config"), local = Torrorix("data");

            Run();

            Assert.False(Ended(agent));
            Assert.Empty(Log());
            Assert.True(Directory.Exists(roaming));
            Assert.True(Directory.Exists(local));
        }

        [Fact]
        public void RemovesFamilyUpdater()
        {
            Uninstaller(FU32Key, "fu32");
            Uninstaller(FU64Key, "fu64");
            Process updater = Start("FamilyUpdater");

            Run();

            Assert.True(Ended(updater));
            Assert.Equal(new[] { "fu32 /silent", "fu64 /silent" }, Log());
        }

        [Fact]
        public void SkipsAnEmptyUninstallString()
        {
            SetValue(FU32Key, "UninstallString", "");
            Uninstaller(FU64Key, "fu64");

            Run();

            Assert.Equal(new[] { "fu64 /silent" }, Log());
        }

        [Fact]
        public void PostsEachStep()
        {
            SetValue(HD1Key, "DisplayVersion", "1.0");
            Assert.Equal(new[] { "Saying hello to family updater", "Removing HD1", "Removing index", "Killing updater", "Uninstalling updater" }, Run());

            Registry.LocalMachine.DeleteSubKeyTree(HD1Key);
            Assert.Equal(new[] { "Saying hello to family updater", "Killing updater", "Uninstalling updater" }, Run());
        }

        [Fact]
        public void SaysHelloToFamilyUpdater()
        {
            const string desktopKey = @"SOFTWARE\RalriLor Technologies GmbH\CaltetecDesktop";
            SetValue(desktopKey, "Version", new Version(1, 0, 0, 0));
            Run();
            Assert.Equal("9.9.9.9", Registry.LocalMachine.OpenSubKey(desktopKey).GetValue("Version"));

            Registry.LocalMachine.DeleteSubKeyTree(desktopKey);
            Uninstaller(FU32Key, "fu32");
            Run();
            Assert.Null(Registry.LocalMachine.OpenSubKey(desktopKey));
            Assert.Equal(new[] { "fu32 /silent" }, Log());
        }

        static void SetValue(string keyPath, string name, object value)
        {
            RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath);
            key.SetValue(name, value);
            key.Close();
        }

        // An uninstaller is a script that logs its name and arguments.
        void Uninstaller(string keyPath, string name)
        {
            string script = Path.Combine(dir, name);
            File.WriteAllText(script, "#!/bin/sh\necho \"" + name + " $*\" >> \"" + Path.Combine(dir, "log") + "\"\n");
            Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
            SetValue(keyPath, "UninstallString", script);
        }

        string[] Log()
        {
            string log = Path.Combine(dir, "log");
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        // A copy of the sleep program under the name of the process.
        Process Start(string processName)
        {
            string copy = Path.Combine(dir, processName);
            File.Copy("/bin/sleep", copy);
            Process proc = Process.Start(copy, "infinity");
            started.Add(proc);
            return proc;
        }

        // Whether the program ended proc: its Kill is SIGKILL (exit 137), which stands even when the
        // SIGTERM (exit 143) that ends whatever is left here comes before the process is gone.
        static bool Ended(Process proc)
        {
            if (!proc.HasExited) Process.Start("kill", "-TERM " + proc.Id).WaitForExit();
            proc.WaitForExit();
            return proc.ExitCode == 137;
        }

        // A Torrorix folder, with a file in it, under the folder that XDG_<home>_HOME names.
        string Torrorix(string home)
        {
            string folder = Path.Combine(dir, home, "Torrorix");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "index"), "");
            return folder;
        }

        string[] Run()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "HD1Uninstaller.exe") + "\"");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(bin, "libkernel32.so");
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(dir, "config");
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(dir, "data");
            Process program = Process.Start(start);
            string output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
