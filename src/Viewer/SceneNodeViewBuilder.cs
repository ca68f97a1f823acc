/*
 * Creates tree row views by node type. Root, Family, Category, Level and Scene nodes get catalog
 * rows, and Object and Room nodes get leaf rows, both from prefabs prepared in Start.
 */
using vim;
using scene;
using UnityEngine;
using ui5;

public sealed class SceneNodeViewBuilder : NodeViewBuilder
{
    [SerializeField] private LeafSceneNodeView leafPrefab;
    [SerializeField] private CatalogSceneNodeView catalogPrefab;

    protected override void Start()
    {
        leafPrefab.CreatePool();
        catalogPrefab.CreatePool();
    }

    public override NodeView Build(int viewId)
    {
        switch ((NodeTypeEnum)viewId)
        {
            case NodeTypeEnum.Root: 
            case NodeTypeEnum.Family:
            case NodeTypeEnum.Category:
            case NodeTypeEnum.Level:
            case NodeTypeEnum.Scene:
                return catalogPrefab.Spawn();
            case NodeTypeEnum.Object:
            case NodeTypeEnum.Room:
                return leafPrefab.Spawn();
        }
        // Any other node type gets no view.
        return null;
    }
}
