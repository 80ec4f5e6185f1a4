/*
 * Decides whether a linked wall switch may open or close a secret door, and asks the host to
 * confirm the link before the door owner acts. LinkedSwitchAccess turns target, link, player, ward
 * and reach checks into a denial string, where null means allowed. LinkedSwitchRpc keeps at most
 * one outstanding request per door in a static table keyed by a counter and sends it to the server
 * peer. It completes the door's authorization when a response arrives, the request expires, or
 * cleanup finds it stale.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Secret;

internal static class LinkedSwitchAccess
{
	/// <summary>
	/// Switch prefabs are matched by the stable hash of their names, the same value ZDO.GetPrefab
	/// returns.
	/// </summary>
	private static readonly HashSet<int> SwitchPrefabs = new()
	{
		"doorswitch_wood".GetStableHashCode(),
		"doorswitch_iron".GetStableHashCode(),
		"doorswitch_rune".GetStableHashCode(),
		"doorswitch_bookshelf".GetStableHashCode()
	};

	internal static bool CanUse(Player player, ZDO source, ZDO target, bool open)
		=> GetDenialReason(player, source, target, open) is null;

	/// <summary>
	/// Link problems are reported first. The interaction check repeats the target checks and then
	/// adds player, ward and reach checks.
	/// </summary>
	internal static string GetDenialReason(Player player, ZDO source, ZDO target, bool open)
		=> GetLinkDenialReason(source, target, open) ?? GetInteractionDenialReason(player, source, target, open);

	internal static string GetLinkDenialReason(ZDO source, ZDO target, bool open)
	{
		string targetReason = GetTargetDenialReason(source, target, open);
		if (targetReason is not null)
		{
			return targetReason;
		}
		return LinkedSwitchPolicy.HasReference(source.GetString("doorswitch_links", ""),
			target.GetString("latchlink_identity", "")) ? null
			: "The switch's link to this door is missing on this peer";
	}

	internal static string GetInteractionDenialReason(Player player, ZDO source, ZDO target, bool open)
	{
		if (!player)
		{
			return "The requesting player is not loaded";
		}
		if (player.IsDead())
		{
			return "The requesting player is dead";
		}
		string targetReason = GetTargetDenialReason(source, target, open);
		if (targetReason is not null)
		{
			return targetReason;
		}
		// Ward access is required at both ends, so a switch placed outside a ward cannot operate a
		// door inside one that denies the player.
		if (!GameAccess.HasWardAccess(source.GetPosition(), player.GetPlayerID()))
		{
			return "Ward access denied at the linked switch";
		}
		if (!GameAccess.HasWardAccess(target.GetPosition(), player.GetPlayerID()))
		{
			return "Ward access denied at the door";
		}
		// Link, permission and enabled are passed as true because they were checked above, leaving
		// only mode and reach. The limit is interact distance plus 2 m, e.g. 5 m allows up to 7.0
		// m.
		int mode = source.GetInt("doorswitch_mode", 0);
		float distance = Vector3.Distance(player.transform.position, source.GetPosition());
		return LinkedSwitchPolicy.Allows(mode, open, distance, player.m_maxInteractDistance,
			true, true, true) ? null
			: $"Too far from the linked switch ({distance:0.0} m; limit {player.m_maxInteractDistance + 2f:0.0} m)";
	}

	private static string GetTargetDenialReason(ZDO source, ZDO target, bool open)
	{
		if (source is null)
		{
			return "The linked switch data is not available on this peer";
		}
		if (target is null)
		{
			return "The door data is not available on this peer";
		}
		if (!Chainloader.PluginInfos.ContainsKey("com.zenmefen.latchlink"))
		{
			return "LatchLink is not loaded on this peer";
		}
		if (!SwitchPrefabs.Contains(source.GetPrefab()))
		{
			return "The request source is not a LatchLink switch";
		}
		// The stored value goes through DoorState, so a malformed value reads as disabled.
		if (!new DoorState(target.GetInt("com.zenmefen.secret.state.v1", 0)).Enabled)
		{
			return "This panel's Stoneveil hinge is disabled";
		}
		// Mode 0 allows both directions, 1 only opening and 2 only closing.
		int mode = source.GetInt("doorswitch_mode", 0);
		if (mode < 0 || mode > 2)
		{
			return "The linked switch has an invalid mode";
		}
		return (mode == 1 && !open) || (mode == 2 && open)
			? "The requested action conflicts with the switch mode" : null;
	}
}

internal static class LinkedSwitchPolicy
{
	/// <summary>
	/// identity must be a dashless 32-digit hex GUID, and references is split on ';' and compared
	/// exactly. For example "a;g:&lt;id&gt;" matches, while "G:&lt;id&gt;" or a trailing space does
	/// not. Null references count as empty.
	/// </summary>
	internal static bool HasReference(string references, string identity)
	{
		if (!Guid.TryParseExact(identity, "N", out _))
		{
			return false;
		}
		foreach (string item in (references ?? "").Split(';'))
		{
			if (item == "g:" + identity)
			{
				return true;
			}
		}
		return false;
	}

	internal static bool Allows(int mode, bool open, float playerDistance,
		float interactDistance, bool linked, bool permitted, bool enabled)
	{
		// Negative or infinite distances fail, and NaN fails too because every comparison with it
		// is false.
		return enabled && linked && permitted && playerDistance >= 0f && interactDistance >= 0f &&
			!float.IsInfinity(playerDistance) && !float.IsInfinity(interactDistance) &&
			playerDistance <= interactDistance + 2f &&
			(mode == 0 || (mode == 1 && open) || (mode == 2 && !open));
	}
}

// This is a game-operation RPC, deliberately not a configuration sync: no configuration
// state is replaced or accepted from a client. The host rebuilds its independent prefab,
// link, and ownership check before the door owner receives an authorization.
// Vanilla and other door classes retain their normal packets.
internal static class LinkedSwitchRpc
{
	private const byte Request = 0;
	private const byte Response = 1;
	private static CustomRPC rpc;
	private static long nextRequest;
	private static float nextCleanup;
	private static ZNet session;
	private static readonly Dictionary<long, Pending> Requests = new();

	internal static void Initialize()
	{
		rpc = NetworkManager.Instance.AddRPC("Stoneveil_LinkAuthorization",
			OnServerReceive, OnClientReceive);
	}

	/// <summary>
	/// Update runs first so stale sessions and expired entries are cleared before the capacity
	/// check. Without an RPC, a server peer or free capacity (256), the door is completed at once
	/// with a retry message. A repeat request for a door already waiting is dropped without
	/// completion.
	/// </summary>
	internal static void Authorize(SecretDoor door, long player, ZDOID source, ZDOID target, bool open)
	{
		Update();
		long peer = GetServer();
		if (rpc is null || peer == 0 || Requests.Count >= 256)
		{
			door.CompleteSwitchAuthorization(player, source, target, open,
				"Switch authorization is unavailable; try again");
			return;
		}
		foreach (Pending pending in Requests.Values)
		{
			if (pending.Door == door)
			{
				return;
			}
		}
		// Ids only increase, so a late response for a removed id finds no entry and is ignored.
		long id = ++nextRequest;
		Requests.Add(id, new Pending
		{
			Door = door,
			Player = player,
			Source = source,
			Target = target,
			Open = open,
			Expires = Time.unscaledTime + 5f
		});
		ZPackage request = new();
		request.Write(Request);
		request.Write(id);
		request.Write(source);
		request.Write(target);
		request.Write(open);
		// The layout is kind byte, id, source, target, open flag, and OnServerReceive reads it
		// back in that order.
		rpc.SendPackage(peer, request);
	}

	private static System.Collections.IEnumerator OnServerReceive(long sender, ZPackage package)
	{
		byte type = package.ReadByte();
		if (type == Response)
		{
			// Every dedicated client also enters this handler, but a response is only
			// accepted here when it comes from this peer itself.
			if (sender == ZNet.GetUID())
			{
				ReceiveResponse(package);
			}
			yield break;
		}
		// Only the server evaluates requests; any other peer ignores them.
		if (type != Request || ZNet.instance == null || !ZNet.instance.IsServer())
		{
			yield break;
		}
		long id = package.ReadLong();
		ZDOID sourceId = package.ReadZDOID();
		ZDOID targetId = package.ReadZDOID();
		bool open = package.ReadBool();
		ZDO source = ZDOMan.instance?.GetZDO(sourceId);
		ZDO target = ZDOMan.instance?.GetZDO(targetId);
		// The sender must still own the door's ZDO, and the host then repeats the link check
		// against its own copies of both ZDOs.
		string reason = target is null || target.GetOwner() != sender
			? "Door ownership changed while authorizing the switch; try again"
			: LinkedSwitchAccess.GetLinkDenialReason(source, target, open);
		ZPackage response = new();
		response.Write(Response);
		response.Write(id);
		// An empty reason means allowed, and ReceiveResponse turns it back into null.
		response.Write(reason ?? "");
		rpc.SendPackage(sender, response);
		yield break;
	}

	private static System.Collections.IEnumerator OnClientReceive(long sender, ZPackage package)
	{
		// Reject unrelated senders before consuming the payload.
		long server = GetServer();
		if (server != 0 && sender == server)
		{
			if (package.ReadByte() == Response)
			{
				ReceiveResponse(package);
			}
		}
		yield break;
	}

	private static void ReceiveResponse(ZPackage package)
	{
		long id = package.ReadLong();
		string reason = package.ReadString();
		// Ids that are unknown or already removed by Update are dropped.
		if (!Requests.TryGetValue(id, out Pending pending))
		{
			return;
		}
		Requests.Remove(id);
		if (!pending.Door)
		{
			return;
		}
		// A response arriving after the deadline but before the next cleanup still completes as
		// timed out, not with the host's answer.
		if (Time.unscaledTime >= pending.Expires)
		{
			reason = "Switch authorization timed out; try again";
		}
		pending.Door.CompleteSwitchAuthorization(pending.Player, pending.Source,
			pending.Target, pending.Open, string.IsNullOrEmpty(reason) ? null : reason);
	}

	/// <summary>
	/// On a host the local UID is the server, on a client it is the server peer's uid, and it is 0
	/// without a ZNet or server peer.
	/// </summary>
	private static long GetServer()
		=> ZNet.instance == null ? 0 : ZNet.instance.IsServer() ? ZNet.GetUID()
			: ZNet.instance.GetServerPeer()?.m_uid ?? 0;

	internal static void Update()
	{
		// A changed ZNet instance starts a new session. Pending entries are discarded without
		// completion, and cleanup runs immediately.
		if (session != ZNet.instance)
		{
			Requests.Clear();
			session = ZNet.instance;
			nextCleanup = 0f;
		}
		if (Time.unscaledTime < nextCleanup)
		{
			return;
		}
		nextCleanup = Time.unscaledTime + 1f;
		// Keys are collected first because removing from Requests while enumerating it would
		// throw.
		List<long> expired = new();
		foreach (var item in Requests)
		{
			if (!item.Value.Door || Time.unscaledTime >= item.Value.Expires)
			{
				expired.Add(item.Key);
			}
		}
		foreach (long id in expired)
		{
			Pending pending = Requests[id];
			Requests.Remove(id);
			// Entries whose door object was destroyed are removed silently.
			if (pending.Door)
			{
				pending.Door.CompleteSwitchAuthorization(pending.Player, pending.Source,
					pending.Target, pending.Open, "Switch authorization timed out; try again");
			}
		}
	}

	private sealed class Pending
	{
		internal SecretDoor Door;
		internal long Player;
		internal ZDOID Source;
		internal ZDOID Target;
		internal bool Open;
		internal float Expires;
	}
}
