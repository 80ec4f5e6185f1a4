using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Secret.Tests
{
    public class JobTests
    {
        private const string StateKey = "com.zenmefen.secret.state.v1";

        [Fact]
        public void LoadBindsTheHammerShortcutsAndAppliesThePatches()
        {
            Host host = new();
            ConfigFile config = Chainloader.PluginInfos[SecretPlugin.Guid].Instance.Config;
            foreach ((string name, KeyCode key, KeyCode[] modifiers) in new[]
            {
                ("Convert", KeyCode.H, new[] { KeyCode.LeftAlt }),
                ("Remove hinge", KeyCode.H, new[] { KeyCode.LeftControl, KeyCode.LeftAlt }),
                ("Cycle motion", KeyCode.J, new[] { KeyCode.LeftAlt }),
                ("Reverse swing", KeyCode.J, new[] { KeyCode.LeftControl, KeyCode.LeftAlt }),
                ("Conceal prompt", KeyCode.K, new[] { KeyCode.LeftAlt }),
            })
            {
                KeyboardShortcut shortcut = config.Bind("Hammer controls", name, default(KeyboardShortcut), "").Value;
                Assert.Equal(key, shortcut.MainKey);
                Assert.Equal(modifiers, shortcut.Modifiers);
            }
            // ZNetView.Awake and nine door entry points.
            Assert.Contains(AccessTools.Method(typeof(ZNetView), "Awake"), Harmony.GetAllPatchedMethods());
            Assert.Equal(9, Harmony.GetAllPatchedMethods().Count(method => method.DeclaringType == typeof(Door)));
            Assert.Contains("Stoneveil 0.4.4 loaded.", host.Output);
        }

        [Fact]
        public void OnlySupportedPiecesGetOneSecretDoor()
        {
            Host host = new();
            Assert.Single(host.Build("woodwall", 0, 0, 3, 2, 2, .2f).GetComponents<SecretDoor>());
            Assert.Empty(host.Build("stone_pillar", 4, 0, 3, 1, 2, 1).GetComponents<SecretDoor>());
        }

        [Fact]
        public void APieceSavedOpenComesUpOpen()
        {
            Host host = new();
            ZDO saved = ZDOMan.instance.CreateNewZDO(new Vector3(0, 0, 3), "woodwall".GetStableHashCode());
            saved.Set(StateKey, 3);
            GameObject wall = host.Build("woodwall", 0, 0, 3, 2, 2, .2f, zdo: saved);
            Assert.Equal(90f, Host.Yaw(wall), 1);
            Assert.Equal(new Vector3(-1, 0, -1).ToString(), Host.Part(wall, "Visual").localPosition.ToString());
        }
    }
}
