namespace RulerSystem
{
    /// <summary>What a ruler shows of its measurement: the value and the x/y/z deltas, and whether each is shown.</summary>
    public interface IRulerDisplayLogic
    {
        string DisplayValue { get; }
        bool NeedToShowValue { get; }
        bool NeedToShowDelta { get; }
        void GetDisplayDelta(out string x, out string y, out string z);
    }
}
