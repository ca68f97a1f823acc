/*
 * A row in the scene object tree that adds a catalog button and a color button to the base node
 * view. Refresh runs the base refresh first. For SceneNode rows it then sets the catalog button's
 * visibility and toggle state, and the color swatch, from the Controller cast to
 * SceneObjectTreeController. Start wires both buttons to events that first call FocusCollection
 * and then pass the bound Node. Release clears every subscriber of those events.
 */
using System;
using scene;
using scene.primitives;
using ui.common;
using ui.components.sitemap.nodeView;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public sealed class CatalogSceneNodeView : SceneNodeView
{
    
    [Header("Catalog")]
    [SerializeField]
    private Button catalogElement;

    [SerializeField]
    private SpriteToggle5 catalogToggle;

    
    [Header("Color")]
    [SerializeField]
    private Button chooseColorElement;

    [SerializeField]
    private Image colorElement;

    [Space]
    [SerializeField]
    private Sprite noneColorSprite;

    [SerializeField]
    private Sprite fillColorSprite;

    [SerializeField]
    private Sprite resetColorSprite;

    
    public event Action<INode> OnChooseColorWasClicked;

    /// <summary>
    /// Raised by chooseColorElement's click listener, which is added in Start. It calls
    /// FocusCollection before handlers receive the node currently bound to this row.
    /// </summary>
    private void FireChooseColorWasClicked()
    {
        FocusCollection();
        OnChooseColorWasClicked?.Invoke(Node);
    }

    
    
    public event Action<INode> OnExpandElementWasClicked;

    /// <summary>
    /// Raised by catalogElement's click listener, with the same order as the color click: focus the
    /// collection first, then pass the bound Node.
    /// </summary>
    private void FireExpandElementWasClickedWasClicked()
    {
        FocusCollection();
        OnExpandElementWasClicked?.Invoke(Node);
    }

    
    

    /// <summary>
    /// Returns false only when base.Refresh does, and then skips the catalog and color updates. A
    /// node that is not a SceneNode still returns true but leaves both elements as they were.
    /// </summary>
    public override bool Refresh(INode node)
    {
        if (!base.Refresh(node))
            return false;

        var sceneNode = node as SceneNode;

        if (sceneNode == null)
            return true;

        RefreshCatalogElement(sceneNode);
        RefreshColorElement(sceneNode);

        return true;
    }

    private void RefreshCatalogElement(SceneNode node)
    {
        // Requires Controller to be a SceneObjectTreeController, because the cast result is used
        // below without a check.
        var tempController = Controller as SceneObjectTreeController;

        // The button shows only for a node that is not in the quick access panel, has a parent,
        // and is neither a Scene nor a Level. For example, a Category under a parent and outside
        // the panel shows it, while any node with no parent hides it.
        var aenabled = !tempController.IsNodeInQuickAccessPanel(node) && (node.Parent != null) && 
                       ((node.Id.NodeType != NodeTypeEnum.Scene) && 
                        (node.Id.NodeType != NodeTypeEnum.Level));
        catalogElement.gameObject.SetActive(aenabled);
        
        // The toggle follows the controller's opened state even when the button itself is hidden.
        if (tempController.IsNodeOpened(node))
        {
            catalogToggle.On();
            return;
        }

        catalogToggle.Off();
    }

    private void RefreshColorElement(SceneNode node)
    {

        // Family nodes hide the color button. Category nodes hide it when they belong to a scene
        // or level (SceneId or LevelId not -1) and show it only when both are -1. Every other type
        // shows it.
        switch (node.Id.NodeType)
        {
            case NodeTypeEnum.Family:
                chooseColorElement.gameObject.SetActive(false);
                break;

            case NodeTypeEnum.Category:
                if ((node.Id.SceneId != -1) || (node.Id.LevelId != -1))
                {
                    chooseColorElement.gameObject.SetActive(false);
                    return;
                }
                else
                {
                    chooseColorElement.gameObject.SetActive(true);

                    // In this branch NodeType is Category, so the swatch comes from the
                    // controller's color for the node.
                    switch (node.Id.NodeType)
                    {
                        case NodeTypeEnum.Root:
                            colorElement.sprite = resetColorSprite;
                            colorElement.color = Color.white;
                            break;

                        default:
                            var color = (Controller as SceneObjectTreeController).GetColor(node);

                            if (color.Equals(NodeColor.ColorNone))
                            {
                                colorElement.sprite = noneColorSprite;
                                colorElement.color = ColorsDef.wb_def;
                            }
                            else
                            {
                                colorElement.sprite = fillColorSprite;
                                colorElement.color = color;
                            }

                            break;
                    }

                    break;
                }

            default:
                chooseColorElement.gameObject.SetActive(true);

                switch (node.Id.NodeType)
                {
                    // A Root node shows the reset sprite in white instead of a stored color.
                    case NodeTypeEnum.Root:
                        colorElement.sprite = resetColorSprite;
                        colorElement.color = Color.white;
                        break;

                    default:
                        var color = (Controller as SceneObjectTreeController).GetColor(node);

                        // NodeColor.ColorNone shows the empty sprite tinted with ColorsDef.wb_def.
                        // Any other value shows the fill sprite tinted with that color.
                        if (color.Equals(NodeColor.ColorNone))
                        {
                            colorElement.sprite = noneColorSprite;
                            colorElement.color = ColorsDef.wb_def;
                        }
                        else
                        {
                            colorElement.sprite = fillColorSprite;
                            colorElement.color = color;
                        }

                        break;
                }

                break;
        }
    }

    
    

    protected override void Start()
    {
        // Button listeners are attached after the base setup, so the Fire methods are reached only
        // from this point on.
        base.Start();

        catalogElement.onClick.AddListener(FireExpandElementWasClickedWasClicked);
        chooseColorElement.onClick.AddListener(FireChooseColorWasClicked);
    }

    
    // ReSharper disable once InconsistentNaming

    public override void Release()
    {
        base.Release();

        // Dropping every subscriber means a released row no longer forwards clicks to the handlers
        // it had before.
        OnExpandElementWasClicked = null;
        OnChooseColorWasClicked = null;
    }
}
