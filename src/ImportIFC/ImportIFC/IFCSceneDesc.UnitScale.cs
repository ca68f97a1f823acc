namespace ImportIFC
{
    public partial class IFCSceneDesc
    {
        /// <summary>The file's length unit per foot, set from its unit assignment (1 when it has none).</summary>
        public double GetUnitScale()
        {
            return scale;
        }
    }
}
