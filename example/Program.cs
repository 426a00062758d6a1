// Does the host's part: loads Advanced Mod as BepInEx does, then has the stand-in game load the
// data file named by the first argument and prints the data as the game then holds it.
using System;
using System.IO;
using GameDataEditor;
using Newtonsoft.Json;
using UnityEngine;

GameObject host = new GameObject("BepInEx_Manager");
host.AddComponent<AdvancedMod.AdvancedMod>();
host.SendMessage("Start");

GDEDataManager.InitFromText(File.ReadAllText(args[0]));
Console.WriteLine(JsonConvert.SerializeObject(GDEDataManager.DataDictionary, Formatting.Indented));

UnityEngine.Object.Destroy(host);
