// The start: plays the game's part for the mod, then takes one command a line from standard input
// until it ends (README lists them).
using System;
using System.IO;

GameHost.Game.Start(Path.Combine(AppContext.BaseDirectory, "BetterLab.dll"));
while (Console.ReadLine() is { } line) GameHost.Game.Run(line);
