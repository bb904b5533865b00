// Stand-in for the engine's player and editor: it runs the game's start, then reads commands from
// standard input, one a line, and does the host's part: frames, input, the screen, simulated
// remote players, Play Mode, scene edits and the command sets. See README for the commands.
using System;
using System.Threading;

namespace Player
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            SynchronizationContext.SetSynchronizationContext(UnityEngine.World.Context);
            var host = new Host();
            host.EnterPlayMode();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var output = host.Execute(line);
                if (output.Length > 0) Console.WriteLine(output);
            }
            return 0;
        }
    }
}
