using System;
using System.Collections.Generic;
using UnityEngine;

namespace Secret;

/// <summary>
/// Runtime adapter for the panel motion generator. It moves a prefab's local
/// child transforms and physical colliders around the edge axis.
/// </summary>
internal sealed class PanelRig : IDisposable
{
    /// <summary>
    /// Root of the piece; its direct children and the collider copies added under it are what move.
    /// </summary>
    private readonly Transform root;
    private readonly WearNTear wear;
    /// <summary>
    /// Each moving transform with its rest local pose; Apply poses parts relative to these values,
    /// and progress 0 restores them exactly.
    /// </summary>
    private readonly List<(Transform Target, Vector3 Position, Quaternion Rotation)> parts = [];
    /// <summary>
    /// Solid colliders on the root itself, each paired with a movable copy and its original enabled
    /// flag, so Dispose can re-enable exactly what was enabled before.
    /// </summary>
    private readonly List<(Collider Original, Collider Copy, bool OriginalWasEnabled)> rootColliders = [];
    /// <summary>
    /// Mean local y of collider corners lying on the min-z face; for example, corners there at y 0,
    /// 0, 2, 2 give 1.
    /// </summary>
    private readonly float nearEdgeHeight;
    /// <summary>
    /// Mean local y of collider corners lying on the max-z face, computed the same way as
    /// nearEdgeHeight.
    /// </summary>
    private readonly float farEdgeHeight;
    /// <summary>
    /// Created only for stacked stone; cleared in Dispose.
    /// </summary>
    private StoneStack? stack;

    internal bool StackedStone { get; }
    /// <summary>
    /// Root-local box around every solid collider corner, widened to also cover the raised copy
    /// when stacked stone is used.
    /// </summary>
    internal Bounds Bounds { get; private set; }

    internal PanelRig(Transform root, bool stackedStone = false, bool checkClearance = false)
    {
        this.root = root;
        StackedStone = stackedStone;
        wear = root.GetComponent<WearNTear>();

        Collider[] colliders = root.GetComponentsInChildren<Collider>(true);
        // Layout checks run before anything is changed: a WearNTear is required, the root must
        // carry no Renderer, the hierarchy must hold no Rigidbody and exactly one ZNetView.
        if (!wear || root.GetComponent<Renderer>() || root.GetComponentsInChildren<Rigidbody>(true).Length != 0 ||
            root.GetComponentsInChildren<ZNetView>(true).Length != 1)
        {
            throw new InvalidOperationException("This piece has an unsupported component layout.");
        }

        bool first = true;
        List<Vector3> panelVertices = [];
        Bounds bounds = default;
        // Scans root and child colliders, including inactive ones, so an unsupported collider type
        // anywhere aborts before any copies exist.
        foreach (Collider collider in colliders)
        {
            if (collider.isTrigger)
            {
                continue;
            }
            Bounds local = collider switch
            {
                BoxCollider box => new Bounds(box.center, box.size),
                MeshCollider mesh when mesh.sharedMesh != null => mesh.sharedMesh.bounds,
                _ => throw new InvalidOperationException("Only box and mesh panel colliders are supported."),
            };
            // Bits 0, 1 and 2 of i pick the x, y and z sign of each box corner; i = 5 (binary 101)
            // gives (+1, -1, +1).
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                // Collider-local corner to world space and back into root space, so rotated or
                // scaled children are measured in one frame.
                Vector3 point = root.InverseTransformPoint(collider.transform.TransformPoint(corner));
                panelVertices.Add(point);
                if (first) { bounds = new Bounds(point, Vector3.zero); first = false; }
                else bounds.Encapsulate(point);
            }
        }
        // Still true here only when every collider was a trigger or none existed.
        if (first)
        {
            throw new InvalidOperationException("This piece has no solid panel geometry.");
        }
        Bounds = bounds;
        // Clearance is tested before any collider is copied, so a blocked space leaves the piece
        // untouched.
        if (stackedStone && checkClearance) CheckUpperClearance(root, bounds);

        float nearHeightTotal = 0f, farHeightTotal = 0f;
        int nearCount = 0, farCount = 0;
        foreach (Vector3 point in panelVertices)
        {
            // Faces are matched within 0.01; because bounds.min.z and bounds.max.z come from these
            // same points, each count is at least one and the divisions below are safe.
            if (Mathf.Abs(point.z - bounds.min.z) < 0.01f) { nearHeightTotal += point.y; nearCount++; }
            if (Mathf.Abs(point.z - bounds.max.z) < 0.01f) { farHeightTotal += point.y; farCount++; }
        }
        nearEdgeHeight = nearHeightTotal / nearCount;
        farEdgeHeight = farHeightTotal / farCount;

        // Only direct children are candidates; a child whose subtree has no renderer or collider
        // stays put.
        foreach (Transform child in root)
        {
            if (child.GetComponentsInChildren<Renderer>(true).Length == 0 &&
                child.GetComponentsInChildren<Collider>(true).Length == 0)
            {
                continue;
            }
            foreach (Transform descendant in child.GetComponentsInChildren<Transform>(true))
            {
                if (descendant.CompareTag("snappoint"))
                {
                    throw new InvalidOperationException("This piece mixes snap points with moving geometry.");
                }
            }
            parts.Add((child, child.localPosition, child.localRotation));
        }

        try
        {
            // Only colliders on the root object itself are copied, since the root cannot move;
            // each solid one gets a child copy that Apply can move, and the original is disabled.
            foreach (Collider collider in root.GetComponents<Collider>())
            {
                if (collider.isTrigger)
                {
                    continue;
                }
                GameObject copy = new("Secret_Collider")
                {
                    layer = root.gameObject.layer,
                };
                // Keeping local identity places the copy exactly where the root's collider sat in
                // root space.
                copy.transform.SetParent(root, false);
                Collider replacement;
                if (collider is BoxCollider box)
                {
                    BoxCollider boxCopy = copy.AddComponent<BoxCollider>();
                    boxCopy.center = box.center;
                    boxCopy.size = box.size;
                    replacement = boxCopy;
                }
                else
                {
                    // The corner scan already threw for any other collider type and for meshes
                    // without a shared mesh, so a non-box collider here is a MeshCollider with a
                    // mesh.
                    MeshCollider mesh = (MeshCollider)collider;
                    MeshCollider meshCopy = copy.AddComponent<MeshCollider>();
                    meshCopy.sharedMesh = mesh.sharedMesh;
                    meshCopy.convex = mesh.convex;
                    replacement = meshCopy;
                }
                replacement.sharedMaterial = collider.sharedMaterial;
                replacement.contactOffset = collider.contactOffset;
                replacement.enabled = collider.enabled;
                rootColliders.Add((collider, replacement, collider.enabled));
                collider.enabled = false;
                // The copy rests at the root origin with no rotation, matching how it was
                // parented.
                parts.Add((copy.transform, Vector3.zero, Quaternion.identity));
            }

            if (stackedStone)
            {
                // Every part registered so far, collider copies included, is handed to the stack
                // as its lower layer.
                List<Transform> lower = [];
                foreach (var part in parts)
                {
                    lower.Add(part.Target);
                }
                stack = new StoneStack(root, lower);
                parts.Add((stack.Upper, stack.Upper.localPosition, Quaternion.identity));
                // Bounds grows by a copy of the lower box shifted by the upper part's offset.
                Bounds stackBounds = bounds;
                stackBounds.center += stack.Upper.localPosition;
                bounds.Encapsulate(stackBounds);
                Bounds = bounds;
            }

            // Transforms are flushed to physics before SetupColliders reads the new collider set.
            Physics.SyncTransforms();
            GameAccess.SetupColliders(wear);
        }
        catch
        {
            // Undoes any collider copies and stack already made, then rethrows the original
            // exception.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Probes a box one upper offset above the lower bounds, shrunk by 0.025 per half-axis with a
    /// 0.01 floor; lower extents (1, 1, 0.1) at unit scale give half extents (0.975, 0.975, 0.075).
    /// </summary>
    private static void CheckUpperClearance(Transform root, Bounds lower)
    {
        System.Numerics.Vector3 offset = StoneStackLayout.UpperOffset;
        Vector3 upperOffset = new(offset.X, offset.Y, offset.Z);
        Vector3 center = root.TransformPoint(lower.center + upperOffset);
        Vector3 scale = root.lossyScale;
        // Absolute scale keeps half extents positive on mirrored pieces.
        scale = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
        Vector3 halfExtents = Vector3.Max(Vector3.Scale(lower.extents, scale) - Vector3.one * 0.025f,
            Vector3.one * 0.01f);
        Physics.SyncTransforms();
        foreach (Collider collider in Physics.OverlapBox(center, halfExtents, root.rotation,
            Physics.AllLayers, QueryTriggerInteraction.Ignore))
        {
            // Colliders under this root and those on the "ghost" layer do not count as blocking.
            if (!collider.transform.IsChildOf(root) && collider.gameObject.layer != LayerMask.NameToLayer("ghost"))
            {
                throw new InvalidOperationException("Clear the space above this wall before adding its 2x2 secret hinge.");
            }
        }
    }

    internal void SyncVisuals() => stack?.SyncVisuals();

    /// <summary>
    /// At progress 0 parts snap back to their stored rest pose; otherwise PanelMotion.Evaluate
    /// turns bounds, edge heights, kind, state and progress into a hinge origin, a rotation and a
    /// translation.
    /// </summary>
    internal void Apply(PanelKind kind, DoorState state, float progress)
    {
        if (progress == 0f)
        {
            foreach (var part in parts)
            {
                if (part.Target) { part.Target.localPosition = part.Position; part.Target.localRotation = part.Rotation; }
            }
            return;
        }
        PanelMotion.Evaluate(ToNumerics(Bounds.min), ToNumerics(Bounds.max), kind, state, progress,
            out System.Numerics.Vector3 origin, out System.Numerics.Quaternion rotation, out System.Numerics.Vector3 translation,
            nearEdgeHeight, farEdgeHeight);
        Quaternion unityRotation = new(rotation.X, rotation.Y, rotation.Z, rotation.W);
        Vector3 unityOrigin = new(origin.X, origin.Y, origin.Z), unityTranslation = new(translation.X, translation.Y, translation.Z);
        foreach (var part in parts)
        {
            if (!part.Target) continue;
            // Each part rotates about the hinge origin and is then offset by the translation.
            part.Target.localPosition = unityOrigin + unityRotation * (part.Position - unityOrigin) + unityTranslation;
            // The rotation is applied on top of each part's rest rotation.
            part.Target.localRotation = unityRotation * part.Rotation;
        }
    }

    /// <summary>
    /// Returns true at the first enabled, non-trigger panel collider whose world bounds overlap a
    /// collider that PanelCollision.Blocks rejects; inactive objects are not searched.
    /// </summary>
    internal bool ContainsCharacter()
    {
        foreach (Collider panelCollider in root.GetComponentsInChildren<Collider>())
        {
            if (!panelCollider.enabled || panelCollider.isTrigger)
            {
                continue;
            }
            Bounds b = panelCollider.bounds;
            // A flat panel has zero thickness on one axis, so extents are clamped to 0.01 to keep
            // the query box non-degenerate.
            Vector3 halfExtents = Vector3.Max(b.extents, Vector3.one * 0.01f);
            foreach (Collider candidate in Physics.OverlapBox(b.center, halfExtents, Quaternion.identity,
                Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                if (PanelCollision.Blocks(panelCollider, candidate))
                {
                    return true;
                }
            }
        }
        return false;
    }

    internal static System.Numerics.Vector3 ToNumerics(Vector3 value) => new(value.x, value.y, value.z);

    public void Dispose()
    {
        // Progress 0 takes the rest-pose branch, so kind and state are ignored here.
        Apply(PanelKind.Wall, default, 0f);
        stack?.Dispose();
        stack = null;
        foreach (var pair in rootColliders)
        {
            // The original's enabled state is restored before its copy is removed.
            if (pair.Original) pair.Original.enabled = pair.OriginalWasEnabled;
            if (pair.Copy)
            {
                pair.Copy.enabled = false;
                StoneStack.RemoveTemporary(pair.Copy.gameObject);
            }
        }
        // With both lists empty, another Dispose call moves nothing and leaves the colliders
        // alone.
        rootColliders.Clear();
        parts.Clear();
        if (wear)
        {
            // Re-registers colliders so WearNTear sees the originals again.
            GameAccess.SetupColliders(wear);
        }
    }
}
