// Der Start: macht, was das Spiel mit BepInEx tut, und nicht mehr. Er zeigt den Config-Ordner an,
// lädt jede [BepInPlugin]-Klasse über den Lader des BepInEx-Ersatzes (GC_Kern zuerst), öffnet
// eine Spielsitzung mit einer geladenen Welt, lässt einige hundert Frames laufen und nennt die
// geschriebenen Config-Dateien. Was die Plugins protokollieren, steht dazwischen auf der Konsole.
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

string config = args.Length > 0 ? args[0] : Path.Combine(System.Environment.CurrentDirectory, "BepInEx", "config");
Directory.CreateDirectory(config);
Paths.ConfigPath = config;
System.Console.WriteLine($"Config-Ordner: {config}");

Chainloader.LoadPlugins(typeof(Jotunn.Main).Assembly, typeof(GC.Shared.GcKern).Assembly);
GameSession.Open();
for (int frame = 0; frame < 300; frame++) EngineLoop.Frame();

foreach (string file in Directory.GetFiles(config, "*.cfg"))
    System.Console.WriteLine($"Config-Datei: {Path.GetFileName(file)}");
