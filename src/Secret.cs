/*
 * Registers which building prefabs can become secret panels, binds the hammer key chords and
 * applies the Harmony patches at load. A postfix on ZNetView.Awake attaches a SecretDoor to every
 * valid networked piece whose prefab hash is in Supported, so the table must be filled before such
 * objects spawn. Each frame the plugin services the linked-switch RPC helper. Then, only while the
 * local player holds the hammer and can take input, it maps a pressed chord to a DoorCommand and
 * forwards it to the hovered piece's SecretDoor.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Secret
{
    [BepInPlugin(Guid, "Stoneveil", Version), BepInDependency(Jotunn.Main.ModGuid),
     NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class SecretPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.zenmefen.secret", Version = "0.4.4";
        internal const float Duration = .75f;
        /// <summary>
        /// Keyed by GetStableHashCode of the prefab name, the same value ZDO.GetPrefab returns; a
        /// name listed twice just overwrites its entry.
        /// </summary>
        internal static readonly Dictionary<int, PanelKind> Supported = new();
        internal static SecretPlugin Instance;
        Harmony harmony; ConfigEntry<KeyboardShortcut> convert, remove, motion, reverse, conceal;

        void Awake()
        {
            Instance = this;
            LinkedSwitchRpc.Initialize();
            foreach (string p in new[] { "wood_wall_quarter", "wood_wall_half", "woodwall", "stone_wall_2x1", "stone_wall_1x1" })
                Supported[p.GetStableHashCode()] = PanelKind.Wall;
            foreach (string p in new[] { "wood_floor", "wood_floor_1x1", "stone_floor_2x2", "wood_roof", "wood_roof_45" })
                Supported[p.GetStableHashCode()] = PanelKind.Hatch;
            convert = Bind("Convert", KeyCode.H, KeyCode.LeftAlt); remove = Bind("Remove hinge", KeyCode.H, KeyCode.LeftControl, KeyCode.LeftAlt);
            motion = Bind("Cycle motion", KeyCode.J, KeyCode.LeftAlt); reverse = Bind("Reverse swing", KeyCode.J, KeyCode.LeftControl, KeyCode.LeftAlt);
            conceal = Bind("Conceal prompt", KeyCode.K, KeyCode.LeftAlt);
            harmony = new(Guid); harmony.PatchAll(); Logger.LogInfo($"Stoneveil {Version} loaded. Hammer + Alt+H converts a supported piece.");
        }
        ConfigEntry<KeyboardShortcut> Bind(string name, KeyCode key, params KeyCode[] modifiers) => Config.Bind("Hammer controls", name, new KeyboardShortcut(key, modifiers), "Used while holding the vanilla hammer and aiming at a supported piece.");
        void Update()
        {
            // Runs ahead of every early return below, so the switch helper is serviced even with
            // no local player or no hammer.
            LinkedSwitchRpc.Update();
            Player player = Player.m_localPlayer; if (!player || !HasHammer(player) || !GameAccess.TakeInput(player) || Hud.IsPieceSelectionVisible()) return;
            // Chords with more modifiers are tested first: Ctrl+Alt+H before Alt+H and Ctrl+Alt+J
            // before Alt+J, so when both chords of a pair report down, Remove or Reverse wins.
            DoorCommand? command = remove.Value.IsDown() ? DoorCommand.Remove : reverse.Value.IsDown() ? DoorCommand.Reverse
                : convert.Value.IsDown() ? DoorCommand.Convert : motion.Value.IsDown() ? DoorCommand.CycleMotion : conceal.Value.IsDown() ? DoorCommand.ToggleConcealment : null;
            if (command is null) return;
            Piece piece = player.GetHoveringPiece(); SecretDoor door = piece ? piece.GetComponent<SecretDoor>() : null;
            if (!door) { Tell("Aim at a supported wall, floor, or roof piece."); return; }
            door.Request(player, command.Value);
        }
        /// <summary>
        /// Reads the right-hand item hash synced on the player's ZDO rather than an inventory, so
        /// the owner can also check remote senders with it.
        /// </summary>
        internal static bool HasHammer(Player player) { ZNetView view = player.GetComponent<ZNetView>(); return view && view.IsValid() && view.GetZDO().GetInt(ZDOVars.s_rightItem) == "Hammer".GetStableHashCode(); }
        internal static void Tell(string message) => Player.m_localPlayer?.Message(MessageHud.MessageType.Center, message);
        /// <summary>
        /// Requires Instance, which is set only between Awake and OnDestroy.
        /// </summary>
        internal static void Warn(string message) => Instance.Logger.LogWarning(message);
        void OnDestroy() { foreach (SecretDoor door in UnityEngine.Object.FindObjectsByType<SecretDoor>(FindObjectsSortMode.None)) UnityEngine.Object.Destroy(door); harmony?.UnpatchSelf(); Instance = null; }
    }

    [HarmonyPatch(typeof(ZNetView), "Awake")]
    static class AttachDoorPatch
    {
        static void Postfix(ZNetView __instance)
        {
            if (!__instance.IsValid()) return;
            if (SecretPlugin.Supported.ContainsKey(__instance.GetZDO().GetPrefab()) && __instance.GetComponent<Piece>() && !__instance.GetComponent<SecretDoor>())
                __instance.gameObject.AddComponent<SecretDoor>();
        }
    }
}
