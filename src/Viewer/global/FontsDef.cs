using UnityEngine;

/// <summary>
/// The viewer's fonts (the Roboto family, from Resources/Fonts; the engine's default font where an art
/// file is missing) and text sizes.
/// </summary>
public static class FontsDef
{
    public const int FontSize13 = 13;
    public const int FontSize14 = 14;

    public static Font RobotoLight { get { return load("Roboto-Light"); } }
    public static Font RobotoRegular { get { return load("Roboto-Regular"); } }
    public static Font RobotoMedium { get { return load("Roboto-Medium"); } }
    public static Font RobotoBold { get { return load("Roboto-Bold"); } }
    public static Font RobotoBlack { get { return load("Roboto-Black"); } }

    static readonly System.Collections.Generic.Dictionary<string, Font> loaded = new System.Collections.Generic.Dictionary<string, Font>();

    static Font load(string name)
    {
        Font font;
        if (!loaded.TryGetValue(name, out font))
            loaded[name] = font = Resources.Load<Font>("Fonts/" + name) ?? new Font(name);
        return font;
    }
}
