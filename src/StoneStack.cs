using System;
using System.Collections.Generic;
using UnityEngine;

namespace Secret;

internal static class StoneStackLayout
{
    /// <summary>
    /// The upper section of a 2x2 stone door sits one wall height (1 m) straight above the lower
    /// one, the same point the ward check above the wall uses.
    /// </summary>
    internal static readonly System.Numerics.Vector3 UpperOffset = new(0f, 1f, 0f);
}

/// <summary>
/// The upper section of a 2x2 stone door: a child of the piece holding copies of the lower parts,
/// which moves with the panel and follows the lower parts' active state.
/// </summary>
internal sealed class StoneStack : IDisposable
{
    private readonly List<(GameObject Source, GameObject Copy)> copies = [];

    internal Transform Upper { get; }

    internal StoneStack(Transform root, List<Transform> lowerParts)
    {
        GameObject upper = new("Upper")
        {
            layer = root.gameObject.layer,
        };
        Upper = upper.transform;
        Upper.SetParent(root, false);
        Upper.localPosition = new Vector3(StoneStackLayout.UpperOffset.X, StoneStackLayout.UpperOffset.Y,
            StoneStackLayout.UpperOffset.Z);
        foreach (Transform part in lowerParts)
        {
            // Instantiating under the upper section keeps each copy's local pose.
            copies.Add((part.gameObject, UnityEngine.Object.Instantiate(part.gameObject, Upper)));
        }
    }

    internal void SyncVisuals()
    {
        foreach (var pair in copies)
        {
            if (pair.Source && pair.Copy && pair.Copy.activeSelf != pair.Source.activeSelf)
            {
                pair.Copy.SetActive(pair.Source.activeSelf);
            }
        }
    }

    public void Dispose()
    {
        copies.Clear();
        if (Upper)
        {
            RemoveTemporary(Upper.gameObject);
        }
    }

    /// <summary>
    /// Takes a runtime object out of the scene at once: it is deactivated and unparented before
    /// the engine destroys it.
    /// </summary>
    internal static void RemoveTemporary(GameObject temporary)
    {
        temporary.SetActive(false);
        temporary.transform.SetParent(null, false);
        UnityEngine.Object.Destroy(temporary);
    }
}
