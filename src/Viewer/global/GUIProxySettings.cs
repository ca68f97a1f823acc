/*
 * Keeps the proxy settings in PlayerPrefs under six keys and copies each saved set into
 * amazon.lib.Web.ProxySettings, so web requests use it without a restart. Show fills the fields
 * from the stored values and seeds useProxy. Close reads the fields back and then raises finish;
 * Close itself leaves the panel's visibility unchanged, and only Hide turns the panel off.
 */
using System;
using iGUI;
using UnityEngine;

/// <summary>
/// The proxy panel of the sign-in screen: whether web requests go through a proxy, its host, port and
/// credentials. The settings are kept in PlayerPrefs and given to the cloud code's web access
/// (SetLoadSaveImplementation loads them at start-up); OK saves the entered ones, both buttons close the
/// panel and tell finish.
/// </summary>
public sealed class GUIProxySettings : MonoBehaviour
{
    /// <summary>
    /// These key names locate settings already stored on the machine, so renaming one makes its
    /// stored value unreachable and it falls back to Load's default.
    /// </summary>
    const string keyOn = "proxy.on", keyHost = "proxy.host", keyPort = "proxy.port", keyUser = "proxy.user", keyPassword = "proxy.password", keyBypass = "proxy.bypassOnLocal";

    [SerializeField] private iGUIElement useProxyElement;
    [SerializeField] private iGUITextfield hostElement;
    [SerializeField] private iGUITextfield portElement;
    [SerializeField] private iGUITextfield userElement;
    [SerializeField] private iGUIPasswordField passwordElement;
    [SerializeField] private iGUIElement okElement;
    [SerializeField] private iGUIElement cancelElement;

    /// <summary>
    /// Flipped on each click of useProxyElement and seeded by Show from the stored IsOn; Close
    /// saves it as IsOn.
    /// </summary>
    bool useProxy;

    public event Action finish;

    public bool IsVisible { get; private set; }

    /// <summary>Gives the cloud code's web access the proxy settings kept in PlayerPrefs.</summary>
    public static void SetLoadSaveImplementation()
    {
        amazon.lib.Web.ProxySettings = Load();
    }

    public static ralveto.Utils.ProxySetting Load()
    {
        // Missing keys give proxy off, empty host and credentials, port 0, and bypass-on-local
        // true, since its default is 1.
        return new ralveto.Utils.ProxySetting
        {
            IsOn = PlayerPrefs.GetInt(keyOn, 0) != 0,
            host = PlayerPrefs.GetString(keyHost, string.Empty),
            port = PlayerPrefs.GetInt(keyPort, 0),
            UserName = PlayerPrefs.GetString(keyUser, string.Empty),
            Password = PlayerPrefs.GetString(keyPassword, string.Empty),
            BypassOnLocal = PlayerPrefs.GetInt(keyBypass, 1) != 0,
        };
    }

    public static void Save(ralveto.Utils.ProxySetting settings)
    {
        PlayerPrefs.SetInt(keyOn, settings.IsOn ? 1 : 0);
        PlayerPrefs.SetString(keyHost, settings.host ?? string.Empty);
        PlayerPrefs.SetInt(keyPort, settings.port);
        PlayerPrefs.SetString(keyUser, settings.UserName ?? string.Empty);
        PlayerPrefs.SetString(keyPassword, settings.Password ?? string.Empty);
        PlayerPrefs.SetInt(keyBypass, settings.BypassOnLocal ? 1 : 0);
        // Writes the preferences out now rather than waiting for the application to quit.
        PlayerPrefs.Save();
        amazon.lib.Web.ProxySettings = settings;
    }

    void Awake()
    {
        if (useProxyElement != null)
            useProxyElement.clickCallback += e => useProxy = !useProxy;
        if (okElement != null)
            okElement.clickCallback += e => Close(true);
        if (cancelElement != null)
            cancelElement.clickCallback += e => Close(false);
    }

    public void Show()
    {
        var settings = Load();
        useProxy = settings.IsOn;
        if (hostElement != null) hostElement.value = settings.host;
        // A stored port of 0 shows as an empty field; Close then parses the empty text back to 0,
        // so the value round-trips.
        if (portElement != null) portElement.value = settings.port > 0 ? settings.port.ToString() : string.Empty;
        if (userElement != null) userElement.value = settings.UserName;
        if (passwordElement != null) passwordElement.value = settings.Password;
        IsVisible = true;
        setEnabled(true);
    }

    public void Hide()
    {
        IsVisible = false;
        setEnabled(false);
    }

    /// <summary>Saves the entered settings (when save) and tells finish.</summary>
    public void Close(bool save)
    {
        if (save)
        {
            int port;
            // TryParse leaves port at 0 when the text is null, empty or not a number: "8080" gives
            // 8080, while "80a" gives 0.
            int.TryParse(portElement != null ? portElement.value : null, out port);
            // BypassOnLocal is saved as true here whatever value was loaded before.
            Save(new ralveto.Utils.ProxySetting
            {
                IsOn = useProxy,
                host = hostElement != null ? hostElement.value : string.Empty,
                port = port,
                UserName = userElement != null ? userElement.value : string.Empty,
                Password = passwordElement != null ? passwordElement.value : string.Empty,
                BypassOnLocal = true,
            });
        }
        if (finish != null)
            finish();
    }

    void setEnabled(bool enabled)
    {
        // The panel's own iGUIElement on this GameObject; without one, nothing is shown or hidden,
        // though IsVisible still changes.
        var holder = GetComponent<iGUIElement>();
        if (holder != null)
            holder.setEnabled(enabled);
    }
}
