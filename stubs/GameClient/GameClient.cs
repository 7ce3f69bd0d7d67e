// STAND-IN for the game client reexe.exe and Test2021/RagexeRE.exe, which are not here. Not the game:
// it writes its working folder and arguments into <its name>.run.txt beside itself and exits.
using System;
using System.IO;
using System.Reflection;

namespace Reborn.Stubs
{
    internal static class GameClient
    {
        private static void Main(string[] args)
        {
            // Records the launch and exits; no game runs.
            string exe = Assembly.GetEntryAssembly().Location;
            File.WriteAllText(Path.ChangeExtension(exe, ".run.txt"),
                Environment.CurrentDirectory + "\n" + string.Join(" ", args) + "\n");
        }
    }
}
