/*
 * Runs the player program as a child process and talks to it through its standard streams, with
 * one process per session. The constructor starts it, and standard output is read line by line
 * into a blocking queue while standard error is collected. Send writes a batch of commands
 * followed by a unique unknown command, then takes lines until the program's complaint about that
 * command comes back. View, AimAt and WalkTo are built on Send, so each reads the screen first.
 * Dispose closes input, waits for exit and fails the test if any exception was reported.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The player program run as a user runs it: launch arguments, then typed commands.</summary>
    sealed class PlayerRun : IDisposable
    {
        /// <summary>
        /// LookSensitivity is in degrees per look count, and WalkSpeed is in metres per second
        /// held. They turn angles into look deltas and distances into hold times.
        /// </summary>
        const float LookSensitivity = .12f, WalkSpeed = 4f;
        readonly Process player;
        /// <summary>
        /// Filled by the output handler on a reader thread and drained by Send, so lines arrive in
        /// the order the program printed them.
        /// </summary>
        readonly BlockingCollection<string> lines = new();
        readonly StringBuilder errors = new();
        /// <summary>
        /// Counts Send calls, so each batch ends with a marker that no earlier batch used.
        /// </summary>
        int sync;

        public PlayerRun(string arguments, bool online = false)
        {
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Player.dll")}\" {arguments}")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
                StandardInputEncoding = new UTF8Encoding(false),
            };
            // Online runs get a project id in this variable, and every other run gets an empty
            // value.
            start.Environment["CLOUD_PROJECT_ID"] = online ? "prototype-project" : string.Empty;
            player = Process.Start(start);
            // A null line signals the end of the stream and is not queued.
            player.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); };
            // Locked because this handler runs on a reader thread while Dispose reads the buffer.
            player.ErrorDataReceived += (_, e) => { lock (errors) errors.AppendLine(e.Data); };
            player.BeginOutputReadLine();
            player.BeginErrorReadLine();
        }

        /// <summary>Runs one session of commands and returns all it printed.</summary>
        public static string Run(string arguments, params string[] commands)
        {
            using var run = new PlayerRun(arguments);
            return run.Send(commands);
        }

        public static string RunOnline(string arguments, params string[] commands)
        {
            using var run = new PlayerRun(arguments, true);
            return run.Send(commands);
        }

        /// <summary>Types the commands and returns what they printed; an unknown command marks the end.</summary>
        public string Send(params string[] commands)
        {
            // The program answers the marker with an unknown command line. Commands are handled in
            // order, so every line before that answer belongs to this batch.
            var marker = "sync-" + ++sync;
            player.StandardInput.Write(string.Join("\n", commands) + "\n" + marker + "\n");
            player.StandardInput.Flush();
            var output = new StringBuilder();
            // If no line arrives within 60 s, TryTake fails and the loop ends, so Send returns
            // what it has so far instead of hanging.
            for (string line; lines.TryTake(out line, TimeSpan.FromSeconds(60)) && line != "unknown command: " + marker;) output.AppendLine(line);
            // Carriage returns are removed so assertions written with \n match on every platform.
            return output.ToString().Replace("\r", "");
        }

        /// <summary>Where the current peer's view stands and where it faces.</summary>
        public (float x, float y, float z, float yaw, float pitch) View()
        {
            // The position and facing are read from a fresh screen dump, so each call costs one
            // round trip.
            var match = Regex.Match(Send("screen"), @"seen from \(([-0-9.]+), ([-0-9.]+), ([-0-9.]+)\) facing ([-0-9.]+) yaw ([-0-9.]+) pitch");
            Assert.True(match.Success, "no view");
            float Value(int group) => float.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture);
            return (Value(1), Value(2), Value(3), Value(4), Value(5));
        }

        /// <summary>Turns the current peer's view onto a point with the mouse.</summary>
        public string AimAt(float x, float y, float z)
        {
            var view = View();
            float dx = x - view.x, dy = y - view.y, dz = z - view.z;
            // Yaw 0 faces +z and yaw 90 faces +x, and pitch is positive when looking down.
            var yaw = MathF.Atan2(dx, dz) * 180 / MathF.PI;
            var pitch = -MathF.Atan2(dy, MathF.Sqrt(dx * dx + dz * dz)) * 180 / MathF.PI;
            // Wraps the turn into [-180, 180) so the view takes the short way round. For example,
            // a target yaw of 170 and a current yaw of -170 give a difference of 340, which
            // becomes (880 % 360) - 180 = -20.
            var turn = ((yaw - view.yaw) % 360 + 540) % 360 - 180;
            // Both angles are divided by the sensitivity to get mouse counts, and the pitch is
            // negated because a negative vertical count tips the view down.
            return Send(FormattableString.Invariant($"look {turn / LookSensitivity:0.###} {-(pitch - view.pitch) / LookSensitivity:0.###}"));
        }

        /// <summary>Walks the current peer to a point on the floor, stopping short by the given distance.</summary>
        public void WalkTo(float x, float z, float shortBy = 0)
        {
            // Up to three walk-and-correct passes are made, because each pass re-reads the
            // position and aims again to absorb any drift.
            for (var pass = 0; pass < 3; pass++)
            {
                var view = View();
                var distance = MathF.Sqrt((x - view.x) * (x - view.x) + (z - view.z) * (z - view.z)) - shortBy;
                // Within 5 cm of the stopping point counts as arrived.
                if (distance < .05f) return;
                // Aiming at the eye's own height keeps the pitch level while walking.
                AimAt(x, view.y, z);
                // W is held for distance / 4 seconds, so 6 m takes 1.5 s. Thirty frames then let
                // the movement finish before the next reading.
                Send("hold w", FormattableString.Invariant($"wait {distance / WalkSpeed:0.###}"), "release w", "frames 30");
            }
        }

        public void Dispose()
        {
            // Closing standard input ends the command stream so the program can exit.
            player.StandardInput.Close();
            player.WaitForExit();
            // Anything the program reported as an exception on standard error fails the test, even
            // when the output looked right.
            lock (errors) Assert.DoesNotContain("[exception]", errors.ToString());
        }
    }
}
