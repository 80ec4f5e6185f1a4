/*
 * Computes a panel's pivot, rotation and translation at a given opening progress from its bounds,
 * kind and DoorState motion, using System.Numerics types.
 */
using System;
using System.Numerics;

namespace Secret;

internal static class PanelMotion
{
	internal static void Evaluate(Vector3 min, Vector3 max, PanelKind kind, DoorState state, float progress,
		out Vector3 pivot, out Quaternion rotation, out Vector3 translation,
		float? nearEdgeHeight = null, float? farEdgeHeight = null)
	{
		progress = Math.Clamp(progress, 0f, 1f);
		// Progress is clamped and smoothstepped, e.g. 0.25 becomes 0.15625, easing motion at both
		// ends.
		progress = progress * progress * (3f - 2f * progress);
		pivot = Vector3.Zero;
		rotation = Quaternion.Identity;
		translation = Vector3.Zero;
		if (state.Motion is DoorMotion.SlideLeft or DoorMotion.SlideRight)
		{
			float sign = state.Motion == DoorMotion.SlideLeft ? -1 : 1;
			// Slides move along X by the panel width plus 0.1, negative for left.
			translation = Vector3.UnitX * ((max.X - min.X + .1f) * sign * progress);
			return;
		}
		bool rightHinge = state.Motion == DoorMotion.HingeRight;
		Vector3 axis;
		if (kind == PanelKind.Wall)
		{
			pivot = new Vector3(rightHinge ? max.X : min.X, min.Y, (min.Z + max.Z) * .5f);
			axis = Vector3.UnitY;
		}
		else
		{
			// Non-wall panels hinge about X at the near or far Z edge, at the given edge height or
			// else the bounds' min or max Y.
			float height = rightHinge ? farEdgeHeight ?? max.Y : nearEdgeHeight ?? min.Y;
			pivot = new Vector3((min.X + max.X) * .5f, height, rightHinge ? max.Z : min.Z);
			axis = Vector3.UnitX;
		}
		// Right hinges and Reverse each flip the swing, and full progress gives ±90°.
		float direction = (rightHinge ? -1f : 1f) * (state.Reverse ? -1f : 1f);
		rotation = Quaternion.CreateFromAxisAngle(axis, direction * MathF.PI * .5f * progress);
	}
}
