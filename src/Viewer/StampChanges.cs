/*
 * Stamp edits: an optional position and a size, each with its own changed flag.
 */
using UnityEngine;

public struct StampChanges
{
    public Vector2? position;
    public float size;
    public bool positionChanged;
    public bool sizeChanged;
}
