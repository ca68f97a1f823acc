using System;
using UnityEngine;

/// <summary>
/// An entry of the layers / rooms list: a layer (level) or an object under it. The list keeps the
/// entries and spawns a row view only for the entries on screen.
/// </summary>
public interface CategoryItem
{
    int Discipline { get; }
    string Title { get; }
    bool IsLayer { get; }
    /// <summary>The layer the entry belongs to; null for layers and top-level objects.</summary>
    CategoryItem Parent { get; }
    Guid ID { get; }
    /// <summary>The layer id for layers, -1 for objects.</summary>
    int CategoryID { get; }

    void Spawn(Transform parent, float position);
    void Spawn(Transform parent, float position, bool isSelected);
}
