/*
 * Lists the shader kinds that material building chooses between. Members take numbers from 0 in
 * declaration order, so inserting or reordering members changes the number of every later one.
 */
namespace ralveto
{
    /// <summary>The viewer's shaders that MaterialBuilder builds materials from.</summary>
    public enum ShaderType
    {
        /// <summary>
        /// Default is the first member and so has value 0, which means an unassigned ShaderType
        /// field or default(ShaderType) reads as Default.
        /// </summary>
        Default,
        Diffuse,
        Specular,
        BumpedSpecular,
        Phong,
        AlphaTest,
        Transparent,
        TransparecySpecular,
        TransparecySpecularWithReflection,
        FullLightmappedSpecular,
        FullLightmappedBumpedSpecular,
        AmbientedSpecular,
        AmbientedBumpedSpecular,
        SelfIluminated,
        Water,
        Skybox,
        PointCloud,
        Backlighter,
        ClashOpaque,
        ClashTransparent,
        Billboard,
        Billboard16,
        BillboardFixScale,
        BillboardScreenSpace,
        _Opaque2Layers,
        _Opaque2LayersReflection,
    }
}
