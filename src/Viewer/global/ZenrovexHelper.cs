using System.Collections.Generic;

/// <summary>
/// The connected document services (common data environments: Box, Forge, Procore) the viewer works
/// with, in the order the gallery lists them; each service's connection adds itself here.
/// </summary>
public static class ZenrovexHelper
{
    public static readonly List<NN<IZenrovex>> CDEs = new List<NN<IZenrovex>>();
}
