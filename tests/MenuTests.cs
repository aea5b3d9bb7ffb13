using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GC.Client.Sort;
using GC.Shared;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Doors = GC.Client.AutoDoor.Plugin;
using Harvest = GC.Client.MassHarvest.Plugin;
using SortPlugin = GC.Client.Sort.Plugin;

namespace GC.Client.Tests
{
    // Issue 3: the GC Option menu, used as a player would: the key in a frame, clicks on its controls.
    [Collection("Game")]
    public class MenuTests : IDisposable
    {
        public MenuTests(Plugins plugins) => GameSession.Open();

        public void Dispose()
        {
            Chainloader.PluginInfos.Remove(SortPlugin.Guid);
            SortPlugin.Enabled.Value = true;
            SortPlugin.Mode.Value = SortMode.Name;
            Doors.ToggleKey.Value = new KeyboardShortcut(KeyCode.None);
            Harvest.Radius.Value = 2.5f;
        }

        static Transform Menu => GUIManager.CustomGUIFront.transform.Find("GC_Option");
        static void Click(string path) => Menu.Find(path).GetComponent<Button>().onClick.Invoke();
        static string Shown(string id) => Menu.Find(id + "/Wert").GetComponentInChildren<Text>().text;
        static string File(string guid) => System.IO.File.ReadAllText(Path.Combine(Plugins.ConfigDir, guid + ".cfg"));

        [Fact]
        public void MenuKeyOpensMenuWhoseControlsChangeTheEntries()
        {
            EngineLoop.Frame(0.02f, KeyCode.F8);
            Assert.True(Menu.gameObject.activeInHierarchy);
            foreach (string id in new[] { "trash", "carrylimit", "sort", "quicktake", "cartcollect", "massharvest",
                         "autodoor", "portalguard", "dungeonmap", "compass", "compare" })
                Assert.NotNull(Menu.Find(id + "/Wert"));
            Assert.Equal("Sortieren", Menu.Find("sort/Name").GetComponent<Text>().text);

            // The main switch turns the sort module off, and its file says so.
            Click("sort/Wert");
            Assert.False(SortPlugin.On);
            Assert.Equal("aus", Shown("sort"));
            Assert.Contains("Enabled = false", File("sollavex.gc.sortieren"));

            // The radius steps by 0.5 m and stops at the end of its range (8 m).
            Harvest.Radius.Value = 7f;
            Click("massharvest_radius/Plus");
            Assert.Equal(7.5f, Harvest.Radius.Value);
            Click("massharvest_radius/Plus");
            Click("massharvest_radius/Plus");
            Assert.Equal(8f, Harvest.Radius.Value);
            Assert.Equal("8 m", Shown("massharvest_radius"));
            Assert.Contains("Radius = 8", File("sollavex.gc.umkreisernte"));
            Click("massharvest_radius/Minus");
            Assert.Equal("7,5 m", Shown("massharvest_radius"));

            // An enum goes to its next value.
            SortPlugin.Mode.Value = SortMode.Type;
            Click("sort_mode/Wert");
            Assert.Equal(SortMode.Name, SortPlugin.Mode.Value);

            // A key entry waits and takes the next key pressed, which only binds it: the doors
            // pause at a later press.
            Click("autodoor_key/Wert");
            EngineLoop.Frame();
            Assert.Equal("Taste drücken …", Shown("autodoor_key"));
            EngineLoop.Frame(0.02f, KeyCode.J);
            Assert.Equal(KeyCode.J, Doors.ToggleKey.Value.MainKey);
            Assert.Equal("J", Shown("autodoor_key"));
            Assert.Contains("ToggleKey = J", File("sollavex.gc.tueren"));
            Assert.DoesNotContain(MessageHud.instance.m_shown, m => m.text == GcLoc.Get("gcad_paused"));
            EngineLoop.Frame();
            EngineLoop.Frame(0.02f, KeyCode.J);
            Assert.Contains(MessageHud.instance.m_shown, m => m.text == GcLoc.Get("gcad_paused"));
            EngineLoop.Frame();
            EngineLoop.Frame(0.02f, KeyCode.J);   // and resume

            // With the standalone GC_Sort loaded, the group is taken over and can't be switched.
            SortPlugin.Enabled.Value = true;
            Chainloader.PluginInfos[SortPlugin.Guid] = new PluginInfo();
            EngineLoop.Frame();
            Click("sort/Wert");
            Assert.True(SortPlugin.Enabled.Value);
            Assert.Equal("übernommen von GC_Sort", Shown("sort"));

            EngineLoop.Frame(0.02f, KeyCode.F8);
            Assert.False(Menu.gameObject.activeSelf);
        }
    }
}
