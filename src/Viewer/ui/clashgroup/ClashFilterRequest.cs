namespace ui.clashgroup
{
    /// <summary>
    /// The search of the clash list: with text, a clash passes when its caption (as the row shows it) or
    /// its clash name contains the text, ignoring case; without text every clash passes.
    /// </summary>
    public class ClashFilterRequest : SearchRequest<ClashModel>
    {
        public ClashFilterRequest(SimpleFilterViewImpl view, int orderId = 0) : base(view, orderId) { }

        public override bool MatchFilter(ClashModel item)
        {
            if (!IsActive || item == null)
                return true;
            if (!string.IsNullOrEmpty(item.caption) && item.caption.ToLower().Contains(StringRequestLower))
                return true;
            var name = item.clashItem != null ? item.clashItem.Name : null;
            return !string.IsNullOrEmpty(name) && name.ToLower().Contains(StringRequestLower);
        }
    }
}
