/*
 * Keeps a tree of viewpoint folders and viewpoints in step with the loaded project and with the
 * live scene. Project documents come in through the Add, Remove and Change overrides, which pass
 * viewpoints and viewpoint-subtype folders to the base DocumentsManager and turn away any other
 * folder kind; the Build overloads supply the node classes. Applying a viewpoint pushes its stored
 * camera, section cut, visibility, phase and fly-mode data onto the scene, and FillSViewpoint
 * reads the same fields back from the scene when a viewpoint is created or updated.
 * CheckAppliedViewpointState counts down with Time.deltaTime, compares the scene with the applied
 * viewpoint every 0.4 seconds and clears it once anything differs beyond fixed tolerances.
 * Deleting nodes removes their project documents but keeps the home viewpoint, moving it up and
 * out of deleted folders.
 */
using aux;
using doc;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ralveto;
using Plane = UnityEngine.Plane;
using SViewPoint = vim.SViewPoint;
using TypeHelper = aux.TypeHelper;

namespace documents
{
    // интеграция ViewpointDataModel в архитектуру Сцены, использование раздела документов
    public sealed class ViewpointsManager : DocumentsManager
    {
        /// <summary>
        /// Filter value that is stored and broadcast here; this class itself never reads it.
        /// Setting the same value again does nothing, so no events fire.
        /// </summary>
        public SceneChangeTypeEnum SceneChangeTypeFilter
        {
            get { return _sceneChangeTypeFilter; }
            set
            {
                if (_sceneChangeTypeFilter == value)
                    return;

                var oldValue = _sceneChangeTypeFilter;

                _sceneChangeTypeFilter = value;

                // Listeners get the old value first and the new one second, and this comes before
                // the general change notification.
                if (OnSceneChangeTypeFilterWasChanged != null)
                    OnSceneChangeTypeFilterWasChanged(oldValue, _sceneChangeTypeFilter);

                FireOnWasChanged();
            }
        }
        SceneChangeTypeEnum _sceneChangeTypeFilter;
        public event Action<SceneChangeTypeEnum, SceneChangeTypeEnum> OnSceneChangeTypeFilterWasChanged;

        /// <summary>
        /// Home viewpoint node. Assigning a different node raises FireOnWasChanged.
        /// Add(Project.ViewPoint) writes the backing field directly, so loading a project does not
        /// raise this notification.
        /// </summary>
        public ViewpointNode HomeViewPoint
        {
            get { return _homeViewPoint; }
            set
            {
                var newHomeViewPoint = value;

                if (_homeViewPoint == newHomeViewPoint)
                    return;

                _homeViewPoint = newHomeViewPoint;

                FireOnWasChanged();
            }
        }
        ViewpointNode _homeViewPoint;

        /// <summary>
        /// Set only by AppliedViewPointSilent, which saves the old applied node here just before
        /// replacing it.
        /// </summary>
        public ViewpointNode PreviousAppliedViewPoint { get; private set; }
        /// <summary>
        /// Changes the applied node without touching the scene and without raising
        /// OnViewpointWasApplied. It is used when the scene already matches the viewpoint, as after
        /// CreateNewViewpoint. The public setters below go through it, so every change is logged
        /// and the previous node is recorded.
        /// </summary>
        public ViewpointNode AppliedViewPointSilent
        {
            get { return _appliedViewPoint; }
            private set
            {
                if (_appliedViewPoint == value)
                    return;

                // The log shows an empty string on the side that is null, for example when
                // clearing: "path => ".
                string currentVp = _appliedViewPoint != null ? TypeHelper.FullPath(_appliedViewPoint.Document) : string.Empty;
                string targetVP = value != null ? TypeHelper.FullPath(value.Document) : string.Empty;
                Debug.LogFormat("Applied viewpoint will be changed: {0} => {1}", currentVp, targetVP);

                PreviousAppliedViewPoint = _appliedViewPoint;
                _appliedViewPoint = value;
            }
        }
        /// <summary>
        /// Setting this applies the stored settings with the camera moving non-immediately, then
        /// raises OnViewpointWasApplied. Setting null skips ApplySettingsStoredInViewpoint, which
        /// returns at once on null, but still raises the event with null.
        /// </summary>
        public ViewpointNode AppliedViewPoint
        {
            get { return AppliedViewPointSilent; }
            set
            {
                if(AppliedViewPointSilent == value)
                    return;

                AppliedViewPointSilent = value;
                ApplySettingsStoredInViewpoint(AppliedViewPointSilent, false);
                FireOnViewpointWasApplied(AppliedViewPointSilent);
            }
        }
        /// <summary>
        /// Same as AppliedViewPoint but passes true, so ApplyCamera asks FlyCamera to jump there
        /// immediately. Add(Project.ViewPoint) uses it for the home viewpoint once the scene is
        /// loaded.
        /// </summary>
        public ViewpointNode AppliedViewPointInstantly
        {
            get { return AppliedViewPointSilent; }
            set
            {
                if(AppliedViewPointSilent == value)
                    return;

                AppliedViewPointSilent = value;
                ApplySettingsStoredInViewpoint(AppliedViewPointSilent, true);
                FireOnViewpointWasApplied(AppliedViewPointSilent);
            }
        }
        ViewpointNode _appliedViewPoint;
        public event Action<ViewpointNode> OnViewpointWasApplied;
        private void FireOnViewpointWasApplied(ViewpointNode node)
        {
            if (OnViewpointWasApplied != null)
                OnViewpointWasApplied(node);
        }

        /// <summary>
        /// Countdown in seconds until the next state comparison. It starts at the full interval, so
        /// the first check happens 0.4 s after creation.
        /// </summary>
        float checkViewpointStateModificationCurrentTime = checkViewpointStateModificationInterval;
        const float checkViewpointStateModificationInterval = .4f;
        /// <summary>
        /// Per-axis tolerance for camera position, in scene units. A move of 0.15 along x counts as
        /// a change; 0.05 on every axis does not.
        /// </summary>
        const float movementDelta = .1f;
        /// <summary>
        /// Per-axis tolerance on the difference between the current and stored camera forward
        /// vectors.
        /// </summary>
        const float rotationDelta = .002f;
        /// <summary>
        /// Calls base first. Without a ProjectManager instance there is nothing to hook, and the
        /// home-viewpoint handler is simply not attached.
        /// </summary>
        public override void Subscribe()
        {
            base.Subscribe();

            if (ProjectManager.Instance == null)
                return;

            ProjectManager.Instance.Prj4_ChangedHomeViewPoint += ChangeHomeViewPoint;
        }
        public override void Unsubscribe()
        {
            base.Unsubscribe();

            if (ProjectManager.Instance == null)
                return;

            ProjectManager.Instance.Prj4_ChangedHomeViewPoint -= ChangeHomeViewPoint;
        }
        /// <summary>
        /// Clearing AppliedViewPoint goes through its setter, which fires
        /// OnViewpointWasApplied(null) if a node was applied and then saves that node into
        /// PreviousAppliedViewPoint. That is why PreviousAppliedViewPoint is cleared on the line
        /// after it.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            HomeViewPoint = null;
            AppliedViewPoint = null;
            PreviousAppliedViewPoint = null;
        }

        // true - if viewpoint has changed its state
        public bool WasViewpointStateChanged(ViewpointNode node)
        {
            // The || chain stops at the first check that finds a difference, so at most one reason
            // is logged per call. Every check returns false for a null node.
            return CheckCameraPosition(node) || CheckSectionCut(node) || CheckObjectVisibility(node) || CheckFlyMode(node) || CheckSheet(node);
        }
        /// <summary>
        /// Meant to be called repeatedly with Time.deltaTime advancing. At 60 fps, about 24 calls
        /// pass between real comparisons. When the scene no longer matches, the applied viewpoint
        /// is cleared through AppliedViewPoint, which also raises OnViewpointWasApplied(null).
        /// </summary>
        public void CheckAppliedViewpointState()
        {
            checkViewpointStateModificationCurrentTime -= Time.deltaTime;
            if (checkViewpointStateModificationCurrentTime > 0f)
                return;

            checkViewpointStateModificationCurrentTime = checkViewpointStateModificationInterval;
            // AppliedViewPoint may be null here; all checks return false for null, so nothing is
            // cleared.
            if (!WasViewpointStateChanged(AppliedViewPoint))
                return;

            AppliedViewPoint = null;
        }
        /// <summary>
        /// Compares the live 3D camera with the stored camera transform, axis by axis, using
        /// movementDelta and rotationDelta. It returns false when there is no node or no camera.
        /// </summary>
        static bool CheckCameraPosition(ViewpointNode node)
        {
            if (node == null || UnityHelpers.Camera3d == null)
                return false;

            // While AdvancedCamera reports a running coroutine the camera is not judged, so a
            // transition in progress is never reported as a change.
            if (Singleton<AdvancedCamera>.Instance.IsCoroutineRunning)
                return false;

            var tRes = UnityHelpers.Camera3d.transform;
            var data = node.Camera;

            // Both the stored position and the stored forward are converted with toUnity2 before
            // subtracting, so the comparison happens in Unity coordinates.
            var posDelta = tRes.position - data.Position.toUnity2();
            var rotDelta = tRes.forward - data.Forward.toUnity2();
            var res = Mathf.Abs(posDelta.x) > movementDelta || Mathf.Abs(posDelta.y) > movementDelta || Mathf.Abs(posDelta.z) > movementDelta;
            var rotated = Mathf.Abs(rotDelta.x) > rotationDelta || Mathf.Abs(rotDelta.y) > rotationDelta || Mathf.Abs(rotDelta.z) > rotationDelta;
            if (res || rotated)
            {
                Debug.LogFormat("{0} (id: {1}) - camera was changed", node.Title, node.Id);
            }

            return res || rotated;
        }
        /// <summary>
        /// Returns false without a SceneBuilder instance or a node. Otherwise TestSection.Test
        /// judges the stored planes; a node without sections passes null.
        /// </summary>
        static bool CheckSectionCut(ViewpointNode node)
        {
            if (SceneBuilder.Instance == null)
                return false;

            if(node == null)
                return false;

            var sections = node.Sections;
            var res = TestSection.Test(sections?.planes);
            if (res)
            {
                Debug.LogFormat("{0} (id: {1}) - section cut was changed", node.Title, node.Id);
            }
            return res;
        }
        /// <summary>
        /// Compares the node's stored visibility, discipline, colour and phase settings with
        /// Scene.vimRoot in a fixed order. It stops at the first mismatch and names it in the log.
        /// A SceneVisibility mismatch is logged with an empty reason.
        /// </summary>
        static bool CheckObjectVisibility(ViewpointNode node)
        {
            if (node == null)
                return false;

            string text = string.Empty;
            bool res = node.SceneVisibility != Scene.vimRoot.SceneVisibility;
            if (!res)
            {
                res = !node.VisibilityGroup.IsEquals(Scene.vimRoot);
                if (res) text = "VisibilityGroup";
            }
            if (!res)
            {
                // Only the low five bits of the two discipline values are compared, so any higher
                // bits never count as a change.
                res = ((int)node.Discipline & 31) != ((int)Scene.vimRoot.DisciplineFilter & 31);
                if (res) text = "DisciplineFilter";
            }
            if (!res)
            {
                res = !node.ColorGroup.IsEquals(Scene.vimRoot);
                if (res) text = "ColorGroup";
            }
            if (!res)
            {
                res = node.ScenePhaseState != Scene.vimRoot.ScenePhaseState;
                if (res) text = "ScenePhaseState";
            }
            if (!res)
            {
                res = node.ActivePhaseId != Scene.vimRoot.ActivePhaseId;
                if (res) text = "ActivePhaseId";
            }
            if (!res)
            {
                res = (int)node.PhaseFilter != (int)Scene.vimRoot.PhaseFilter;
                if (res) text = "PhaseFilter";
            }
            if (res)
            {
                Debug.LogFormat("{0} (id: {1}) - visibility was changed ({2})", node.Title, node.Id, text);
            }

            return res;
        }
        /// <summary>
        /// Reports a change when fly mode differs. In walk mode (FlyMode false) a stored camera
        /// height that differs from the current setting also counts. Mathf.Approximately is used so
        /// that float rounding is not reported.
        /// </summary>
        static bool CheckFlyMode(ViewpointNode node)
        {
            if (node == null)
                return false;

            var res = Singleton<FeaturesHlp>.Instance.FlyMode != node.FlyMode ||
                       !Singleton<FeaturesHlp>.Instance.FlyMode &&
                       !Mathf.Approximately(node.CameraHeight, Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight);

            if (res)
            {
                Debug.LogFormat("{0} (id: {1}) - scene fly mode was changed", node.Title, node.Id);
            }
            return res;
        }
        /// <summary>
        /// Compares the visible sheet and viewport with the ones stored in the viewpoint. When the
        /// sheet is hidden, the current values count as empty strings, so a viewpoint saved without
        /// a sheet still matches.
        /// </summary>
        static bool CheckSheet(ViewpointNode node)
        {
            if (node == null)
                return false;

            vim.SSheet sheet = Singleton<SceneSheet>.Instance.IsVisible() ? Singleton<SceneSheet>.Instance.currentSSheet : null;
            string currentSheetGuid = sheet != null ? sheet.guid : string.Empty;
            vim.SViewPort sheetPort = Singleton<SceneSheet>.Instance.IsVisible() ? Singleton<SceneSheet>.Instance.sheetPort : null;
            string currentPortId = sheetPort != null ? sheetPort.Id : string.Empty;
            // A null sheet GUID and an empty one are treated as equal.
            string storedSheetGuid = string.IsNullOrEmpty(node.RawData.sheetGuid) ? string.Empty : node.RawData.sheetGuid;
            string storedPortId = string.IsNullOrEmpty(node.RawData.sheetViewPortId) ? string.Empty : node.RawData.sheetViewPortId;

            bool res = currentSheetGuid != storedSheetGuid;
            res |= currentPortId != storedPortId;

            Plane sheetPlane = Singleton<SceneSheet>.Instance.GetPlane();
            Vector3 sheetPosition = node.SheetPosition.toUnity2();
            // The distance to the sheet plane is tested only when the IDs already match and a
            // sheet was stored. Example: a stored position 0.05 away from the plane counts as a
            // change, since it is more than 0.03.
            if (!res && !string.IsNullOrEmpty(node.RawData.sheetGuid))
            {
                float distance = Mathf.Abs(sheetPlane.GetDistanceToPoint(sheetPosition));
                res |= distance > .03f;
            }

            if (res)
            {
                Debug.LogFormat("{0} (id: {1}) - sheet was changed", node.Title, node.Id);
            }
            return res;
        }
        /// <summary>
        /// Rebuilds the tree from the loaded project. Reset runs first, which also clears the home
        /// and applied viewpoints. Any document whose UUID is already somewhere under Root is
        /// skipped, so duplicates in the project lists are ignored.
        /// </summary>
        public void GetViewPoints()
        {
            const bool debug = true;

            Reset();
            var project = LoadedProject.Instance;
            if (project == null)
                return;

            var hasChanged = false;
            // Each folder that is added makes its grandparent reorder its children.
            foreach (var folder in project.GetFolders())
            {
                if (Find(folder.UUID, Root) != null)
                    continue;

                var fNode = Add(folder);
                if (fNode == null)
                    continue;

                CatalogNode parent = fNode.Parent as CatalogNode;
                if (parent == null)
                    continue;

                CatalogNode grandParent = parent.Parent as CatalogNode;
                if (grandParent == null)
                    continue;

                grandParent.ReorderChildrenContainer();
                // debug is a constant true, so any document that is added and reordered marks the
                // tree as changed.
                hasChanged |= debug;
            }

            // Each viewpoint that is added makes its direct parent reorder its children.
            foreach (var vp in project.GetViewPoints())
            {
                if (Find(vp.UUID, Root) != null)
                    continue;

                var vpNode = Add(vp);
                if (vpNode == null)
                    continue;

                CatalogNode parent = vpNode.Parent as CatalogNode;
                if (parent == null)
                    continue;

                parent.ReorderChildrenContainer();
                hasChanged |= debug;
            }

            if (hasChanged)
                FireOnWasChanged();
        }

        /// <summary>
        /// Handler for the project's home-viewpoint change. A null document is looked up with an
        /// empty UUID. If no matching ViewpointNode is found, the current home stays as it is.
        /// </summary>
        void ChangeHomeViewPoint(Project.ViewPoint data)
        {
            var uuid = data != null ? data.UUID : string.Empty;
            ViewpointNode node = Find(uuid, Root) as ViewpointNode;
            if (node == null)
                return;

            HomeViewPoint = node;
        }

        /// <summary>
        /// Anything that is not a ViewPoint is cast as a Folder; other document kinds become null
        /// and are rejected by Add(Project.Folder).
        /// </summary>
        protected override DocumentNode Add(ralveto.Project.IDocument item)
        {
            if (item is Project.ViewPoint)
                return Add(item as Project.ViewPoint);
            else
                return Add(item as Project.Folder);
        }
        /// <summary>
        /// If the added viewpoint's UUID matches the project's home UUID, it becomes home. Once the
        /// scene is loaded it is also applied immediately.
        /// </summary>
        DocumentNode Add(Project.ViewPoint item)
        {
            if (item == null)
                return null;

            var res = base.Add(item) as ViewpointNode;
            if (LoadedProject.Instance != null
                && string.Equals(item.UUID, LoadedProject.Instance.HomeViewPointUUID))
            {
                // The backing field is written directly, so no FireOnWasChanged comes from this
                // step.
                _homeViewPoint = res;

                if (SceneLoader.IsLoaded)
                    AppliedViewPointInstantly = res;
            }

            return res;
        }
        /// <summary>
        /// Only ViewPointFolder-subtype folders are accepted. The path must have at least two
        /// segments and end with the "." folder marker. A missing marker is added in place on
        /// item.path: ["A","B"] becomes ["A","B","."]. A path of ["."] alone is rejected.
        /// </summary>
        DocumentNode Add(Project.Folder item)
        {
            if (item == null || item.SubType != Project.Folder.SubTypeEnum.ViewPointFolder)
                return null;

            var fullPath = item.path;
            if (fullPath.Count < 2)
            {
                Debug.LogWarningFormat("incorrect document folder path: {0}", string.Join("/", fullPath.ToArray()));
                return null;
            }
            if (fullPath[fullPath.Count - 1] != ".")
            {
                Debug.LogWarningFormat("incorrect document folder path: {0}", string.Join("/", fullPath.ToArray()));
                fullPath.Add(".");
            }

            return base.Add(item);
        }
        /// <summary>
        /// Same dispatch as Add: non-viewpoint, non-folder documents become a null Folder, and
        /// Remove returns false for them.
        /// </summary>
        protected override bool Remove(ralveto.Project.IDocument item)
        {
            if (item is Project.ViewPoint)
                return Remove(item as Project.ViewPoint);
            else
                return Remove(item as Project.Folder);
        }
        bool Remove(Project.ViewPoint item)
        {
            return base.Remove(item);
        }
        /// <summary>
        /// Folders of any other subtype are left alone and false is returned.
        /// </summary>
        bool Remove(Project.Folder item)
        {
            if (item == null || item.SubType != Project.Folder.SubTypeEnum.ViewPointFolder)
                return false;

            return base.Remove(item);
        }
        /// <summary>
        /// Same dispatch as Add; a null or foreign-subtype folder yields a null node.
        /// </summary>
        protected override DocumentNode Change(ralveto.Project.IDocument item, ralveto.Project.DocumentChange.Field chageType)
        {
            if (item is Project.ViewPoint)
                return Change(item as Project.ViewPoint, chageType);
            else
                return Change(item as Project.Folder, chageType);
        }
        DocumentNode Change(Project.ViewPoint item, ralveto.Project.DocumentChange.Field chageType)
        {
            if (item == null)
                return null;

            return base.Change(item, chageType);
        }
        DocumentNode Change(Project.Folder item, ralveto.Project.DocumentChange.Field chageType)
        {
            if (item == null || item.SubType != Project.Folder.SubTypeEnum.ViewPointFolder)
                return null;

            return base.Change(item, chageType);
        }
        /// <summary>
        /// Writes a ViewPointFolder into the project with AddFolder and wraps the returned folder
        /// in a FakeCatalog node. It returns null for an empty path or when no project is loaded.
        /// </summary>
        internal override FakeCatalogNode CreateFakeFolderNode(List<string> fullPath)
        {
            if (fullPath == null || fullPath.Count == 0)
                return null;

            var project = LoadedProject.Instance;
            if (project == null)
                return null;

            var folder = project.AddFolder(fullPath, Project.Folder.SubTypeEnum.ViewPointFolder);
            return Build(DocumentNodeTypeEnum.FakeCatalog, folder) as FakeCatalogNode;
        }
        /// <summary>
        /// Only Root can be built from a type alone; any other type throws NotImplementedException.
        /// </summary>
        protected override DocumentNode Build(DocumentNodeTypeEnum type)
        {
            if (type == DocumentNodeTypeEnum.Root)
                return new ViewpointRootNode();
            else
                throw new NotImplementedException();
        }
        /// <summary>
        /// Root and Catalog are the only types built from a title; a catalog gets a
        /// ViewpointCatalogNode.
        /// </summary>
        protected override DocumentNode Build(DocumentNodeTypeEnum type, string title)
        {
            switch (type)
            {
                case DocumentNodeTypeEnum.Root:
                    return new ViewpointRootNode();
                case DocumentNodeTypeEnum.Catalog:
                    return new ViewpointCatalogNode(title);
                default:
                    throw new NotImplementedException();
            }
        }
        /// <summary>
        /// Nodes that wrap a project document: FakeCatalog for folders and Item (ViewpointNode) for
        /// viewpoints.
        /// </summary>
        protected override DocumentNode Build(DocumentNodeTypeEnum type, ralveto.Project.IDocument rawData)
        {
            switch (type)
            {
                case DocumentNodeTypeEnum.FakeCatalog:
                    return new FakeCatalogNode(rawData);
                case DocumentNodeTypeEnum.Item:
                    return new ViewpointNode(rawData);
                default:
                    throw new NotImplementedException();
            }
        }

        // создать папку, добавить её в проект, создать и добавить в корень и родителя созданной папки
        public DocumentNode CreateNewFolder(ViewpointCatalogNode parent, int order)
        {
            if(parent == null)
                return null;

            try
            {
                if (LoadedProject.Instance == null)
                    return null;

                var path = new List<string>();
                // The parent Id is a '/'-separated path. Empty pieces from leading, trailing or
                // doubled slashes are dropped, so "/A/B/" gives ["A","B"].
                var tUUIDs = parent.Id.Split('/');
                foreach (var uuid in tUUIDs)
                {
                    if(string.IsNullOrEmpty(uuid))
                        continue;

                    path.Add(uuid);
                }
                // The default folder title gets a ".N" suffix if a sibling already uses it.
                var newTitle = ValidateNewTitle(aux.UserText.DefaultFolderTitle, parent);
                path.Add(newTitle);

                // Only the copy sent to the project ends with the "." folder marker. The catalog
                // lookup below uses the path without it.
                var folderPath = new List<string>(path);
                folderPath.Add(".");
                FakeCatalogNode fakeCatalog = CreateFakeFolderNode(folderPath);
                fakeCatalog.Order = order;
                // The fake catalog carries the project folder, and FindOrCreateCatalog links it to
                // the catalog for the path.
                CatalogNode catalog = FindOrCreateCatalog(path, fakeCatalog);
                parent.AddChild(catalog, order);
                // After insertion, sibling order is renumbered. CreateNewFakeCatalog is passed in
                // as the callback, so ReasignOrder can create fake catalogs for parents that need
                // them.
                parent.ReasignOrder(CreateNewFakeCatalog);

                return catalog;
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                return null;
            }
        }
        /// <summary>
        /// Builds a viewpoint from the current scene state, stores it under the parent's folder
        /// path, adds its node and marks it applied. Any exception is logged and turns into a null
        /// result.
        /// </summary>
        public DocumentNode CreateNewViewpoint(ViewpointCatalogNode parent, int order)
        {
            if(parent == null)
                return null;

            try
            {
                var project = LoadedProject.Instance;
                if (project == null)
                    return null;

                // An empty value makes ValidateNewTitle use the default viewpoint title, made
                // unique among the parent's children.
                var title = ValidateNewTitle(string.Empty, parent);
                SViewPoint vp = CreateSViewpoint(title, order);

                var path = new List<string>();
                var tUUIDs = parent.Id.Split('/');
                foreach (var uuid in tUUIDs)
                {
                    if (string.IsNullOrEmpty(uuid))
                        continue;

                    path.Add(uuid);
                }
                // The last path segment is the viewpoint's name. A folder path would end with "."
                // here instead.
                path.Add(vp.name);
                var document = project.AddUserViewPoint(path, vp);
                if(document == null)
                {
                    var errMsg = string.Format(aux.UserText.ErrorWhileAddingViepoint, vp.name);
                    Debug.LogError(errMsg);
                    Trace.Error(errMsg);
                    return null;
                }

                var node = Add(document) as ViewpointNode;
                parent.ReasignOrder(CreateNewFakeCatalog);
                // The viewpoint was just filled from the scene, so it is marked applied silently,
                // without re-applying settings or raising OnViewpointWasApplied.
                AppliedViewPointSilent = node;

                return node;
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                return null;
            }
        }

        // создать узел (в виде фейкового каталога) без записи данных в проект для добавления в иерархию 
        public DocumentNode CreateNewFakeCatalog(CatalogNode parent)
        {
            if (parent == null)
                return null;

            try
            {
                var path = new List<string>();
                var tUUIDs = parent.Id.Split('/');
                foreach (var uuid in tUUIDs)
                {
                    if (string.IsNullOrEmpty(uuid))
                        continue;

                    path.Add(uuid);
                }
                // The "." marker makes the path name the parent folder itself.
                path.Add(".");

                FakeCatalogNode res = CreateFakeFolderNode(path);
                // The node is added to the parent with order -1.
                if (res != null)
                    parent.AddChild(res, -1);

                return res;
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                return null;
            }
        }

        /// <summary>
        /// Overwrites the fields of data in place with the current scene state and returns the same
        /// object. UpdateSceneData relies on this to refresh node.RawData. A null argument gives
        /// null.
        /// </summary>
        SViewPoint FillSViewpoint(SViewPoint data)
        {
            if (data == null)
                return null;

            // fill camera
            UnityHelpers.FillCameraTransform(data.camera);

            // fill sections
            bool clipping = SceneBuilder.Instance.Clipping && SceneBuilder.Instance.IsSectionClipping;
            if (clipping)
            {
                // A clipping cube is stored as one SPlane per entry of clippingBoxPlanes, each
                // with its normal and distance negated.
                if (SceneBuilder.Instance.IsClippingCube)
                {
                    var boxPlanes = SceneBuilder.Instance.clippingBoxPlanes;
                    var dataPlanes = new List<vim.SPlane>();
                    foreach (var srcPlane in boxPlanes)
                    {
                        var plane = new vim.SPlane
                        {
                            Normal = (-srcPlane.normal).ToVimVector3(),
                            Dist = -srcPlane.distance
                        };
                        dataPlanes.Add(plane);
                    }
                    data.sections = new vim.SSections { planes = dataPlanes };
                }
                else
                {
                    // A single clipping plane is stored negated too. ApplySectionCut negates it
                    // back, so a plane with normal (0,0,1) and distance 5 is saved as (0,0,-1) and
                    // -5 and restored to the original.
                    var nPlane = new vim.SPlane
                    {
                        Normal = (SceneBuilder.Instance.ClippingPlane.normal * -1f).ToVimVector3(),
                        Dist = -SceneBuilder.Instance.ClippingPlane.distance
                    };
                    data.sections = new vim.SSections { planes = new List<vim.SPlane> { nPlane } };
                }
            }
            else
            {
                data.sections = null;
            }

            // save sheet position
            if(clipping && Singleton<SceneSheet>.Instance.IsVisible())
            {
                // Sheet and viewport IDs are saved only while a section is active and the sheet is
                // visible; otherwise all three sheet fields are reset.
                var sheet = Singleton<SceneSheet>.Instance.currentSSheet;
                var sheetPort = Singleton<SceneSheet>.Instance.sheetPort;
                data.sheetGuid = sheet.guid;
                data.sheetViewPortId = sheetPort.Id;
                data.SheetPosition = Singleton<SceneSheet>.Instance.GetSheetContainer().position.ToVimVector3();
            }
            else
            {
                data.sheetGuid = string.Empty;
                data.sheetViewPortId = string.Empty;
                data.SheetPosition = new vim.Vector3();
            }

            // fill visibility
            data.sceneVisibility = (int)Scene.vimRoot.SceneVisibility;
            data.visibilityRoot = Scene.vimRoot.GetStates(); //VisibilityGroup
            data.discipline = Scene.vimRoot.DisciplineFilter;

            // fill colors
            data.colorRoot = Scene.vimRoot.GetColors(); //ColorGroup

            // fill phasing
            data.activePhaseName = SceneBuilder.Instance.PhaseName(Scene.vimRoot.ActivePhaseId); //ActivePhaseId
            data.scenePhaseState = (int)Scene.vimRoot.ScenePhaseState;
            data.phaseFilter = (int)Scene.vimRoot.PhaseFilter; //PhaseFilter

            // fill mode
            data.walkMode = !Singleton<FeaturesHlp>.Instance.FlyMode;
            data.cameraHeight = Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight;

            // The scene binding ID is stored when SceneBinding finds one; otherwise it is 0.
            var bind = new SceneBinding(data).GetBind();
            if (bind != null)
                data.sceneBind = bind.SceneId;
            else
                data.sceneBind = 0;

            return data;
        }
        /// <summary>
        /// Returns null when the scene root or SceneBuilder is missing. Otherwise it creates a
        /// perspective viewpoint with a fresh GUID in "N" format (32 hex digits, no dashes), places
        /// it at the given order and fills it from the scene.
        /// </summary>
        SViewPoint CreateSViewpoint(string title, int order)
        {
            if (Scene.vimRoot == null || SceneBuilder.Instance == null)
                return null;

            var vp = new SViewPoint
            {
                name = title,
                guid = Guid.NewGuid().ToString("N"),
                // fill in current mode
                viewType = SViewPoint.ViewType.View3DPerspective,
                // fill camera
                camera = new vim.CameraTransform { type = vim.CameraTransform.CameraType.Perspective },

                itemPosition = order,
                changedByUser = true,        // созданная сцена
            };

            return FillSViewpoint(vp);
        }

        // записываются данные назначенные вьюпоинту, при назначении (как будет проходить назначение) эти данные будут заменять данные из проекта
        public bool UpdateSceneData(ViewpointNode node)
        {
            if (node == null || LoadedProject.Instance == null)
                return false;

            vim.SViewPoint srcData = node.RawData;
            // The old state is turned into a string before the fill so that the log can show
            // before and after.
            var srcStr = TypeHelper.ToString2(srcData);
            // node.RawData is changed in place here. It stays changed even if the save below
            // reports no change.
            FillSViewpoint(srcData);

            try
            {
                ralveto.Project.ViewPoint vp = node.Document as ralveto.Project.ViewPoint;
                // A false result counts as failure and is shown to the user through Trace.Error.
                var changedProperties = vp.UpdateAndSave();
                if (!changedProperties)
                {
                    Trace.Error(string.Format(UserText.ErrorWhileChangingViepoint, node.Title));
                    return false;
                }

                Debug.LogFormat("data of '{0}' was updated, {1}\n=>\n{2}", node.Id, srcStr, TypeHelper.ToString2(node.RawData));
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                return false;
            }
        }
        /// <summary>
        /// Makes the node the project's home viewpoint. It returns false for a null node, a missing
        /// project, or a node that is already home.
        /// </summary>
        public bool SetHome(ViewpointNode node)
        {
            if (node == null)
                return false;

            ralveto.Project.ViewPoint item = node.Document as ralveto.Project.ViewPoint;

            var project = LoadedProject.Instance;
            if (project == null || project.HomeViewPoint == item) // no changes
                return false;

            project.HomeViewPoint = item;

            // The project value is read back after assignment, and the change is accepted only if
            // the UUIDs match.
            if (project.HomeViewPoint == null || project.HomeViewPoint.UUID != item.UUID)
            {
                Debug.LogError("Can't change home view point");
                string title = item != null ? item.sViewPoint.name : string.Empty;
                Trace.Error(string.Format(UserText.ErrorWhileSettingHomeViepoint, title));

                return false;
            }

            // On success the preview is refreshed and then the local HomeViewPoint is set, which
            // raises FireOnWasChanged.
            Singleton<ScreenshotMaker>.Instance.UpdatePreview();
            HomeViewPoint = node;
            return true;
        }

        /// <summary>
        /// Keeps the home viewpoint out of a deletion. It removes the home document from the
        /// deleted set, then walks up past every ancestor that is itself being deleted, whether
        /// through its fake node's document or by being selected. Example: with Root/A/B/Home and A
        /// selected, B's folder document is in the set, so the walk passes B and A and stops at
        /// Root. Home is then inserted into Root at A's index and its path is rebuilt from Root's
        /// Id.
        /// </summary>
        void RelocateHomeViewpointIfNeeded(ICollection<ralveto.Project.IDocument> deletedDocuments, ICollection<DocumentNode> selectedNodes)
        {
            if(HomeViewPoint == null || deletedDocuments == null || !deletedDocuments.Contains(HomeViewPoint.Document))
                return;

            // Removing the document from the set keeps Home out of the document deletion that
            // follows in DeleteNodes.
            deletedDocuments.Remove(HomeViewPoint.Document);

            CatalogNode deletedParent = HomeViewPoint.Parent as CatalogNode;
            CatalogNode currentParent = deletedParent;
            while (currentParent != null)
            {
                if ((currentParent.FakeNode == null || !deletedDocuments.Contains(currentParent.FakeNode.Document))
                    && (selectedNodes == null || !selectedNodes.Contains(currentParent)))
                    break;

                deletedParent = currentParent;
                currentParent = currentParent.Parent as CatalogNode;
            }

            // If the walk never moved, the immediate parent survives and Home stays where it is.
            if (currentParent == deletedParent)
                return;

            var curParent = HomeViewPoint.Parent as CatalogNode;
            curParent.RemoveChild(HomeViewPoint);

            int index = currentParent.IndexOf(deletedParent);
            currentParent.AddChild(HomeViewPoint, index);

            var path = currentParent.Id;
            ChangePath(HomeViewPoint, path);
        }

        /// <summary>
        /// Returns null for an empty list, for a missing project, or when nothing could be deleted.
        /// Every document under the selected nodes is removed from the project one by one. A
        /// failure on one document is logged and the loop moves on to the next.
        /// </summary>
        public override IList<DocumentNode> DeleteNodes(IList<DocumentNode> nodes)
        {
            if (nodes.Count == 0)
                return null;

            var project = LoadedProject.Instance;
            if (project == null)
            {
                Debug.LogError("loaded project is null, can't delete viewpoints");
                return null;
            }

            // The home viewpoint is relocated before anything is deleted, so its document is
            // already out of the set when the loop runs.
            ICollection<ralveto.Project.IDocument> folderDeletedDocuments = GetHierarchyDocuments(nodes);
            RelocateHomeViewpointIfNeeded(folderDeletedDocuments, nodes);

            // With no documents under the nodes the base deletion is used; the home viewpoint's
            // node is left out of it.
            if (folderDeletedDocuments == null || folderDeletedDocuments.Count == 0)
                return base.DeleteNodes(nodes.Where(node => node != HomeViewPoint).ToList());

            // A HashSet, because deleting a folder node can return children that were also
            // collected as separate documents.
            var deletedNodes = new HashSet<DocumentNode>();
            foreach (ralveto.Project.IDocument document in folderDeletedDocuments)
            {
                try
                {
                    string uuid = document.UUID;
                    string fullPath = TypeHelper.FullPath(document);

                    // The project document is removed first; its node is looked up only after that
                    // succeeds.
                    if (!document.Remove())
                    {
                        Debug.LogErrorFormat("Can't delete document: {0}", fullPath);
                        continue;
                    }

                    DocumentNode docNode = Find(uuid, Root);
                    if (docNode == null)
                    {
                        Debug.LogErrorFormat("can't find node for delete: {0}", fullPath);
                        continue;
                    }

                    CatalogNode parent = docNode.Parent as CatalogNode;
                    if (parent == null)
                    {
                        Debug.LogErrorFormat("can't get parent for node to delete child, id: {0}", docNode.Id);
                        continue;
                    }

                    deletedNodes.UnionWith(parent.DeleteChild(docNode));
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }

            if (deletedNodes.Count == 0)
                return null;

            FireOnWasDeleted(deletedNodes);
            return new List<DocumentNode>(deletedNodes);
        }
        /// <summary>
        /// Collects the documents of the given nodes and of all their descendants. The set removes
        /// duplicates when both a folder and something inside it are selected. Nodes with no
        /// document and no children add nothing, and an empty list gives null.
        /// </summary>
        public ICollection<ralveto.Project.IDocument> GetHierarchyDocuments(IList<DocumentNode> nodes)
        {
            if (nodes.Count == 0)
                return null;

            var docs = new HashSet<ralveto.Project.IDocument>();
            foreach (var item in nodes)
            {
                if(item.Document != null || item.ChildrenCount != 0)
                    CollectDocuments(item, docs);
            }

            return docs;
        }
        /// <summary>
        /// Depth-first. The node's own document is added before those of its children.
        /// </summary>
        private void CollectDocuments(DocumentNode node, HashSet<ralveto.Project.IDocument> documents)
        {
            if (node == null)
                return;

            if (node.Document != null)
                documents.Add(node.Document);

            for (int i = 0; i < node.ChildrenCount; i++)
                CollectDocuments(node.GetChild(i) as DocumentNode, documents);
        }
        /// <summary>
        /// Renames catalogs and viewpoint items and raises FireOnWasChanged only if the rename
        /// succeeded. Other node types and an unchanged title are ignored. The Watcher wraps the
        /// whole operation.
        /// </summary>
        public void ChangeTitle(DocumentNode node, string newTitle)
        {
            if (node == null || node.Title == newTitle)
                return;

            using (new Watcher($"title will be changed {node.Title} => {newTitle}"))
            {
                switch (node.NodeType)
                {
                    case DocumentNodeTypeEnum.Catalog:
                        {
                            bool res = ChangeTitle(node as ViewpointCatalogNode, newTitle);
                            if (!res)
                                break;

                            FireOnWasChanged();
                            break;
                        }
                    case DocumentNodeTypeEnum.Item:
                        bool res2 = ChangeTitle(node as ViewpointNode, newTitle);
                        if (!res2)
                            break;

                        FireOnWasChanged();
                        break;
                }
            }
        }
        /// <summary>
        /// The title is cleaned and made unique among siblings before it is set, then saved through
        /// the node's document. A false result from SaveChanges is reported to the user.
        /// </summary>
        bool ChangeTitle(ViewpointNode node, string newTitle)
        {
            newTitle = ValidateNewTitle(newTitle, node.Parent);
            try
            {
                node.Title = newTitle;
                var changed = node.Document.SaveChanges();
                if (!changed)
                {
                    Trace.Error(string.Format(UserText.ErrorWhileChangingViepoint, newTitle));
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                return false;
            }
        }
        /// <summary>
        /// Only the catalog node is renamed. Each direct child gets its path rebuilt from the
        /// catalog's new Id through ChangePath.
        /// </summary>
        bool ChangeTitle(ViewpointCatalogNode node, string newTitle)
        {
            newTitle = ValidateNewTitle(newTitle, node.Parent);
            try
            {
                node.Title = newTitle;

                // no documents in folder at the moment
                var path = node.Id;

                for (int i = 0; i < node.ChildrenCount; i++)
                {
                    var child = node.GetChild(i) as DocumentNode;
                    if (child == null)
                        continue;

                    ChangePath(child, path);
                }

                return true;
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                return false;
            }
        }
        /// <summary>
        /// An empty value becomes the default viewpoint title, and '/' is replaced. If the title is
        /// taken, ".1", ".2" and so on are appended to the base name: with "View" and "View.1"
        /// present, the result is "View.2".
        /// </summary>
        string ValidateNewTitle(string value, INode parent)
        {
            var newName = string.IsNullOrEmpty(value) ? UserText.DefaultViewpointTitle : ReplaceWrongSymbols(value);
            string res = newName;

            int count = 0;
            while (DoesTitlePresent(res, parent))
                res = string.Format("{0}.{1}", newName, ++count);

            return res;
        }
        /// <summary>
        /// '/' becomes '.', because Ids are split on '/' elsewhere in this class to build folder
        /// paths. "a/b" turns into "a.b".
        /// </summary>
        static string ReplaceWrongSymbols(string value)
        {
            value = value.Replace('/', '.');
            return value;
        }
        /// <summary>
        /// Exact, case-sensitive comparison with the titles of the parent's direct children. A null
        /// parent has no conflicts.
        /// </summary>
        bool DoesTitlePresent(string title, INode parent)
        {
            if (parent == null)
                return false;

            for (int i = 0; i < parent.ChildrenCount; i++)
            {
                var child = parent.GetChild(i) as DocumentNode;
                if (child.Title == title)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Pushes everything stored in the viewpoint onto the scene: camera, section cut, then
        /// visibility, discipline, colour and phase state on Scene.vimRoot. It returns early for a
        /// null node, a missing scene root, or a document that is not a viewpoint.
        /// </summary>
        void ApplySettingsStoredInViewpoint(ViewpointNode node, bool doesChangePositionImmediately)
        {
            if (node == null || Scene.vimRoot == null)
                return;

            Debug.LogFormat("_____________ apply setting stored in view point, doesChangePositionImmediately: {0}\n{1}", doesChangePositionImmediately, TypeHelper.ToString2(node.RawData));
            var prj = node.Document as ralveto.Project.ViewPoint;
            if (prj == null)
                return;

            ApplyCamera(prj.Camera, doesChangePositionImmediately);
            ApplySectionCut(prj);

            Scene.vimRoot.SceneVisibility = node.SceneVisibility;
            Scene.vimRoot.SetStates(node.VisibilityGroup);
            Scene.vimRoot.DisciplineFilter = node.Discipline;
            Scene.vimRoot.SetColors(node.ColorGroup);
            Scene.vimRoot.ActivePhaseId = node.ActivePhaseId;
            Scene.vimRoot.PhaseFilter = node.PhaseFilter;
            Scene.vimRoot.ScenePhaseState = node.ScenePhaseState;

            Singleton<FeaturesHlp>.Instance.FlyMode = node.FlyMode;
            // FlyMode is set on the line above before it is read here. In walk mode the
            // viewpoint's stored height is used; in fly mode it is the height the user set.
            Singleton<SettingsService>.Instance.CurrentSettings.CameraHeightSilence = !Singleton<FeaturesHlp>.Instance.FlyMode ? node.CameraHeight : Singleton<SettingsService>.Instance.CurrentSettings.CameraHeightSetByUser;

            Singleton<ObjectHighlighter>.Instance.RemoveHighlighting(); // выделение сбрасывается при назначении вьюпоинта
        }
        /// <summary>
        /// Converts the stored vectors to Unity space and hands them to FlyCamera, which receives
        /// the immediately flag unchanged.
        /// </summary>
        void ApplyCamera(vim.CameraTransform data, bool immediately)
        {
            Vector3 pos = data.Position.toUnity2();
            Vector3 forward = data.Forward.toUnity2();
            Vector3 up = data.Up.toUnity2();
            Singleton<AdvancedCamera>.Instance.FlyCamera(pos, forward, up, immediately);
        }
        /// <summary>
        /// Restores the stored section. No sections, or a plane count other than 1 or 6, turns
        /// clipping off and clears the sheet. Six planes rebuild a section box. One plane rebuilds
        /// a section plane and, if possible, its sheet.
        /// </summary>
        void ApplySectionCut(ralveto.Project.ViewPoint vp)
        {
            var sVP = vp.sViewPoint;
            if(vp.Sections == null)
            {
                if (SceneBuilder.Instance != null)
                    SceneBuilder.Instance.DisableClipping();

                Singleton<SectionPlaneModel>.Instance.ClearSheet();

                return;
            }

            if (vp.Sections.planes.Count == 6)
            {
                var planes = vp.Sections.planes;
                var dataPlanesIdxs = new List<int>(6);

                // Pairs each box plane with the first other plane whose normal is almost parallel
                // (|dot| > 0.8). Example: planes +x,+y,+z,-x,-y,-z give the indices [0,3,1,4,2,5].
                // Planes that already have a partner are skipped.
                for (int i = 0; i < 6; i++)
                {
                    if (dataPlanesIdxs.Contains(i))
                        continue;

                    var plane1 = planes[i];
                    for (int j = 0; j < 6; j++)
                    {
                        if (j == i)
                            continue;

                        var plane2 = planes[j];
                        if (Mathf.Abs(Vector3.Dot(plane1.Normal.ToV3(), plane2.Normal.ToV3())) > .8f)
                        {
                            dataPlanesIdxs.Add(i);
                            dataPlanesIdxs.Add(j);
                            break;
                        }
                    }
                }

                var normals = new List<Vector3>();
                var distances = new List<float>();
                foreach (vim.SPlane plane in planes)
                {
                    normals.Add(plane.Normal.toUnity2());
                    distances.Add((float)plane.Dist);
                }

                // Fewer than six indices means some plane had no parallel partner. Only an error
                // is logged in that case, and no box is set.
                if (dataPlanesIdxs.Count == 6)
                {
                    Debug.LogFormat("_____________ set section ___________\n" +
                        "plane 1, n: {0} d: {1}\n" +
                        "plane 2, n: {2} d: {3}\n" +
                        "plane 3, n: {4} d: {5}\n" +
                        "plane 4, n: {6} d: {7}\n" +
                        "plane 5, n: {8} d: {9}\n" +
                        "plane 6, n: {10} d: {11}",

                        planes[0].Normal.ToV3(), planes[0].Dist,
                        planes[1].Normal.ToV3(), planes[1].Dist,
                        planes[2].Normal.ToV3(), planes[2].Dist,
                        planes[3].Normal.ToV3(), planes[3].Dist,
                        planes[4].Normal.ToV3(), planes[4].Dist,
                        planes[5].Normal.ToV3(), planes[5].Dist);

                    Debug.LogFormat("_____________ transformed ___________\n" +
                        "plane 1, n: {0} d: {1}\n" +
                        "plane 2, n: {2} d: {3}\n" +
                        "plane 3, n: {4} d: {5}\n" +
                        "plane 4, n: {6} d: {7}\n" +
                        "plane 5, n: {8} d: {9}\n" +
                        "plane 6, n: {10} d: {11}",

                        normals[dataPlanesIdxs[0]], distances[dataPlanesIdxs[0]],
                        normals[dataPlanesIdxs[1]], distances[dataPlanesIdxs[1]],
                        normals[dataPlanesIdxs[2]], distances[dataPlanesIdxs[2]],
                        normals[dataPlanesIdxs[3]], distances[dataPlanesIdxs[3]],
                        normals[dataPlanesIdxs[4]], distances[dataPlanesIdxs[4]],
                        normals[dataPlanesIdxs[5]], distances[dataPlanesIdxs[5]]);

                    // Stored planes are saved negated, so the normals and distances are negated
                    // again here. The first index of each pair gives a normal; both indices give
                    // distances.
                    Singleton<SectionBoxModel>.Instance.SetSectionBox(
                        -normals[dataPlanesIdxs[0]], -distances[dataPlanesIdxs[0]],
                        -distances[dataPlanesIdxs[1]], -normals[dataPlanesIdxs[2]],
                        -distances[dataPlanesIdxs[2]], -distances[dataPlanesIdxs[3]],
                        -normals[dataPlanesIdxs[4]], -distances[dataPlanesIdxs[4]],
                        -distances[dataPlanesIdxs[5]], false);
                }
                else
                {
                    Debug.LogError("invalid cut form");
                }

                Singleton<SectionPlaneModel>.Instance.ClearSheet();
            }
            else if (vp.Sections.planes.Count == 1)
            {
                // The saved single plane is negated back into a Unity Plane and applied at the
                // origin.
                vim.SPlane plane = vp.Sections.planes[0];
                float dist = (float)plane.Dist;
                Vector3 normal = plane.Normal.toUnity2();
                Plane newPlane = new Plane(-normal, -dist);
                Singleton<SectionPlaneModel>.Instance.SetSectionPlane(newPlane, Vector3.zero);

                bool planeHasSheet = false;
                // восстанавливаем возможно сохраненный лист
                var sheetDocument = SheetsHelper.GetSheetDocByUnknownId(sVP.sheetGuid);
                // The sheet is restored only when both the sheet document and its viewport are
                // found. Otherwise the view is treated as a plain 3D section and the sheet is
                // cleared.
                if (sheetDocument != null && sheetDocument.sheet != null)
                {
                    vim.SViewPort viewPort = SheetsHelper.GetViewPort(sheetDocument.sheet, sVP.sheetViewPortId);
                    if (viewPort != null)
                    {
                        Singleton<SceneSheet>.Instance.SetSheet(sheetDocument, viewPort, vp.SheetPosition.toUnity2(), false);
                        planeHasSheet = true;
                    }
                }

                // Виды, для которых лист отсутствует, считаем 3д-видом
                if (!planeHasSheet)
                {
                    Singleton<SectionPlaneModel>.Instance.ClearSheet();
                }
            }
            else
            {
                // Any other plane count turns clipping off, the same as having no sections.
                if (SceneBuilder.Instance != null)
                    SceneBuilder.Instance.DisableClipping();

                Singleton<SectionPlaneModel>.Instance.ClearSheet();
            }
        }
    }
}
