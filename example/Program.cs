// The game's part: loads the plugin's assembly as BepInEx would, builds the map named on the
// command line and plays it from console lines.
using System.Reflection;
using WKMapLoader;

var plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "BelneDex.dll"));
PlayRoom.Start(plugin, File.ReadAllText(args.Length > 0 ? args[0] : "example/playroom.map"));
string? line;
while ((line = Console.ReadLine()) != null && PlayRoom.Run(line)) { }
