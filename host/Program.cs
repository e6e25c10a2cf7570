using System;
using System.IO;
using System.Linq;
using Host;

// dotnet run --project host [-- [--mods] [script]]: a script file runs its commands, else typed lines do.
var mods = args.Contains("--mods");
var script = args.FirstOrDefault(a => a != "--mods");
var game = new GameHost(".", mods);
game.Start();
if (script != null) game.RunAll(File.ReadLines(script));
else
{
    string line;
    while (!game.Quit && (line = Console.ReadLine()) != null) game.Run(line);
}
if (!game.Quit) game.Run("quit");
