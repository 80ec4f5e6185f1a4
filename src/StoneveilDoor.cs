/*
 * Routes native Door behaviour on StoneveilDoor objects to a SecretDoor component on the same
 * object, while other doors keep their normal paths. StoneveilDoor calls Door's Awake and
 * UpdateState by reflection. Harmony prefixes on Door methods return true to run the native method
 * for other doors. For StoneveilDoor they compute the result through the panel and return false to
 * skip it.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System.Linq;
using System.Reflection;

namespace Secret;

public sealed class StoneveilDoor : Door
{
	/// <summary>
	/// These return false or null when no SecretDoor component is present.
	/// </summary>
	public bool InteractFromSwitch(Humanoid user, ZDOID switchId, bool open)
		=> NativeDoorAdapter.Panel(this)?.InteractFromSwitch(user, switchId, open) ?? false;
	public string GetSwitchFailure() => NativeDoorAdapter.Panel(this)?.LastSwitchFailure;

	private void Awake()
	{
		Piece piece = GetComponent<Piece>();
		if (piece)
		{
			m_name = piece.m_name;
		}
		// Door.Awake is invoked through reflection after m_name is copied from the Piece.
		NativeDoorAdapter.AwakeMethod.Invoke(this, null);
	}

	/// <summary>
	/// The reflected call to Door.UpdateState still passes through NativeDoorUpdatePatch, which
	/// polls the panel first.
	/// </summary>
	private void UpdateState() => NativeDoorAdapter.UpdateMethod.Invoke(this, null);
}

internal static class NativeDoorAdapter
{
	internal static readonly MethodInfo AwakeMethod = AccessTools.Method(typeof(Door), "Awake");
	internal static readonly MethodInfo UpdateMethod = AccessTools.Method(typeof(Door), "UpdateState");
	private static readonly MethodInfo UseMethod = AccessTools.Method(typeof(Door), "RPC_UseDoor");

	/// <summary>
	/// Calling RPC_UseDoor by reflection still runs any Harmony prefixes on it.
	/// </summary>
	internal static void Use(Door door, long sender) => UseMethod.Invoke(door, new object[] { sender, false });
	/// <summary>
	/// Returns null for other door types or when the component is missing, and callers then fall
	/// back to false, empty text or no action.
	/// </summary>
	internal static SecretDoor Panel(Door door)
		=> door is StoneveilDoor ? door.GetComponent<SecretDoor>() : null;
	/// <summary>
	/// Logs the owner and method of each prefix on Door.Interact as a warning, and does nothing
	/// when Interact is unpatched.
	/// </summary>
	internal static void LogInteractionPatches()
	{
		Patches information = Harmony.GetPatchInfo(AccessTools.Method(typeof(Door), "Interact"));
		if (information is null)
		{
			return;
		}
		SecretPlugin.Warn("Door.Interact prefixes: " + string.Join(", ",
			information.Prefixes.Select(p => p.owner + ":" + p.PatchMethod.DeclaringType?.FullName + "." + p.PatchMethod.Name)));
	}
}

[HarmonyPatch(typeof(Door), "UpdateState")]
internal static class NativeDoorUpdatePatch
{
	private static void Prefix(Door __instance) => NativeDoorAdapter.Panel(__instance)?.PollNativeState();
}

[HarmonyPatch(typeof(Door), "SetState")]
internal static class NativeDoorStatePatch
{
	/// <summary>
	/// Native state writes are only reported to the panel, and Door's own SetState body never runs
	/// for these doors.
	/// </summary>
	private static bool Prefix(Door __instance, int state)
	{
		if (__instance is not StoneveilDoor)
		{
			return true;
		}
		NativeDoorAdapter.Panel(__instance)?.ObserveNativeState(state);
		return false;
	}
}

[HarmonyPatch(typeof(Door), "CanInteract")]
internal static class NativeDoorCanInteractPatch
{
	private static bool Prefix(Door __instance, ref bool __result)
	{
		if (__instance is not StoneveilDoor)
		{
			return true;
		}
		// CanInteract is true only when a panel exists and reports CanOperate.
		__result = NativeDoorAdapter.Panel(__instance)?.CanOperate == true;
		return false;
	}
}

[HarmonyPatch(typeof(Door), "Interact")]
[HarmonyPriority(Priority.Last)]
[HarmonyAfter("com.zenmefen.latchlink", "Harmony.Azumatt.WardIsLove")]
// Running last and after these systems makes this the final prefix.
internal static class NativeDoorInteractPatch
{
	private static bool Prefix(Door __instance, Humanoid character, bool hold, bool alt, ref bool __result)
	{
		if (__instance is not StoneveilDoor)
		{
			return true;
		}
		// A missing panel makes interaction fail with false.
		__result = NativeDoorAdapter.Panel(__instance)?.InteractPanel(character, hold, alt) == true;
		return false;
	}
}

[HarmonyPatch(typeof(Door), "RPC_UseDoor")]
internal static class NativeDoorUsePatch
{
	private static bool Prefix(Door __instance, long uid)
	{
		if (__instance is not StoneveilDoor)
		{
			return true;
		}
		// Use RPCs go to HandleNativeUse with the sender uid instead of toggling the native door.
		NativeDoorAdapter.Panel(__instance)?.HandleNativeUse(uid);
		return false;
	}
}

[HarmonyPatch(typeof(Door), "Open")]
internal static class NativeDoorOpenPatch
{
	private static bool Prefix(Door __instance)
	{
		if (__instance is not StoneveilDoor)
		{
			return true;
		}
		SecretDoor panel = NativeDoorAdapter.Panel(__instance);
		// Door.Open becomes an ordinary interaction by the local player, and nothing happens
		// without a panel or a local player.
		if (panel && Player.m_localPlayer)
		{
			panel.InteractPanel(Player.m_localPlayer, false, false);
		}
		return false;
	}
}

[HarmonyPatch(typeof(Door), "UseItem")]
internal static class NativeDoorItemPatch
{
	private static bool Prefix(Door __instance, ref bool __result)
	{
		if (__instance is not StoneveilDoor)
		{
			return true;
		}
		// Items can never be used on these doors.
		__result = false;
		return false;
	}
}

[HarmonyPatch(typeof(Door), "GetHoverText")]
internal static class NativeDoorHoverPatch
{
	private static bool Prefix(Door __instance, ref string __result)
	{
		if (__instance is not StoneveilDoor)
		{
			return true;
		}
		// Hover text comes from the panel and is empty when it is missing.
		__result = NativeDoorAdapter.Panel(__instance)?.GetHoverText() ?? "";
		return false;
	}
}

[HarmonyPatch(typeof(Door), "GetHoverName")]
internal static class NativeDoorNamePatch
{
	private static bool Prefix(Door __instance, ref string __result)
	{
		if (__instance is not StoneveilDoor)
		{
			return true;
		}
		// The hover name comes from the panel and is empty when it is missing.
		__result = NativeDoorAdapter.Panel(__instance)?.GetHoverName() ?? "";
		return false;
	}
}
