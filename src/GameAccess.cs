/*
 * Binds reflected delegates to private Valheim members, finds the loaded player whose network
 * object an RPC sender owns, and evaluates ward permission for a world point.
 */
using BepInEx.Bootstrap;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Secret;

internal static class GameAccess
{
	/// <summary>
	/// These delegates are built once when the class initializes, and each call passes the game
	/// object as the first argument.
	/// </summary>
	internal static readonly Func<Player, bool> TakeInput = AccessTools.MethodDelegate<Func<Player, bool>>(
		AccessTools.Method(typeof(Player), "TakeInput"), null, true);

	/// <summary>
	/// This reads the game's static list of all wards, which HasWardAccess walks on every call.
	/// </summary>
	private static readonly AccessTools.FieldRef<List<PrivateArea>> Areas =
		AccessTools.StaticFieldRefAccess<List<PrivateArea>>(AccessTools.Field(typeof(PrivateArea), "m_allAreas"));
	private static readonly Func<PrivateArea, bool> IsEnabled = AccessTools.MethodDelegate<Func<PrivateArea, bool>>(
		AccessTools.Method(typeof(PrivateArea), "IsEnabled"), null, true);
	private static readonly Func<PrivateArea, Vector3, float, bool> IsInside = AccessTools.MethodDelegate<
		Func<PrivateArea, Vector3, float, bool>>(AccessTools.Method(typeof(PrivateArea), "IsInside"), null, true);
	private static readonly Func<PrivateArea, long, bool> IsPermitted = AccessTools.MethodDelegate<
		Func<PrivateArea, long, bool>>(AccessTools.Method(typeof(PrivateArea), "IsPermitted"), null, true);

	internal static readonly Action<WearNTear> SetupColliders = AccessTools.MethodDelegate<Action<WearNTear>>(
		AccessTools.Method(typeof(WearNTear), "SetupColliders"), null, true);

	/// <summary>
	/// Compares sender with the owner of each valid player ZDO and returns the first match, or null
	/// when none is loaded.
	/// </summary>
	internal static Player ResolveSender(long sender)
	{
		foreach (Player player in Player.GetAllPlayers())
		{
			ZNetView view = player.GetComponent<ZNetView>();
			if (view && view.IsValid() && view.GetZDO().GetOwner() == sender)
			{
				return player;
			}
		}
		return null;
	}

	// Valheim's existing rule: disabled wards grant access; footprints outside every
	// effective ward remain public; otherwise creator or permitted status is required.
	internal static bool HasWardAccess(Vector3 point, long playerId)
	{
		// Example: two enabled wards cover the point and the player is permitted only on the
		// second, so the loop returns true there. If neither permits, enclosed is true and false
		// is returned.
		bool enclosed = false;
		foreach (PrivateArea area in Areas())
		{
			if (!area || !IsEnabled(area) || !IsInside(area, point, 0f))
			{
				continue;
			}
			enclosed = true;
			if (area.GetComponent<Piece>().GetCreator() == playerId ||
				IsPermitted(area, playerId))
			{
				return true;
			}
		}
		return !enclosed;
	}
}
