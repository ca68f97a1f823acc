using amazon.lib.Notifier;

public partial class NetworkClient
{
    /// <summary>The viewer keeps the room's users as the notifier describes them.</summary>
    public override NetworkUser CreateUser(string userId, string firstName, string lastName, string avatarUrl, string eMail)
    {
        return new NetworkUser(userId, firstName, lastName, avatarUrl, eMail);
    }
}
