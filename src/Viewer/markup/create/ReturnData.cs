using System.Collections.Generic;
using UnityEngine;

namespace markup.create
{
    /// <summary>
    /// What the markup editor gives back when the user is done: the markups over the sheet and over the
    /// image, the picture taken (with the markups drawn), the image edited (when it changed), where
    /// the issue was placed in 3D and the template of a new issue.
    /// </summary>
    public class ReturnData
    {
        public List<IRawData> markupsOverSheet = new List<IRawData>();
        public List<IRawData> markupsOverImage = new List<IRawData>();
        /// <summary>The picture of the edited image with its markups; null when there was none.</summary>
        public aux.ITextureObject screenShotTexture;
        /// <summary>The new background image; null when the image was not changed.</summary>
        public issue.TextureInfo? texture;
        /// <summary>The issue position in 3D; null when positioning was not offered.</summary>
        public DataWithChange<Vector3>? issuePosition3D;
        /// <summary>Where the issue was placed on the sheet.</summary>
        public DataWithChange<Vector2>? issuePosition2D;
        public NN<IssueTemplateData> createIssueTemplate;
    }
}
