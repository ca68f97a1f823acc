namespace scene
{
    public partial struct NodeId
    {
        /// <summary>The value of an unset index (scene, level, category, family or object).</summary>
        public const int NoneId = -1;
    }
}
