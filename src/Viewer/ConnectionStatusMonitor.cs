/*
 * Tracks two flags: whether the network client is connected, and Web.LastConnected. Web, ticket
 * and client events all call Refresh, which raises OnConnectionChanged only when either flag
 * changed. The static accessors read the singleton, and sEverythingIsConnected needs both flags
 * true.
 */
using UnityEngine;
using System;
using vim;
using aux;
using emailAuthenticationProject;
using iGUI;
using amazon.lib;

public class ConnectionStatusMonitor : MonoBehaviour
{
    public event System.Action OnConnectionChanged;

    public static ConnectionStatusMonitor Instance
    {
        get
        {
            return aux.Singleton<ConnectionStatusMonitor>.Instance;
        }
    }

    public static bool sEverythingIsConnected
    {
        get
        {
            return sIsConnected && sLastConnected;
        }
    }

    public static bool sIsConnected
    {
        get
        {
            return Instance.IsConnected;
        }
    }

    public static bool sLastConnected
    {
        get
        {
            return Instance.LastConnected;
        }
    }

    private NetworkControl net
    {
        get
        {
            return aux.Singleton<NetworkControl>.Instance;
        }
    }
    
	public bool IsConnected { get; private set; }
	public bool LastConnected { get; private set; }

    private void Awake()
    {
        amazon.lib.Web.OnConnectionChanged += (bool isConntected) => Refresh();
        Singleton<RevisionControl>.Instance.TicketChanged += (ITicket ticket) => Refresh();        
        // Client events are hooked only if a client exists when Awake runs.
        if (net != null && net.Client != null)
        {
            net.Client.OnConnectEstablished += Refresh;
            net.Client.OnConnectLost += Refresh;
        }
        RefreshValues();
    }

    void Refresh()
    {
        bool wasConnected = IsConnected;
        bool lastConnected = LastConnected;
        RefreshValues();
        // For example, IsConnected going from true to false while LastConnected stays true still
        // counts as a change.
        bool connectionChanged = wasConnected != IsConnected || lastConnected != LastConnected;
        if (connectionChanged && OnConnectionChanged != null)
        {
            OnConnectionChanged();
        }
    }

    void RefreshValues()
    {
        // Without a network client, IsConnected stays false.
        IsConnected = false;
        if (net != null && net.Client != null)
        {
            IsConnected = net.Client.IsConnected;
        }

        LastConnected = amazon.lib.Web.LastConnected;
    }
}
