namespace ralveto.db
{
    // Columns of the query results that the project code reads beside those of Responce.cs, and the
    // responces built from a content row just written.
    public partial class Responce
    {
        public DocumentType doc_type { get; set; }
        public DocumentContentType doc_content_type { get; set; }
        public DocumentContentSubType doc_sub_type { get; set; }
        public DocumentPartType part_type { get; set; }
        public DocumentContentType part_content_type { get; set; }
        public DocumentContentSubType part_sub_type { get; set; }

        /// <summary>Rank (number + branch_type) and id of the revision the row is viewed from.</summary>
        public int uuid_response_number { get; set; }
        public int uuid_project_revision_id { get; set; }

        public Responce()
        {
        }

        public Responce(DocumentContent content)
        {
            content_id = content.id;
            id = content.document_id;
            uuid = content.uuid;
            sub_type = content.sub_type;
            location = content.location;
            project_revision_id = content.project_revision_id;
        }

        public Responce(DocumentPartContent content)
        {
            content_id = content.id;
            part_id = content.document_part_id;
            part_uuid = content.uuid;
            sub_type = content.sub_type;
            location = content.location;
            project_revision_id = content.project_revision_id;
            isPart = true;
        }
    }
}
