/// <summary>
/// Send modes: unicast to self, unicast, broadcast or multicast.
/// </summary>
public enum OscSendMode
{ 
    UnicastToSelf, 
    Unicast, 
    Broadcast,
    Multicast
}
