/*
 * Decides whether a panel collider physically blocks a character's collider, measuring penetration
 * depth when the collider shapes allow it.
 */
using UnityEngine;

namespace Secret;

internal static class PanelCollision
{
	internal static bool Blocks(Collider panel, Collider candidate)
	{
		if (!panel || !candidate || !panel.enabled || !candidate.enabled ||
			panel.isTrigger || candidate.isTrigger ||
			!candidate.GetComponentInParent<Character>())
		{
			return false;
		}
		// If either collider supports ComputePenetration, overlap must exceed 5 mm; otherwise any
		// enabled, non-trigger pair blocks.
		if (!SupportsPenetration(panel) && !SupportsPenetration(candidate))
		{
			return true;
		}
		return Physics.ComputePenetration(candidate, candidate.transform.position, candidate.transform.rotation,
			panel, panel.transform.position, panel.transform.rotation, out _, out float distance)
			&& distance > 0.005f;
	}

	private static bool SupportsPenetration(Collider collider)
		=> collider is BoxCollider or CapsuleCollider or SphereCollider ||
			collider is MeshCollider { convex: true };
}
