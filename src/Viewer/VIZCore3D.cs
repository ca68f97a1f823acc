// SceneBuilder2 names the VIZCore3D namespace (alias vib) of the native renderer's bindings; none of
// its types is used, so the namespace is only declared.
namespace VIZCore3D { }
