// Stand-in for the serial devices of the microscope: one program that answers on the shared
// serial link as each device does. socat runs it on a pseudo-terminal (devices.sh). Every command
// is a line ending in a carriage return, and every command gets one reply line, but one that a
// device is set to leave unanswered (its key mute).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Devices
{
    /// <summary>
    /// One device on the link. A test changes its state through devices.ctl in the working
    /// directory, with lines "name.key=value"; every device takes the key mute.
    /// </summary>
    public abstract class Device
    {
        /// <summary>
        /// Key mute: the device leaves a command that starts with this text unanswered (none when
        /// empty).
        /// </summary>
        public string Mute = "";

        public abstract string Name { get; }
        public abstract bool Handles(string command);
        public abstract string Reply(string command);

        public virtual void Set(string key, string value)
        {
        }
    }

    public static class Program
    {
        private static string controlText = null;

        /// <summary>
        /// Arguments: the file that records each received command, and optionally the name of the
        /// one device that owns the link (a unit on its own port).
        /// </summary>
        public static void Main(string[] args)
        {
            List<Device> devices = new List<Device>
            {
                new StepperCard(), new CapRobot(), new Turret(), new TrackBall(),
                new UVLaser(), new IRLaser(), new Lamp(), new Fluorescence(),
            };
            string logFile = args.Length > 0 ? args[0] : "devices.log";
            Device only = args.Length > 1 ? devices.Find(d => d.Name == args[1]) : null;

            Stream input = Console.OpenStandardInput();
            Stream output = Console.OpenStandardOutput();
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = input.ReadByte()) >= 0)
            {
                if (b == '\n')
                    continue;
                if (b != '\r')
                {
                    line.Append((char)b);
                    continue;
                }
                string command = line.ToString();
                line.Clear();
                File.AppendAllText(logFile, command + "\n");
                ApplyControl(devices);

                string reply = "?";
                if (only != null)
                    reply = only.Reply(command);
                else
                {
                    foreach (Device d in devices)
                    {
                        if (d.Handles(command))
                        {
                            reply = d.Reply(command);
                            break;
                        }
                    }
                }
                if (devices.Exists(d => d.Mute != "" && command.StartsWith(d.Mute)))
                    continue;
                byte[] bytes = Encoding.ASCII.GetBytes(reply + "\r");
                output.Write(bytes, 0, bytes.Length);
                output.Flush();
            }
        }

        private static void ApplyControl(List<Device> devices)
        {
            if (!File.Exists("devices.ctl"))
                return;
            string text = File.ReadAllText("devices.ctl");
            if (text == controlText)
                return;
            controlText = text;
            foreach (string entry in text.Split('\n'))
            {
                int dot = entry.IndexOf('.');
                int eq = entry.IndexOf('=');
                if (dot < 0 || eq < dot)
                    continue;
                string name = entry.Substring(0, dot).Trim();
                Device d = devices.Find(x => x.Name == name);
                string key = entry.Substring(dot + 1, eq - dot - 1).Trim();
                if (d != null && key == "mute")
                    d.Mute = entry.Substring(eq + 1).Trim();
                else if (d != null)
                    d.Set(key, entry.Substring(eq + 1).Trim());
            }
        }
    }
}
