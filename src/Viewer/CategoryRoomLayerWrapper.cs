using System;
using layers;
using UnityEngine;

/// <summary>
/// Class CategoryRoomLayerWrapper.
/// Implements <see cref="CategoryLayerWrapper" />
/// Implements <see cref="IComparable{CategoryRoomLayerWrapper}" />
/// </summary>
/// <seealso cref="CategoryLayerWrapper" />
/// <seealso cref="IComparable{CategoryRoomLayerWrapper}" />
public class CategoryRoomLayerWrapper : CategoryLayerWrapper, IComparable<CategoryRoomLayerWrapper>
{
    private float elevation;
    private RoomsLayerElement roomsLayerElement;
    
    /// <summary>
    /// Initializes a new instance of the <see cref="CategoryRoomLayerWrapper"/> class.
    /// </summary>
    /// <param name="link">The link.</param>
    public CategoryRoomLayerWrapper(LayerState link)
        : base(link)
    {
    }

    /// <summary>
    /// Gets or sets the elevation.
    /// </summary>
    /// <value>The elevation.</value>
    public float Elevation
    {
        get
        {
            return this.elevation;
        }

        // Updates the spawned row right away; before Spawn the value is only stored and Spawn
        // applies it.
        set
        {
            this.elevation = value;
            if (this.roomsLayerElement != null)
            {
                roomsLayerElement.SetElevation(this.elevation);
            }            
        }
    }

    /// <summary>
    /// Gets or sets the layer prefab.
    /// </summary>
    /// <value>The layer prefab.</value>
    public RoomsLayerElement LayerPrefab { get; set; }

    /// <summary>
    /// Spawns the specified parent.
    /// </summary>
    /// <param name="parent">The parent.</param>
    /// <param name="position">The position.</param>
    public override void Spawn(Transform parent, float position)
    {
        this.roomsLayerElement = LayerPrefab.Spawn(parent);
        this.roomsLayerElement.Initialize(LayerLink);
        this.roomsLayerElement.VisibilityChange += VisibilityChangeHandler;
        this.roomsLayerElement.OpacityChange += OpacityChangeHandler;

        this.roomsLayerElement.Holder.positionAndSize.y = position;
        // Applies an elevation that may have been set before the row existed.
        this.roomsLayerElement.SetElevation(Elevation);
    }

    /// <summary>
    /// Sorts in descending order of elevation, so higher floors come first: 10 sorts before 3. A
    /// null argument sorts before this object.
    /// </summary>
    public int CompareTo(CategoryRoomLayerWrapper comparePart)
    {
        // A null value means that this object is greater.
        if (comparePart == null)
            return 1;
        else
            return -1 * Elevation.CompareTo(comparePart.Elevation);
    }
}
