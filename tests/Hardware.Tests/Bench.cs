using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Hardware.Tests
{
    /// <summary>
    /// The test bench: one fresh working directory with a copy of config/, and the device
    /// stand-in on COM3 there, for the whole run. The shared serial link is opened once per
    /// process, so every test uses this one directory and stand-in.
    /// </summary>
    public static class Bench
    {
        public static readonly string Root = FindRoot();
        public static string Dir;
        private static object startLock = new object();

        public static void Start()
        {
            lock (startLock)
            {
                if (Dir != null)
                    return;
                Dir = Path.Combine(Path.GetTempPath(), "hwbench-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Dir);
                foreach (string f in Directory.GetFiles(Path.Combine(Root, "config")))
                    File.Copy(f, Path.Combine(Dir, Path.GetFileName(f)));
                Environment.CurrentDirectory = Dir;
                StartDevices("3", "");
            }
        }

        /// <summary>
        /// Starts a device stand-in on COM{n} in the bench directory; it stops with the test run
        /// (devices.sh watches the process that started it).
        /// </summary>
        public static void StartDevices(string n, string only)
        {
            ProcessStartInfo psi = new ProcessStartInfo("bash",
                string.Format("\"{0}\" \"{1}\" {2} {3}", Path.Combine(Root, "stubs/Devices/devices.sh"), Dir, n, only));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            Process p = Process.Start(psi);
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
        }

        /// <summary>
        /// The commands that the stand-in on COM{n} received while the action ran.
        /// </summary>
        public static string[] Received(Action action, string n = "3")
        {
            string log = Path.Combine(Dir, "COM" + n + ".log");
            int before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
            action();
            return File.Exists(log) ? File.ReadAllLines(log).Skip(before).ToArray() : new string[0];
        }

        /// <summary>
        /// Sets the stand-in state "device.key" to value (see devices.ctl).
        /// </summary>
        public static void Control(string key, string value)
        {
            string ctl = Path.Combine(Dir, "devices.ctl");
            string[] lines = File.Exists(ctl) ? File.ReadAllLines(ctl) : new string[0];
            lines = lines.Where(l => !l.StartsWith(key + "=")).Concat(new[] { key + "=" + value }).ToArray();
            File.WriteAllLines(ctl, lines);
        }

        /// <summary>
        /// Replaces text in a config file of the bench for the action, then restores it.
        /// </summary>
        public static void WithConfig(string file, string oldText, string newText, Action action)
        {
            string path = Path.Combine(Dir, file);
            string text = File.ReadAllText(path);
            Assert.Contains(oldText, text);
            File.WriteAllText(path, text.Replace(oldText, newText));
            try
            {
                action();
            }
            finally
            {
                File.WriteAllText(path, text);
            }
        }

        private static string FindRoot()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "config")) || !Directory.Exists(Path.Combine(d, "src")))
                d = Path.GetDirectoryName(d.TrimEnd(Path.DirectorySeparatorChar));
            return d;
        }
    }
}
