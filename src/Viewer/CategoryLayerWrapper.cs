using System;
using UnityEngine;

using layers;

/// <summary>
/// Class CategoryLayerWrapper.
/// Implements <see cref="CategoryItem" />
/// </summary>
/// <seealso cref="CategoryItem" />
public class CategoryLayerWrapper : CategoryItem
{
    /// <summary>
    /// Gets the discipline.
    /// </summary>
    /// <value>The discipline.</value>
    public int Discipline { get; set; }

    /// <summary>
    /// Gets the title.
    /// </summary>
    /// <value>The title.</value>
    public string Title { get; private set; }

    /// <summary>
    /// Gets a value indicating whether this instance is layer.
    /// </summary>
    /// <value><c>true</c> if this instance is layer; otherwise, <c>false</c>.</value>
    public bool IsLayer { get; private set; }

    /// <summary>
    /// Gets the parent.
    /// </summary>
    /// <value>The parent.</value>
    public CategoryItem Parent { get; private set; }

    /// <summary>
    /// Gets or sets the layer prefab.
    /// </summary>
    /// <value>The layer prefab.</value>
    public LayerElement LayerPrefab { get; set; }

    /// <summary>
    /// Gets the identifier.
    /// </summary>
    /// <value>The identifier.</value>
    public Guid ID { get; private set; }

    /// <summary>
    /// Gets the identifier.
    /// </summary>
    /// <value>The identifier.</value>
    public int CategoryID { get; private set; }

    /// <summary>
    /// Gets the layer link.
    /// </summary>
    /// <value>The layer link.</value>
    public LayerState LayerLink { get; private set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="CategoryLayerWrapper"/> class.
    /// </summary>
    /// <param name="link">The link.</param>
    public CategoryLayerWrapper(LayerState link)
    {
        // Layers are top-level entries; Parent is always null.
        this.Parent = null;
        this.LayerLink = link;
        this.ID = Guid.NewGuid();
        // CategoryID holds the layer id, while item entries use -1.
        this.CategoryID = link.Id;
        this.IsLayer = true;
        this.Title = link.Title;
    }

    /// <summary>
    /// Spawns the specified parent.
    /// </summary>
    /// <param name="parent">The parent.</param>
    /// <param name="position">The position.</param>
    public virtual void Spawn(Transform parent, float position)
    {
        // LayerPrefab must be assigned before Spawn or this throws.
        LayerElement el = LayerPrefab.Spawn(parent);
        el.Initialize(LayerLink);

        // Both handlers are empty, so visibility and opacity changes have no effect here.
        el.VisibilityChange += VisibilityChangeHandler;
        el.OpacityChange += OpacityChangeHandler;

        el.Holder.positionAndSize.y = position;
    }

    /// <summary>
    /// isSelected is ignored for layers.
    /// </summary>
    public void Spawn(Transform parent, float position, bool isSelected)
    {
        Spawn(parent, position);
    }

    /// <summary>
    /// Visibilities the change handler.
    /// </summary>
    /// <param name="sender">The sender.</param>
    protected void VisibilityChangeHandler(LayerElement sender)
    {
    }

    /// <summary>
    /// Opacities the change handler.
    /// </summary>
    /// <param name="sender">The sender.</param>
    protected void OpacityChangeHandler(LayerElement sender)
    {
    }
}
