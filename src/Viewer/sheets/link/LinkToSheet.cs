using UnityEngine;

namespace link
{
    /// <summary>A link mark on the sheet: the link (to a detail of another sheet), its mark, and where its viewport sits in the model.</summary>
    public class LinkToSheet
    {
        public vim.SheetLink link;
        public markup.LinkMarkupData markup;
        public vim.Vector3d referenceViewportOrigin;

        public bool Intersects(Vector2 local)
        {
            return markup != null && markup.IsClicked(local);
        }

        /// <summary>Where the bubble naming the target goes: beside the mark, above the pointer for a section.</summary>
        public void GetBubblePosition(Vector2 mouseLocal, out Vector2 position, out Vector2? pivot)
        {
            if (markup == null)
            {
                position = mouseLocal;
                pivot = null;
                return;
            }
            if (markup.IsSection)
            {
                position = markup.Nearest(mouseLocal);
                pivot = new Vector2(0.5f, 1f);
            }
            else
            {
                position = markup.Point + new Vector2(markup.Size * 0.5f, -markup.Size * 0.5f);
                pivot = new Vector2(0f, 1f);
            }
        }
    }
}
