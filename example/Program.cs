// The host's part: loads the plug-in like BepInEx does at game start, enters a world, runs each line read from
// standard input in the game console, and leaves the world at the end of the input.
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

Chainloader.Load(Assembly.Load("GalvoVio"));
var world = new GameObject("_GameMain");
world.AddComponent<Game>();
for (string line; (line = System.Console.ReadLine()) != null;)
    global::Console.instance.TryRunCommand(line);
Object.Destroy(world);
