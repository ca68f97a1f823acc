using System;

/// <summary>What a viewpoint changes in the scene (a combination); the viewpoint list filters by it.</summary>
[Flags]
public enum SceneChangeTypeEnum
{
    None = 0,
    Visibility = 1,
    ColorCoding = 2,
    SectionCut = 4,
    Sheet = 8,
    All = Visibility | ColorCoding | SectionCut | Sheet,
    /// <summary>Not yet worked out (outside every combination of the others).</summary>
    Unknown = 0x10000000,
}

/// <summary>The kinds of node in the document (viewpoint) tree.</summary>
public enum DocumentNodeTypeEnum
{
    Unknown,
    Root,
    Catalog,
    FakeCatalog,
    ViewpointFolder,
    Collection,
    Item,
}
