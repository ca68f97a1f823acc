using System;
using System.Collections.Generic;
using amazon.lib;

/// <summary>
/// The connected document services (common data environments: Box, Forge, Procore) the viewer works
/// with, in the order the gallery lists them; each service's connection adds itself here.
/// </summary>
public static class ZenrovexHelper
{
    public static readonly List<NN<IZenrovex>> CDEs = new List<NN<IZenrovex>>();

    static ZenrovexHelper()
    {
        follow(new BoxZenrovex(), Box.IsLoggedIn, h => Box.OnLoggedIn += h, h => Box.OnLoggedOut += h);
        follow(new ForgeZenrovex(), Forge.IsLoggedIn, h => Forge.OnLoggedIn += h, h => Forge.OnLoggedOut += h);
        follow(new ProcoreZenrovex(), Procore.IsLoggedIn, h => Procore.OnLoggedIn += h, h => Procore.OnLoggedOut += h);
    }

    /// <summary>The service is among the connected ones while its account is logged in.</summary>
    static void follow(IZenrovex cde, bool loggedIn, Action<Action> onLoggedIn, Action<Action> onLoggedOut)
    {
        var item = NN<IZenrovex>.TryCreate(cde).Value;
        onLoggedIn(() => CDEs.Add(item));
        onLoggedOut(() => CDEs.Remove(item));
        if (loggedIn)
            CDEs.Add(item);
    }
}
