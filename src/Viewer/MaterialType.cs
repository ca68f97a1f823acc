/// <summary>
/// The kind of a viewer material, read from its shader (Material.getMaterialType); each name is the
/// shader's. The 2-layer kinds are the opaque materials that can take a reflection layer.
/// </summary>
public enum MaterialType
{
    Unknown,
    _Opaque,
    _OpaqueTexture,
    _Opaque2Layers,
    _Opaque2LayersTexture,
    _Cutout,
    _Transparent,
    _TransparentTexture,
    _Water,
    _Billboard,
}
