using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Secret.Tests
{
    public class JobTests
    {
        /// <summary>
        /// The ZDO key of the piece's saved state; setting it to 3 before the piece is built makes
        /// the piece come up open.
        /// </summary>
        private const string StateKey = "com.zenmefen.secret.state.v1";
        private const KeyCode Alt = KeyCode.LeftAlt, Control = KeyCode.LeftControl;

        [Fact]
        public void LoadBindsTheHammerShortcutsAndAppliesThePatches()
        {
            Host host = new();
            ConfigFile config = Chainloader.PluginInfos[SecretPlugin.Guid].Instance.Config;
            // Binding a section and key that the plug-in already bound returns its existing entry.
            // So Value is the plug-in's default, and the default(KeyboardShortcut) passed here has
            // no effect.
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
            Assert.Contains(SecretPlugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(ZNetView), "Awake")).Owners);
            // Counts every patched method whose owners include this plug-in, so a patch added or
            // dropped anywhere changes the total.
            Assert.Equal(10, Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains(SecretPlugin.Guid)));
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
            // The ZDO is made first, keyed by the stable hash of the prefab name, and handed to
            // Build so the piece loads with it.
            ZDO saved = ZDOMan.instance.CreateNewZDO(new Vector3(0, 0, 3), "woodwall".GetStableHashCode());
            saved.Set(StateKey, 3);
            GameObject wall = host.Build("woodwall", 0, 0, 3, 2, 2, .2f, zdo: saved);
            Assert.Equal(90f, Host.Yaw(wall), 1);
            // The numbers fit a 2-wide panel hinged at x = -1. The centre's offset (1, 0, 0)
            // turned 90 degrees about y becomes (0, 0, -1), so the visual sits at (-1, 0, -1).
            Assert.Equal(new Vector3(-1, 0, -1).ToString(), Host.Part(wall, "Visual").localPosition.ToString());
        }

        [Fact]
        public void ConvertAddsAHingeAndAnswersTheMistakes()
        {
            Host host = new();
            GameObject wall = host.Build("woodwall", 0, 0, 3, 2, 2, .2f);
            // Aiming at nothing and aiming at the pillar should each print the aim message once.
            // Splitting on that message gives one more piece than the number of times it appears.
            host.Press(null, Alt, KeyCode.H);
            host.Press(host.Build("stone_pillar", 4, 0, 3, 1, 2, 1), Alt, KeyCode.H);
            Assert.Equal(2, host.Output.Split("Aim at a supported wall, floor, or roof piece.").Length - 1);
            // Built with creator 7, which is not the player, so only the builder message comes
            // back.
            host.Press(host.Build("woodwall", -4, 0, 3, 2, 2, .2f, creator: 7), Alt, KeyCode.H);
            Assert.Contains("Only the piece's builder can change its secret hinge.", host.Output);

            ZDO body = host.Player.GetComponent<ZNetView>().GetZDO();
            // First an empty right hand, then a hammer but a foreign ward at the wall: neither
            // press may add the hinge.
            body.Set(ZDOVars.s_rightItem, 0);
            host.Press(wall, Alt, KeyCode.H);
            body.Set(ZDOVars.s_rightItem, "Hammer".GetStableHashCode());
            GameObject ward = Host.ForeignWard(0, 3);
            host.Press(wall, Alt, KeyCode.H);
            Assert.Equal(0, Host.State(wall));
            Assert.DoesNotContain("Secret hinge added.", host.Output);

            UnityEngine.Object.Destroy(ward);
            host.Press(wall, Alt, KeyCode.H);
            Assert.Contains("Secret hinge added.", host.Output);
            Assert.Equal(1, Host.State(wall));
            // Once converted, the piece's own box is off and the Secret_Collider child's box takes
            // its place.
            Assert.False(wall.GetComponent<BoxCollider>().enabled);
            Assert.True(Host.Part(wall, "Secret_Collider").GetComponent<BoxCollider>().enabled);
        }

        [Fact]
        public void AStoneWallBecomesA2x2DoorWhenTheSpaceAboveIsClear()
        {
            Host host = new();
            GameObject wall = host.Build("stone_wall_2x1", 0, 0, 3, 2, 1, .5f);
            GameObject blocked = host.Build("stone_wall_2x1", 4, 0, 3, 2, 1, .5f);
            // This third wall sits one unit above the second and fills the space the 2x2 door
            // would need; the first wall has nothing above it.
            host.Build("stone_wall_2x1", 4, 1, 3, 2, 1, .5f);
            host.Press(blocked, Alt, KeyCode.H);
            Assert.Contains("Clear the space above this wall before adding its 2x2 secret hinge.", host.Output);
            Assert.Equal(0, Host.State(blocked));
            Assert.True(blocked.GetComponent<BoxCollider>().enabled);

            host.Press(wall, Alt, KeyCode.H);
            Assert.Contains("2x2 secret stone door created.", host.Output);
            Transform upper = Host.Part(wall, "Upper");
            Assert.Equal("(0.00, 1.00, 0.00)", upper.localPosition.ToString());
            // Hiding the lower visual must carry over to the upper half's visual within a quarter
            // second.
            Host.Part(wall, "Visual").gameObject.SetActive(false);
            Engine.Run(.25f);
            Assert.False(upper.Cast<Transform>().First(part => part.name == "Visual").gameObject.activeSelf);
            host.Press(wall, KeyCode.E);
            Engine.Run(.75f);
            // The upper half swings with the lower one: the same 90 degree turn moves it from (0,
            // 1, 0) to (-1, 1, -1).
            Assert.Equal(90f, Host.Yaw(wall, "Upper"), 1);
            Assert.Equal("(-1.00, 1.00, -1.00)", upper.localPosition.ToString());
        }

        [Fact]
        public void UseOpensAndClosesAfterTheCooldownUnlessSomeoneIsInThePath()
        {
            Host host = new();
            GameObject wall = host.ConvertedWall();
            host.Press(wall, KeyCode.E);
            Engine.Run(.75f);
            Assert.Equal(90f, Host.Yaw(wall), 1);
            Assert.Equal("(-1.00, 0.00, -1.00)", Host.Part(wall, "Visual").localPosition.ToString());
            // This use comes right after the panel opened and is ignored: 0.15 s later the panel
            // still stands at 90 degrees, while the next use closes it.
            host.Press(wall, KeyCode.E);
            Engine.Run(.15f);
            Assert.Equal(90f, Host.Yaw(wall), 1);
            host.Press(wall, KeyCode.E);
            Engine.Run(1f);
            Assert.Equal(0f, Host.Yaw(wall), 1);

            GameObject troll = new("Troll");
            // A character whose capsule stands just in front of the wall is in the panel's path,
            // so the use is refused and the panel stays shut.
            troll.transform.localPosition = new Vector3(0, 0, 2.2f);
            troll.AddComponent<Character>();
            troll.AddComponent<CapsuleCollider>().center = new Vector3(0, 1, 0);
            host.Press(wall, KeyCode.E);
            Engine.Run(1f);
            Assert.Contains("Someone is in the panel's path; move clear and try again.", host.Output);
            Assert.Equal(0f, Host.Yaw(wall), 1);
        }

        [Fact]
        public void MotionCyclesAndReverseTurnsTheOtherWay()
        {
            Host host = new();
            GameObject wall = host.ConvertedWall();
            // The expected names show the cycle HingeLeft, HingeRight, SlideLeft, SlideRight, then
            // HingeLeft again. A new hinge therefore starts at HingeLeft, and the last press
            // leaves SlideLeft.
            foreach (string motion in new[] { "HingeRight", "SlideLeft", "SlideRight", "HingeLeft", "HingeRight", "SlideLeft" })
            {
                host.Press(wall, Alt, KeyCode.J);
                Engine.Run(.25f);
                Assert.EndsWith($"Motion: {motion}", host.Output.TrimEnd());
            }
            host.Press(wall, KeyCode.E);
            Engine.Run(1f);
            Assert.Equal("(-2.10, 0.00, 0.00)", Host.Part(wall, "Visual").localPosition.ToString());
            // A slide moves the visual sideways and leaves it unturned.
            Assert.Equal(0f, Host.Yaw(wall), 1);
            // While the panel is open, both cycling and reversing are refused.
            foreach (KeyCode[] keys in new[] { new[] { Alt, KeyCode.J }, new[] { Control, Alt, KeyCode.J } })
            {
                host.Press(wall, keys);
                Assert.EndsWith("Close the panel before changing or removing its hinge.", host.Output.TrimEnd());
            }

            host.Press(wall, KeyCode.E);
            Engine.Run(1f);
            // Two presses from SlideLeft give SlideRight and then HingeLeft, the motion the
            // reverse below applies to.
            for (int press = 0; press < 2; press++)
            {
                host.Press(wall, Alt, KeyCode.J);
                Engine.Run(.25f);
            }
            host.Press(wall, Control, Alt, KeyCode.J);
            Assert.EndsWith("Swing reversed.", host.Output.TrimEnd());
            Engine.Run(.25f);
            host.Press(wall, KeyCode.E);
            Engine.Run(1f);
            // Reversed, the open panel turns to -90 degrees instead of 90.
            Assert.Equal(-90f, Host.Yaw(wall), 1);
            host.Press(wall, KeyCode.E);
            Engine.Run(1f);
            host.Press(wall, Control, Alt, KeyCode.J);
            Assert.EndsWith("Swing restored.", host.Output.TrimEnd());
        }

        [Fact]
        public void ConcealHidesAndShowsThePrompt()
        {
            Host host = new();
            GameObject wall = host.ConvertedWall();
            host.Press(wall, Alt, KeyCode.K);
            Assert.Contains("Interaction prompt concealed.", host.Output);
            // A concealed prompt makes the hover text empty.
            Assert.Equal("", wall.GetComponent<SecretDoor>().GetHoverText());
            Engine.Run(.25f);
            host.Press(wall, Alt, KeyCode.K);
            Assert.Contains("Interaction prompt visible.", host.Output);
            Assert.NotEqual("", wall.GetComponent<SecretDoor>().GetHoverText());
        }

        [Fact]
        public void RemoveGivesThePieceItsCollidersAndPoseBackOnceClosed()
        {
            Host host = new();
            GameObject wall = host.ConvertedWall();
            host.Press(wall, KeyCode.E);
            Engine.Run(1f);
            host.Press(wall, Control, Alt, KeyCode.H);
            Assert.EndsWith("Close the panel before changing or removing its hinge.", host.Output.TrimEnd());
            host.Press(wall, KeyCode.E);
            Engine.Run(1f);
            host.Press(wall, Control, Alt, KeyCode.H);
            Assert.EndsWith("Secret hinge removed.", host.Output.TrimEnd());
            Assert.Equal(0, Host.State(wall));
            Assert.True(wall.GetComponent<BoxCollider>().enabled);
            // Only the original Visual child remains; every part the hinge added is gone.
            Assert.Equal(new[] { "Visual" }, wall.transform.Cast<Transform>().Select(part => part.name));
            Assert.Equal("(0.00, 0.00, 0.00)", Host.Part(wall, "Visual").localPosition.ToString());
        }

        [Fact]
        public void HoverTextNamesThePieceAndTheUseInsideAccessOnly()
        {
            Host host = new();
            GameObject wall = host.Build("woodwall", 0, 0, 3, 2, 2, .2f);
            SecretDoor door = wall.GetComponent<SecretDoor>();
            // A piece with no hinge shows no prompt.
            Assert.Equal("", door.GetHoverText());
            host.Press(wall, Alt, KeyCode.H);
            Assert.Equal("woodwall\n[<color=yellow><b>$KEY_Use</b></color>] $piece_door_open", door.GetHoverText());
            Assert.Equal("woodwall", door.GetHoverName());
            Engine.Run(.25f);
            host.Press(wall, KeyCode.E);
            // The prompt switches to close as soon as the use is taken, before the panel finishes
            // moving.
            Assert.EndsWith("$piece_door_close", door.GetHoverText());
            Host.ForeignWard(0, 3);
            // A ward of another player over the piece replaces the whole text.
            Assert.Equal("$piece_noaccess", door.GetHoverText());
        }

        [Fact]
        public void TheConvertedPieceActsAsADoor()
        {
            Host host = new();
            GameObject wall = host.ConvertedWall();
            StoneveilDoor door = wall.GetComponent<StoneveilDoor>();
            // The door state in the ZDO reads 0 while the panel is closed and 1 once it opens.
            // While the panel moves CanInteract is false, and it turns true again when the panel
            // rests.
            Assert.Equal(0, Host.Zdo(wall).GetInt(ZDOVars.s_state));
            Assert.True(door.CanInteract());
            // Using an item on the door is declined.
            Assert.False(door.UseItem(host.Player, null));
            Assert.Equal(wall.GetComponent<SecretDoor>().GetHoverText(), door.GetHoverText());
            Assert.Equal("woodwall", door.GetHoverName());

            door.Open();
            Engine.Frame();
            Assert.Equal(1, Host.Zdo(wall).GetInt(ZDOVars.s_state));
            Assert.False(door.CanInteract());
            Engine.Run(1f);
            Assert.True(door.CanInteract());
            Assert.Equal(90f, Host.Yaw(wall), 1);
        }

        [Fact]
        public void AnOpenPanelClosesByTheOwnersUseOrAWriteOfZero()
        {
            Host host = new();
            GameObject wall = host.ConvertedWall();
            host.Press(wall, KeyCode.E);
            Engine.Frame();
            // Asked while the panel still moves, the close waits until it rests open.
            wall.GetComponent<ZNetView>().InvokeRPC("UseDoor", true);
            Engine.Run(.5f);
            // After 0.5 s the door state still reads 1; 1.5 s more and it reads 0, with the yaw
            // back at 0.
            Assert.Equal(1, Host.Zdo(wall).GetInt(ZDOVars.s_state));
            Engine.Run(1.5f);
            Assert.Equal(0, Host.Zdo(wall).GetInt(ZDOVars.s_state));
            Assert.Equal(0f, Host.Yaw(wall), 1);

            host.Press(wall, KeyCode.E);
            Engine.Run(1f);
            // Writing 0 to the door state while the panel stands open closes it: the saved state
            // returns to 1 and the yaw to 0.
            Host.Zdo(wall).Set(ZDOVars.s_state, 0);
            Engine.Run(1f);
            Assert.Equal(1, Host.State(wall));
            Assert.Equal(0f, Host.Yaw(wall), 1);
        }

        [Fact]
        public void ALinkedSwitchMovesThePanelOnceTheHostAuthorizesIt()
        {
            Host host = new();
            GameObject wall = host.ConvertedWall();
            StoneveilDoor door = wall.GetComponent<StoneveilDoor>();
            string identity = Guid.NewGuid().ToString("N"), link = "g:" + identity;
            Host.Zdo(wall).Set("latchlink_identity", identity);
            // Makes the ZDO of a switch at x metres with the given links and mode. Its prefab name
            // decides whether it counts as a LatchLink switch.
            ZDO Switch(string prefab, float x, string links, int mode = 0)
            {
                ZDO source = ZDOMan.instance.CreateNewZDO(new Vector3(x, 0, 1), prefab.GetStableHashCode());
                source.Set("doorswitch_links", links);
                source.Set("doorswitch_mode", mode);
                return source;
            }
            ZDO lever = Switch("doorswitch_wood", 1, link);
            // No plug-in is registered under the LatchLink GUID yet, so even a valid lever is
            // refused.
            Assert.False(door.InteractFromSwitch(host.Player, lever.m_uid, true));
            Assert.Equal("LatchLink is not loaded on this peer", door.GetSwitchFailure());

            // An empty PluginInfo under that GUID is enough to pass the loaded check.
            Chainloader.PluginInfos["com.zenmefen.latchlink"] = new PluginInfo();
            foreach ((ZDO source, string reason) in new[]
            {
                (Switch("woodwall", 1, link), "The request source is not a LatchLink switch"),
                (Switch("doorswitch_rune", 1, link, mode: 2), "The requested action conflicts with the switch mode"),
                (Switch("doorswitch_iron", 30, link), "Too far from the linked switch (30.0 m; limit 7.0 m)"),
            })
            {
                Assert.False(door.InteractFromSwitch(host.Player, source.m_uid, true));
                Assert.Equal(reason, door.GetSwitchFailure());
            }
            // The host refuses a missing link after the request has gone out.
            door.InteractFromSwitch(host.Player, Switch("doorswitch_bookshelf", 1, "g:" + Guid.NewGuid().ToString("N")).m_uid, true);
            Assert.Equal("The switch's link to this door is missing on this peer", door.GetSwitchFailure());
            // None of the failures above moved the panel; it is still closed.
            Assert.Equal(1, Host.State(wall));

            Assert.True(door.InteractFromSwitch(host.Player, lever.m_uid, true));
            Assert.Null(door.GetSwitchFailure());
            Engine.Run(1f);
            // A second open request while the panel is open keeps it open: the flag asks for open
            // or closed rather than toggling, and the false request below closes it.
            Assert.True(door.InteractFromSwitch(host.Player, lever.m_uid, true));
            Engine.Run(1f);
            Assert.Equal(3, Host.State(wall));
            Assert.Equal(90f, Host.Yaw(wall), 1);
            Assert.True(door.InteractFromSwitch(host.Player, lever.m_uid, false));
            Engine.Run(1f);
            Assert.Equal(1, Host.State(wall));
        }

        [Fact]
        public void UnloadGivesEveryPieceBackAndUnpatches()
        {
            Host host = new();
            GameObject wall = host.ConvertedWall();
            host.Press(wall, KeyCode.E);
            Engine.Run(1f);
            // Destroying the plug-in's own GameObject unloads it, which must hand every converted
            // piece back and remove its patches.
            UnityEngine.Object.Destroy(Chainloader.PluginInfos[SecretPlugin.Guid].Instance.gameObject);
            Assert.Null(wall.GetComponent<SecretDoor>());
            Assert.Null(wall.GetComponent<StoneveilDoor>());
            Assert.True(wall.GetComponent<BoxCollider>().enabled);
            Assert.Equal(0f, Host.Yaw(wall), 1);
            Assert.False(Harmony.HasAnyPatches(SecretPlugin.Guid));
            // The command RPC no longer does anything: the saved state stays 3, the open value it
            // had when the plug-in unloaded.
            wall.GetComponent<ZNetView>().InvokeRPC("Secret_Command", (int)DoorCommand.Toggle);
            Engine.Run(1f);
            Assert.Equal(3, Host.State(wall));
            // Pieces built after the unload get no secret door.
            Assert.Null(host.Build("woodwall", 4, 0, 3, 2, 2, .2f).GetComponent<SecretDoor>());
        }
    }
}
