/*
 * Side panel that chooses how the scene object tree is grouped (category, level or scene) and
 * which disciplines are filtered, acting directly on the static Scene.vimRoot. Start wires the
 * radio group to set the root's tree type and each discipline item to toggle its flag in the
 * root's DisciplineFilter. On every scene load, Start also mirrors the root's tree type back into
 * the panel and picks a grouping that exists. IsVisible only stores the flag and raises
 * VisibilityWasChanged. Refresh applies the flag to the GameObject and reads tree availability,
 * per-tree activity markers and the discipline selection back from the root.
 */
using System;
using ui.common;
using ui5;
using UnityEngine;
using UnityEngine.UI;
using vim;
using scene;
using EventMessagesBus = ui5.EventMessagesBus;

[RequireComponent(typeof(RectTransform))]
public sealed class ObjectFilterPanelController :
    MonoBehaviour
{
    [NonSerialized]
    private RectTransform holder;

    [Header("Group By")]
    [SerializeField]
    private RadioGroup5 treeTypeGroup;

    [SerializeField]
    private CanvasGroup categoryGroupBlocker;

    [SerializeField]
    private RectTransform categoryIsActiveElement;

    [Space]
    [SerializeField]
    private CanvasGroup levelGroupBlocker;

    [SerializeField]
    private RectTransform levelIsActiveElement;

    [Space]
    [SerializeField]
    private CanvasGroup sceneGroupBlocker;

    [SerializeField]
    private RectTransform sceneIsActiveElement;

    [Header("Discipline filter")]
    [SerializeField]
    private CanvasGroup disciplineGroupBlocker;

    [SerializeField]
    private RadioGroupItem5[] disciplineGroup;


    public float LeftBorderX => IsVisible ? holder.sizeDelta.x : 0f;

    private void Start()
    {
        holder = transform as RectTransform;

        // Radio item ids are cast straight to TreeTypeEnum, so each item's id must equal its enum
        // value.
        treeTypeGroup.OnItemWasClicked += (id) => { ChangeTreeType((TreeTypeEnum) (int) id); };

        foreach (var disciplineGroupElement in disciplineGroup)
            disciplineGroupElement.OnAction += (el) =>
            {
                // Clicks are ignored while no scene root is loaded.
                if (Scene.vimRoot == null)
                    return;

                // The item id is cast to ViewDiscipline, and clicking flips that flag. For
                // example, a filter of {A} becomes {} after clicking A, and {A, B} after clicking
                // B.
                var disciplineItem = (SViewPoint.ViewDiscipline) (int) el.Id;
                var oldFilter = Scene.vimRoot.DisciplineFilter;

                Scene.vimRoot.DisciplineFilter = oldFilter.Has(disciplineItem)
                    ? oldFilter.Remove(disciplineItem)
                    : oldFilter.Add(disciplineItem);
                
                // A forcibly visible scene first has its visibility states reset to Show. In every
                // case the scene visibility then returns to Normal.
                if (Scene.vimRoot.SceneVisibility == SceneVisibilityEnum.ForciblyVisible)
                {
                    Scene.vimRoot.ResetVisibilityStatesImpl(VisGroup.Flags.Show);
                }
                
                Scene.vimRoot.SceneVisibility = SceneVisibilityEnum.Normal;
                
            };


        // After each load, the panel subscribes to the new root's tree-type changes and reapplies
        // the remembered TreeType if that tree exists. Otherwise it falls back to ByCategory, or
        // to None when ByCategory was the missing type. For example, a remembered ByLevel with no
        // level tree becomes ByCategory.
        SceneLoader.Instance.SceneLoaded += () =>
        {
            if (Scene.vimRoot != null)
            {
                Scene.vimRoot.OnTreeTypeWasChanged += () => { TreeType = Scene.vimRoot.TreeType; };

                Scene.vimRoot.TreeType = Scene.vimRoot.DoesObjectTreeExist(TreeType)
                    ? TreeType
                    : ((TreeType == TreeTypeEnum.ByCategory) ? TreeTypeEnum.None : TreeTypeEnum.ByCategory);
            }
        };
    }

    /// <summary>
    /// The TreeType field is not set here. It is assigned only in the OnTreeTypeWasChanged handler
    /// added on scene load.
    /// </summary>
    private void ChangeTreeType(TreeTypeEnum type)
    {
        if (Scene.vimRoot == null)
            return;

        Scene.vimRoot.TreeType = type;
    }

    
    public event Action VisibilityWasChanged;

    public bool IsVisible
    {
        get
        {
            return _isVisible;
        }
        
        set
        {
            // Only stores the value and raises the event when it changes. The GameObject itself is
            // switched in Refresh.
            if (_isVisible == value)
                return;

            _isVisible = value;
            
            VisibilityWasChanged?.Invoke();
        }
    }

    public void Refresh()
    {
        // A hidden panel is deactivated and skips every other update.
        holder.gameObject.SetActive(IsVisible);

        if ( ! IsVisible )
            return;

        // Each grouping option is interactable only when a root exists and has that tree.
        var isCategoryTreeAvail = (Scene.vimRoot != null) && Scene.vimRoot.DoesObjectTreeExist(TreeTypeEnum.ByCategory);
        var isLevelTreeAvail = (Scene.vimRoot != null) && Scene.vimRoot.DoesObjectTreeExist(TreeTypeEnum.ByLevel);
        var isSceneTreeAvail = (Scene.vimRoot != null) && Scene.vimRoot.DoesObjectTreeExist(TreeTypeEnum.ByScene);

        categoryGroupBlocker.interactable = isCategoryTreeAvail;
        levelGroupBlocker.interactable = isLevelTreeAvail;
        sceneGroupBlocker.interactable = isSceneTreeAvail;

        if (Scene.vimRoot != null)
        {
            // For each tree, the activity marker shows when its root flags are not Normal, its
            // child mixing mode is not None, or its color set has children.
            var categoryId = NodeId.CreateRoot(TreeTypeEnum.ByCategory);
            var categoryFlags = Scene.vimRoot.GetFlags(categoryId);
            var categoryMixingMode = Scene.vimRoot.GetChildMixing(categoryId, categoryFlags);

            var levelId = NodeId.CreateRoot(TreeTypeEnum.ByLevel);
            var levelFlags = Scene.vimRoot.GetFlags(levelId);
            var levelMixingMode = Scene.vimRoot.GetChildMixing(levelId, levelFlags);

            var sceneId = NodeId.CreateRoot(TreeTypeEnum.ByScene);
            var sceneFlags = Scene.vimRoot.GetFlags(sceneId);
            var sceneMixingMode = Scene.vimRoot.GetChildMixing(sceneId, sceneFlags);


            var categoryHasNotNormalStates = (Scene.vimRoot.CategoryColors != null) && (Scene.vimRoot.CategoryColors.Children != null) &&
                                             (Scene.vimRoot.CategoryColors.Children.Count > 0);

            var levelHasNotNormalStates = (Scene.vimRoot.LevelColors != null) && (Scene.vimRoot.LevelColors.Children != null) &&
                                          (Scene.vimRoot.LevelColors.Children.Count > 0);

            var sceneHasNotNormalStates = (Scene.vimRoot.SceneColors != null) && (Scene.vimRoot.SceneColors.Children != null) &&
                                          (Scene.vimRoot.SceneColors.Children.Count > 0);


            categoryIsActiveElement.gameObject.SetActive(categoryMixingMode != MixingModeEnum.None ||
                                                         categoryFlags != VisGroup.Flags.Normal ||
                                                         categoryHasNotNormalStates);

            levelIsActiveElement.gameObject.SetActive(levelMixingMode != MixingModeEnum.None ||
                                                      levelFlags != VisGroup.Flags.Normal ||
                                                      levelHasNotNormalStates);

            sceneIsActiveElement.gameObject.SetActive(sceneMixingMode != MixingModeEnum.None ||
                                                      sceneFlags != VisGroup.Flags.Normal ||
                                                      sceneHasNotNormalStates);
        }
        else
        {
            categoryIsActiveElement.gameObject.SetActive(false);
            levelIsActiveElement.gameObject.SetActive(false);
            sceneIsActiveElement.gameObject.SetActive(false);
        }

        var hasEnabledTree = isCategoryTreeAvail || isLevelTreeAvail || isSceneTreeAvail;

        // The discipline filter is usable only with scene format v44 or later and at least one
        // available tree.
        disciplineGroupBlocker.interactable = ((Scene.vimRoot != null) && (Scene.vimRoot.SceneFormatVersion >= SceneFormatVersionEnum.v44)) && hasEnabledTree;

        // The selected radio item follows TreeType through the same numeric cast that the click
        // handler reverses.
        treeTypeGroup.SelectedItemId = (ulong) TreeType;

        // Without a root, every discipline item is set from the None filter.
        var disciplineFilter = (Scene.vimRoot != null) ? Scene.vimRoot.DisciplineFilter : SViewPoint.ViewDiscipline.None;

        foreach (RadioGroupItem5 disciplineGroupElement in disciplineGroup)
            disciplineGroupElement.IsSelected.Value =
                disciplineFilter.Has((SViewPoint.ViewDiscipline) (int) disciplineGroupElement.Id);
    }


    
    private bool _isVisible;

    /// <summary>
    /// Holds the last tree type mirrored from the root, which is reused when choosing the grouping
    /// on the next scene load.
    /// </summary>
    private TreeTypeEnum TreeType;
}
