using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Runs the player program as a user does: launch arguments, then typed commands.</summary>
    static class PlayerRun
    {
        public static string Run(string arguments, params string[] commands) => Start(arguments, string.Empty, commands);

        /// <summary>With a cloud project id, as a build linked to the online services.</summary>
        public static string RunOnline(string arguments, params string[] commands) => Start(arguments, "prototype-project", commands);

        static string Start(string arguments, string cloudProjectId, string[] commands)
        {
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Player.dll")}\" {arguments}")
            {
                RedirectStandardInput = true, StandardInputEncoding = new System.Text.UTF8Encoding(false), RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            start.Environment["CLOUD_PROJECT_ID"] = cloudProjectId;
            using var player = Process.Start(start);
            var error = player.StandardError.ReadToEndAsync();
            player.StandardInput.Write(string.Join("\n", commands) + "\n");
            player.StandardInput.Close();
            var output = player.StandardOutput.ReadToEnd();
            player.WaitForExit();
            File.WriteAllText("/tmp/last-run.txt", output + "\n--- stderr\n" + error.Result);
            Assert.DoesNotContain("[exception]", error.Result);
            return output;
        }
    }
}
