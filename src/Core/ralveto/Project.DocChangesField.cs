namespace ralveto
{
    public partial class Project
    {
        /// <summary>016's names of the DocumentChange.Field bits.</summary>
        public static class DocChangesField
        {
            public const DocumentChange.Field path = DocumentChange.Field.Path;
            public const DocumentChange.Field body = DocumentChange.Field.Body;
        }
    }
}
