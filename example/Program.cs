// Der Start: tut, was sonst der Wirt tut, und nicht mehr. Der Chainloader lädt Jotunn, ValheimPlus, EpicLoot und
// die fünf GC-Mods, die Welt startet als Server mit Spieler, ein paar Sekunden laufen Frames, dann ist Schluss.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

string root = Path.Combine(Path.GetTempPath(), "gc-example", "BepInEx");
if (Directory.Exists(root)) Directory.Delete(root, true);
Paths.SetRoot(root);

Chainloader.Start(new[] { "assembly_valheim", "ValheimPlus", "EpicLoot", "GC_Mods" }.Select(Assembly.Load).ToArray());
World.Start();
Loop.Run(5f);
Console.WriteLine($"Geladen: {string.Join(", ", Chainloader.PluginInfos.Values)}");
