/*
 * Wraps a viewpoint project document as a leaf node of the document tree, plus the folder and root
 * node types used to hold such nodes. ViewpointNode reads and writes camera, visibility, colour,
 * discipline and phase settings straight through RawData, the document's stored viewpoint, so the
 * node keeps no copies of them. ViewpointType summarises those settings into a cached flag set of
 * the scene changes that applying the viewpoint involves. Phase-related members consult
 * SceneBuilder.Instance to turn stored phase names into indices.
 */
using documents.ItemDescription;
using UnityEngine;
using ralveto;
using static ralveto.Project;
using vim;

namespace documents
{
    /// <summary>
    /// Built as an Item node, so DocumentsManager.Find matches it by document UUID and never
    /// descends into it.
    /// </summary>
    public sealed class ViewpointNode : DocumentNode
    {
        /// <summary>
        /// Scene format version from which the stored discipline is read as a bit mask.
        /// </summary>
        const int DisciplineMaskFormatVersion = 0x10002;

        IDocument _document;
        public override IDocument Document
        {
            get { return _document; }
            protected internal set {
                if (_document == value)
                    return;

                _document = value;

                // The Id follows the document, so replacing it renews the Id.
                ResetId();
            }
        }

        public override int Order
        {
            // Yields -1 when there is no stored viewpoint; the setter writes only a different
            // value and is a no-op without raw data.
            get { return RawData == null ? -1 : RawData.itemPosition; }
            internal set
            {
                if (RawData == null || RawData.itemPosition == value)
                    return;

                RawData.itemPosition = value;
            }
        }

        public override string Title
        {
            get { return RawData == null ? string.Empty : RawData.name; }
            set
            {
                // The setter also overwrites the last element of the document's path list, so that
                // path must already hold at least one element.
                if (RawData == null || RawData.name == value)
                    return;

                RawData.name = value;
                // The last path element mirrors the name, keeping path and title in step for
                // folder lookup.
                Document.path[Document.path.Count-1] =value;

                ResetId();
            }
        }

        /// <summary>
        /// These accessors and RawData require the document to be a ViewPoint; with any other
        /// document the as-cast gives null and the member access throws.
        /// </summary>
        public vim.CameraTransform Camera { get { return (Document as ralveto.Project.ViewPoint).Camera; } }
        public vim.Vector3 SheetPosition { get { return (Document as ralveto.Project.ViewPoint).SheetPosition; } }

        public vim.SSections Sections { get { return (Document as ralveto.Project.ViewPoint).Sections; } }

        public vim.SViewPoint RawData { get { return (Document as ralveto.Project.ViewPoint).sViewPoint; } }

        private SceneChangeTypeEnum _viewpointFilterType = SceneChangeTypeEnum.Unknown;

        /// <summary>
        /// The base call fixes the node type as Item before the Document setter runs, so the Id is
        /// renewed from the new document; a null document leaves it unset.
        /// </summary>
        public ViewpointNode(ralveto.Project.IDocument data) : base(DocumentNodeTypeEnum.Item)
        {
            Document = data;
        }

        /// <summary>
        /// Reports no children: GetChild always returns null and IndexOf always returns 0.
        /// </summary>
        public override int ChildrenCount{get { return 0; }}
        public override INode GetChild(int index){ return null; }
        public override int IndexOf(INode child){ return 0; }

        public SceneChangeTypeEnum ViewpointType
        {
            get
            {
                // Computed once and cached; later edits to the visibility, colour, sheet or
                // section properties do not refresh it.
                if (_viewpointFilterType == SceneChangeTypeEnum.Unknown)
                {
                    // Starts from None so each check below can OR in its flag; e.g. Normal
                    // visibility, discipline All, no phase filter and a non-empty sheetGuid leave
                    // only Sheet set.
                    _viewpointFilterType = SceneChangeTypeEnum.None;
                    if (SceneVisibility != SceneVisibilityEnum.Normal)
                        _viewpointFilterType |= SceneChangeTypeEnum.Visibility;
                    if (SceneObjectHelper.DoesVisGroupChangeScene(VisibilityGroup))
                        _viewpointFilterType |= SceneChangeTypeEnum.Visibility;
                    // Architectural and All count as unchanged visibility.
                    if (Discipline != vim.SViewPoint.ViewDiscipline.Architectural && Discipline != vim.SViewPoint.ViewDiscipline.All)//last for compatibility
                            _viewpointFilterType |= SceneChangeTypeEnum.Visibility;
                    // A phase filter counts only when a phase resolves to an index.
                    if (ActivePhaseId != -1 && 
                        PhaseFilter != PhaseFilterEnum.None && 
                        PhaseFilter != PhaseFilterEnum.All)
                        _viewpointFilterType |= SceneChangeTypeEnum.Visibility;
                    if (SceneObjectHelper.IsColorGroupChangeScene(ColorGroup))
                        _viewpointFilterType |= SceneChangeTypeEnum.ColorCoding;
                    if (!string.IsNullOrEmpty(RawData.sheetGuid))
                        _viewpointFilterType |= SceneChangeTypeEnum.Sheet;
                    var sections = Sections;
                    if (sections!= null &&
                        sections.planes != null &&
                        sections.planes.Count > 0)
                        _viewpointFilterType |= SceneChangeTypeEnum.SectionCut;
                }
                return _viewpointFilterType; 
            }
        }

        public SceneVisibilityEnum SceneVisibility
        {
            get
            {
                // The stored int is converted through aux.EnumUtil.FromInt with Normal passed as
                // the default.
                return aux.EnumUtil.FromInt(RawData.sceneVisibility, SceneVisibilityEnum.Normal);
            }
            set
            { 
                RawData.sceneVisibility = (int)value; 
            }
        }

        public VisGroup VisibilityGroup
        {
            get
            {
                // Returns and stores the stored group itself, so edits to it change the document's
                // viewpoint data.
                return RawData.visibilityRoot;
            }
            set
            {
                RawData.visibilityRoot = value;
            }
        }

        public SViewPoint.ViewDiscipline Discipline
        {
            get
            {
                // Older scenes ignore the stored value and report Architectural; with no scene
                // loaded the stored value is used, masked to the known bits.
                if (Scene.vimRoot == null || (int)Scene.vimRoot.SceneFormatVersion >= DisciplineMaskFormatVersion)
                    return RawData.discipline & SViewPoint.ViewDiscipline.All;
                // The setter stores the value unmasked; only the getter applies the mask.
                return SViewPoint.ViewDiscipline.Architectural;
            }
            set
            {
                RawData.discipline = value;
            }
        }

        public vim.ColorGroup ColorGroup
        {
            get
            {
                return RawData.colorRoot;
            }
            set
            {
                RawData.colorRoot = value;
            }
        }

        public ScenePhaseStateEnum ScenePhaseState
        {
            get
            {
                return aux.EnumUtil.FromInt(RawData.scenePhaseState, ScenePhaseStateEnum.Normal);
            }
            set
            {
                RawData.scenePhaseState = (int)value;
            }
        }

        public int ActivePhaseId
        {
            get 
            {
                // With three phases and an unknown name this yields PhasesCount - 1 = 2.
                var index = SceneBuilder.Instance.PhaseIndex(RawData.activePhaseName);
                // An unknown or empty phase name falls back to the last phase when phases exist,
                // otherwise stays -1.
                if (index == -1 && SceneBuilder.Instance.IsExistPhases)
                    index = SceneBuilder.Instance.PhasesCount - 1; //SUB-2195 SUB-3458

                return index;
            }
            set
            {
                // Stores whatever name SceneBuilder gives for the index, so the viewpoint keeps a
                // phase name rather than a number.
                RawData.activePhaseName = SceneBuilder.Instance.PhaseName(value);
            }
        }

        public PhaseFilterEnum PhaseFilter
        {
            get
            {
                //SUB-1934 SUB-1935
                if (string.IsNullOrEmpty(RawData.activePhaseName) || 
                    SceneBuilder.Instance == null ||
                    !SceneBuilder.Instance.IsExistPhases)
                    return PhaseFilterEnum.Complete;
                // Complete is reported whenever no phase name is stored or no phases exist,
                // whatever phaseFilter holds.
                return aux.EnumUtil.FromInt(RawData.phaseFilter, PhaseFilterEnum.Complete);
            }
            set
            {
                RawData.phaseFilter = (int)value;
            }
        }

        /// <summary>
        /// Fly mode is kept as the inverse of walkMode; setting the current value writes nothing.
        /// </summary>
        public bool FlyMode { get { return !RawData.walkMode; } set { if (FlyMode == value)return; RawData.walkMode = !value; } }
        /// <summary>
        /// Heights that Mathf.Approximately treats as equal are not written back.
        /// </summary>
        public float CameraHeight { get { return RawData.cameraHeight; } set { if (Mathf.Approximately(CameraHeight, value))return; RawData.cameraHeight = value; } }
    }

    /// <summary>
    /// Folder node for viewpoints, titled by the folder name passed to it.
    /// </summary>
    public class ViewpointCatalogNode : CatalogNode
    {
        public ViewpointCatalogNode(string title) : base(DocumentNodeTypeEnum.Catalog)
        {
            Title = title;
        }
        /// <summary>
        /// Lets subclasses choose the node type, which ViewpointRootNode uses to create a Root
        /// node.
        /// </summary>
        protected ViewpointCatalogNode(DocumentNodeTypeEnum type):base(type){}
    }

    public sealed class ViewpointRootNode : ViewpointCatalogNode
    {
        public ViewpointRootNode():base(DocumentNodeTypeEnum.Root)
        {
            // The root gets an empty title, so it cannot clash with a folder name from a document
            // path.
            Title = string.Empty;
        }
    }
}
