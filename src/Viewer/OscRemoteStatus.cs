/// <summary>
/// Remote status: connected, disconnected or unknown.
/// </summary>
public enum OscRemoteStatus
{
    Connected,
    Disconnected,
    Unknown
}
