using System;
using System.IO;
using UnityEngine;

namespace Fenberio.Host
{
    /// <summary>
    /// dotnet run --project host [--data DIR] [--scene NAME] [--seed N] [--platform NAME] [--mobile-browser]
    /// [--screen WxH] [COMMAND-FILE]
    /// Reads typed commands from the file, or from standard input, one a line.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string dataDir = null, scene = "Title", commandFile = null;
            int? seed = null;
            RuntimePlatform? platform = null;
            bool mobileBrowser = false;
            Vector2Int? screen = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length) dataDir = args[++i];
                else if (args[i] == "--scene" && i + 1 < args.Length) scene = args[++i];
                else if (args[i] == "--seed" && i + 1 < args.Length) seed = int.Parse(args[++i]);
                else if (args[i] == "--platform" && i + 1 < args.Length) platform = Enum.Parse<RuntimePlatform>(args[++i], true);
                else if (args[i] == "--mobile-browser") mobileBrowser = true;
                else if (args[i] == "--screen" && i + 1 < args.Length)
                {
                    string[] size = args[++i].Split('x');
                    screen = new Vector2Int(int.Parse(size[0]), int.Parse(size[1]));
                }
                else commandFile = args[i];
            }

            dataDir ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fenberio");
            var host = GameHost.Start(dataDir, scene, Console.Out, seed, platform, mobileBrowser, screen);
            TextReader input = commandFile != null ? new StreamReader(commandFile) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (!host.Apply(line)) break;
            }

            return 0;
        }
    }
}
