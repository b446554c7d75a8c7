// Stand-in for the serial devices: the stepper motor card with its axes X, Y (stage) and Z (focus).
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Devices
{
    /// <summary>
    /// Commands are "#A" + code + axis letter + optional value:
    ///   #AMAx n  set the target of x, started by #APGG    #AMGx n  move x to n at once
    ///   #APGG    start the set targets, which are reached together, and reply *APGG + the
    ///            status word of all axes (bit 1 only when every axis has reached its target, the
    ///            other bits of any axis) + "," + their switch words
    ///   #AHMx    home x: to its reference, counter zeroed   #ARSA    reset: every axis stops
    ///   #ACPx    read the position counter, #ACPx n sets it, both reply *ACPx + steps
    ///   #ASTx    read status and switch word, reply *ASTx + status,switch
    ///   #ASPx    stop x                                     #APccx n set parameter cc of x
    ///   #APccx   read parameter cc of x, reply *APccx + n   #AENx n  enable (1) or disable (0) x
    /// Other commands are answered with their text after "#A". Parameter VM is the velocity.
    /// Status bits: 1 target reached, 2 stopped at the low limit, 4 reference found, 8 stopped at
    /// the high limit. Switch bits: 0x12 low limit switch, 0x20 high limit switch. Both words read
    /// 0 while the axis moves. Moves take at most a quarter second here.
    /// </summary>
    public class StepperCard : Device
    {
        private class Axis
        {
            public double from;
            public int target;
            public int pending;
            public bool hasPending;
            public int min = 0;
            public int max = 2000000;
            public int reference = 0;
            public Dictionary<string, int> parameters = new Dictionary<string, int>();
            public Stopwatch moving = new Stopwatch();
            public double duration;
            public int status = 1;
            public int switches = 0;

            public int Velocity
            {
                get { int v; return parameters.TryGetValue("VM", out v) && v > 0 ? v : 500; }
            }

            public int Position
            {
                get
                {
                    if (!moving.IsRunning || moving.Elapsed.TotalSeconds >= duration)
                        return target;
                    return (int)(from + (target - from) * moving.Elapsed.TotalSeconds / duration);
                }
            }

            public bool Moving
            {
                get { return moving.IsRunning && moving.Elapsed.TotalSeconds < duration; }
            }

            public int Status
            {
                get { return Moving ? 0 : status; }
            }

            public int Switches
            {
                get { return Moving ? 0 : switches; }
            }

            /// <summary>
            /// Travels toward n at the configured velocity (100 steps a second per unit, at most
            /// a quarter second here), stopping at a limit.
            /// </summary>
            public void MoveTo(int n)
            {
                from = Position;
                target = Math.Max(min, Math.Min(max, n));
                status = (n < min) ? 2 : (n > max) ? 8 : 1;
                switches = (n <= min) ? 0x12 : (n >= max) ? 0x20 : 0;
                duration = Math.Min(0.25, Math.Abs(target - from) / (Velocity * 100.0));
                moving.Restart();
            }

            public void Stop()
            {
                target = Position;
                moving.Reset();
                status = 1;
            }
        }

        private Dictionary<char, Axis> axes = new Dictionary<char, Axis>
        {
            { 'X', new Axis() }, { 'Y', new Axis() }, { 'Z', new Axis() },
        };

        public override string Name { get { return "stepper"; } }

        public override bool Handles(string command)
        {
            return command.StartsWith("#A");
        }

        public override string Reply(string command)
        {
            string body = command.Substring(2);
            if (body.StartsWith("PGG"))
            {
                int status = 1, switches = 0;
                double duration = 0;
                foreach (Axis a in axes.Values)
                {
                    if (a.hasPending)
                    {
                        a.MoveTo(a.pending);
                        duration = Math.Max(duration, a.duration);
                    }
                }
                foreach (Axis a in axes.Values)
                {
                    if (a.hasPending)
                    {
                        a.hasPending = false;
                        a.duration = duration;
                    }
                    status = (status & a.Status & 1) | ((status | a.Status) & ~1);
                    switches |= a.Switches;
                }
                return "*APGG" + status + "," + switches;
            }

            if (body == "RSA")
            {
                foreach (Axis a in axes.Values)
                    a.Stop();
                return "*ARSA";
            }

            Axis axis;
            string code = body.StartsWith("P") ? body.Substring(0, 3) : body.Substring(0, Math.Min(2, body.Length));
            if (body.Length <= code.Length || !axes.TryGetValue(body[code.Length], out axis))
                return "*A" + body;
            char name = body[code.Length];
            string arg = body.Substring(code.Length + 1);
            int value = 0;
            bool hasValue = int.TryParse(arg, out value);

            switch (code)
            {
                case "MA":
                    axis.pending = value;
                    axis.hasPending = true;
                    return "*AMA" + name + value;
                case "MG":
                    axis.MoveTo(value);
                    return "*AMG" + name + value;
                case "HM":
                    axis.Stop();
                    axis.target = axis.reference = 0;
                    axis.status = 1 | 4;
                    axis.switches = 0;
                    return "*AHM" + name;
                case "CP":
                    if (hasValue)
                    {
                        axis.Stop();
                        axis.target = value;
                    }
                    return "*ACP" + name + axis.Position;
                case "ST":
                    return "*AST" + name + axis.Status + "," + axis.Switches;
                case "SP":
                    axis.Stop();
                    return "*ASP" + name;
                default:
                    string key = code.StartsWith("P") ? code.Substring(1) : code;
                    if (hasValue)
                        axis.parameters[key] = value;
                    else if (arg.Length == 0 && axis.parameters.TryGetValue(key, out value))
                        return "*A" + body + value;
                    return "*A" + body;
            }
        }

        /// <summary>
        /// Keys: X.min, X.max (steps) and the same for Y and Z.
        /// </summary>
        public override void Set(string key, string value)
        {
            string[] parts = key.Split('.');
            Axis axis;
            if (parts.Length == 2 && axes.TryGetValue(parts[0][0], out axis))
            {
                if (parts[1] == "min")
                    axis.min = int.Parse(value);
                else if (parts[1] == "max")
                    axis.max = int.Parse(value);
            }
        }
    }
}
