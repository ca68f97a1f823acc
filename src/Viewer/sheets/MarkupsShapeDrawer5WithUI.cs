using System.Collections.Generic;
using markup;
using UnityEngine;

/// <summary>
/// A shape drawer whose markups can be edited: it gives them the UI they need (selection lines,
/// handles, snap marks, made from prefabs under the selection container) and draws their selection.
/// </summary>
public abstract class MarkupsShapeDrawer5WithUI<T> : MarkupShapeDrawer5Base<T> where T : class, IEditableMarkup
{
    [SerializeField] protected RectTransform selectionContainer;
    [SerializeField] protected SelectionLine5 linePrefab;
    [SerializeField] protected SelectionHandle5 handlePrefab;
    [SerializeField] protected Snap5 snapPrefab;
    [SerializeField] protected SnappingSheetHandle5 rulerSnapPrefab;

    /// <summary>The sheet's width in points (markups keep their sizes in points).</summary>
    protected float widthPoints = 1000;

    UIData auxData;

    /// <summary>What the markups of this drawer use to show their editing UI.</summary>
    class UIData : IUIData
    {
        readonly MarkupsShapeDrawer5WithUI<T> owner;

        public UIData(MarkupsShapeDrawer5WithUI<T> owner)
        {
            this.owner = owner;
        }

        public Vector2 initialImgSize { get { return owner.currentImageRect.size; } }
        public float initialWidthPoints { get { return owner.widthPoints; } }

        public ISelectionLine SpawnLine() { return owner.Spawn(owner.linePrefab); }
        public ISelectionHandle SpawnHandle() { return owner.Spawn(owner.handlePrefab); }
        public ISnap SpawnSnap() { return owner.Spawn(owner.snapPrefab); }
        public SnappingSheetHandle5 SpawnRulerSnap() { return owner.Spawn(owner.rulerSnapPrefab); }
    }

    P Spawn<P>(P prefab) where P : MonoBehaviour
    {
        if (prefab == null)
            return null;
        var parent = selectionContainer != null ? (Transform)selectionContainer : transform;
        return Instantiate(prefab, parent);
    }

    protected IUIData GetAuxData()
    {
        return auxData ?? (auxData = new UIData(this));
    }

    /// <summary>Draws again the selection of the markups whose selection changed.</summary>
    protected void DrawSelection(IList<T> list)
    {
        foreach (var m in list)
        {
            if (m == null || !m.selectionChanged)
                continue;
            m.DrawSelection();
            m.selectionChanged = false;
        }
    }
}
