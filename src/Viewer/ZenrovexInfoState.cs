/// <summary>What the gallery item info panel shows: nothing, an item being loaded, or a loaded item.</summary>
public enum ZenrovexInfoState
{
    Hidden,
    Loading,
    Shown,
}
