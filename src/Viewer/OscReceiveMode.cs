/// <summary>
/// Receive modes: unicast and broadcast, optionally with multicast added.
/// </summary>
public enum OscReceiveMode 
{
    UnicastBroadcast,
    UnicastBroadcastMulticast
}
