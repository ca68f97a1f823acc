namespace ui5
{
    /// <summary>A message area that keeps every message added, one per line, until it is cleared.</summary>
    public sealed class MultilineMessageController : MessageController
    {
        public override void AddMessage(MessageData message)
        {
            if (message != null)
                messages.Add(message);
            Refresh();
        }
    }
}
