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

        /// <summary>016's names of the DocumentChange.Field bits: a changed path (name), and a new body (the document's modification time changes).</summary>
        public static class DocumentProperty
        {
            public const DocumentChange.Field None = DocumentChange.Field.None;
            public const DocumentChange.Field Path = DocumentChange.Field.Path;
            public const DocumentChange.Field ModificationTime = DocumentChange.Field.Body;
        }
    }
}
