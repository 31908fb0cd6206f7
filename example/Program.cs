// The start: does the loader's and the game's part around the plugin, from the game folder (the current directory).
//   dotnet run --project example -- SCENARIO [--mods]
using System;
using System.IO;
using System.Linq;
using Example;

var scenario = args.FirstOrDefault(a => !a.StartsWith("--")) ?? throw new ArgumentException("usage: SCENARIO [--mods]");
using var host = new Host(args.Contains("--mods"));
host.Play(File.ReadAllLines(scenario));
host.Show();
