/*
 * Draws the loaded scene objects each frame, either with one DrawMesh call per object and submesh
 * or in GPU-instanced batches, and also draws backlight meshes and runs the per-frame update.
 * Update takes a snapshot of the camera under envLock for the worker thread and runs queued load
 * and unload work within a tick budget. It then calls renderUpdate, which picks updateObjects, the
 * number of renderList entries that renderScene will draw next. A screenshot state machine (None,
 * Interval, Request, ExistInterval, Exist) renders the still scene into backupTexture in growing
 * object steps. While that image exists, renderScene skips scene drawing. FileMap_Begin and
 * FileMap_Map map the collider and mesh blob files through native calls and hand the collider data
 * pointers to the native side.
 */
using aux;
using Streaming;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

public sealed unsafe partial class SceneBuilder2 : SceneBuilder
{
    /// <summary>
    /// Looks up the node colour for this object and its created and demolished phase indices, then
    /// passes it to the colour overload below.
    /// </summary>
    private MaterialPropertyBlock GetMaterialPropertyBlock(scene.NodeId id, int phase_created_index, int phase_demolished_index)
    {
        Color32 color = Scene.vimRoot.GetColor(id, phase_created_index, phase_demolished_index);
        return this.GetMaterialPropertyBlock(color);
    }

    /// <summary>
    /// Returns the single shared tmpPropertyBlock, so each call overwrites the colour set by the
    /// call before it, and the caller must use the block before asking for another.
    /// </summary>
    private MaterialPropertyBlock GetMaterialPropertyBlock(Color32 color)
    {
        // ColorNone yields null, so the draw call runs with no property block and the materials
        // keep their own colours with no _ColorCoding override.
        if (TypeHelper.IsEquals(color, scene.NodeColor.ColorNone))
            return null;

        this.tmpPropertyBlock.SetColor("_ColorCoding", (Color)color);
        return this.tmpPropertyBlock;
    }

    /// <summary>
    /// The flag is static, so every SceneBuilder2 shares it. The setter is private, and it is only
    /// switched off when sketch mode is on.
    /// </summary>
    public static bool IsInstancingModeEnabled
    {
        get { return _isInstancingModeEnabled; }

        private set
        {
            if (_isInstancingModeEnabled == value)
                return;

            _isInstancingModeEnabled = value;
        }
    }

    /// <summary>
    /// Draws up to updateObjects entries of renderList. Transparent, point, MeshMemExt or
    /// non-instanced objects are drawn directly. All others are queued in renderItems, sorted and
    /// drawn in instanced runs. Backlights are drawn afterwards. Every draw is sent to renderCamera
    /// and repeated for depthCamera when that camera is present.
    /// </summary>
    public override void renderScene(Camera renderCamera, Camera depthCamera)
    {
        // While a screenshot image exists or is being built up step by step, the screen shows
        // backupTexture through RenderImage, so nothing is drawn here, backlights included. VR
        // mode always draws.
        if (ScreenShotExistOrInterval && !VRManager.VRForced)
            return;

        // With updateObjects at 0, no renderList entries are drawn this frame, but backlights
        // still are.
        if (_render && updateObjects > 0)
        {
            int renderItemsCount;

            bool showOnlySelected = showMode == ShowMode.OnlySelected;

            // Advances once for each frame that draws from renderList.
            materials_change_tick++;

            if (sceneDef.environment.sketchMode)
            {
                // Обьекты с прозрачными материалами не попадают в буффер и не могут быть нарисованы
                // с помощью DrawMeshInstanced. В попытке растеризовать сцену все нестандартные материалы,
                // возникают разные артефакты.
                IsInstancingModeEnabled = false; 
            }

            // Instancing needs both the shared flag and hardware support. If either is false,
            // every object takes the direct DrawMesh path.
            bool isInstancingModeEnabled = IsInstancingModeEnabled && SystemInfo.supportsInstancing;

            // renderList and renderItems are read and filled only while renderLock is held.
            lock (renderLock)
            {
                // skippedObjects counts only the objects rejected as invisible or meshless in this
                // frame.
                skippedObjects = 0;
                renderItemsCount = renderList.Count;
                int renderedItemsCount = 0;

                renderItems.Clear();

                for (int i = 0; i < renderItemsCount; ++i)
                {
                    ObjectMem objMem = renderList[i];

                    // Objects that are not loaded, or that already have an instance, are skipped
                    // without counting toward any total.
                    if (!objMem.IsLoaded || objMem.instance != null)
                        continue;

                    bool visible_toBeRightRendering;
                    // The second result from IsVisible is passed on to tryChangeShader below.
                    bool visible = objMem.IsVisible(out visible_toBeRightRendering);
                    if (visible == false)
                    {
                        skippedObjects++;
                        continue;
                    }

                    Mesh mesh = objMem.meshMem.GetForRender(objMem);
                    if (mesh == null)
                    {
                        skippedObjects++;
                        continue;
                    }

                    // In OnlySelected mode only MeshMemExt meshes are drawn. Other objects are
                    // skipped without touching skippedObjects or the draw limit.
                    if (showOnlySelected && !(objMem.meshMem is MeshMemExt))
                        continue;

                    tryChangeShader(objMem, visible_toBeRightRendering);


                    MaterialMem[] materialMem = objMem.materialsMem;
                    // An object with no materials is skipped and does not count toward
                    // updateObjects.
                    if (materialMem.Length == 0)
                        continue;

                    // Only the first material's type decides whether the object counts as
                    // transparent, and so which draw path it takes.
                    vim.MaterialDef materialDef = materialMem[0].def;

                    bool isTriTrans = (materialDef.materialType == vim.MaterialDef.MaterialType.IGTriangleTransparent || materialDef.materialType == vim.MaterialDef.MaterialType.IGTriangleTransparentTextured);
                    bool isPoints = (objMem.meshMem.instance.def.topology == vim.MeshDef.MeshTopology.Points);

                    // Transparent triangles, point clouds and MeshMemExt meshes always take the
                    // direct path, even when instancing is on.
                    if (!isInstancingModeEnabled || isTriTrans || isPoints || (objMem.meshMem is MeshMemExt))
                    {
                        // Builds the object's node id with -1 as the last part, used only to look
                        // up its colour.
                        scene.NodeId id = scene.NodeId.CreateObject(objMem.scene_index, objMem.level_index, objMem.semanticType_index, -1);
                        Matrix4x4 m = objMem.instanceMatrix;

                        Material[] materials = objMem.materials;

                        MaterialPropertyBlock mp = this.GetMaterialPropertyBlock(id, objMem.phase_created_index, objMem.phase_demolished_index);

                        // Material i2 is drawn with submesh i2 of the same mesh.
                        for (int i2 = 0; i2 < materials.Length; ++i2)
                        {
                            // Depth test only if it is not trans or points
                            bool depthTest = !isTriTrans && !isPoints;

                            // In orth mode increase point size to avoid point holes
                            if (isPoints)
                            {
                                // Orthographic cameras use CloudPointSiseForOrthographic.
                                // Perspective cameras use PointCloudSizeAdoptedForGraphicAPI.
                                float pointSize = renderCamera.orthographic ? SettingsService.Instance.CurrentSettings.CloudPointSiseForOrthographic : SettingsService.Instance.CurrentSettings.PointCloudSizeAdoptedForGraphicAPI;
                                materials[i2].SetFloat("_PointSize", pointSize);
                            }

                            // In this overload the two trailing booleans are castShadows and
                            // receiveShadows. Transparent and point objects therefore neither cast
                            // nor receive shadows.
                            UnityEngine.Graphics.DrawMesh(mesh, m, materials[i2], 0, renderCamera, i2, mp, depthTest, depthTest);

                            if (depthCamera != null)
                                UnityEngine.Graphics.DrawMesh(mesh, m, materials[i2], 0, depthCamera, i2, mp, depthTest, depthTest);
                        }
                    }
                    else
                    {
                        // On the instanced path the object is only recorded, with its mesh index,
                        // first material index and colour. These are the fields the later sort can
                        // group by.
                        scene.NodeId id = scene.NodeId.CreateObject(objMem.scene_index, objMem.level_index, objMem.semanticType_index, -1);
                        RenderItemInstance renderItemInstance = new RenderItemInstance();
                        renderItemInstance.obj = objMem;
                        renderItemInstance.meshIndx = objMem.meshMem.indx;
                        renderItemInstance.materialIndx = materialMem[0].indx;
                        renderItemInstance.color32 = Scene.vimRoot.GetColor(id, objMem.phase_created_index, objMem.phase_demolished_index);
                        renderItems.Add(renderItemInstance);
                    }

                    // Only objects that were drawn or queued count. With updateObjects = 500, the
                    // first 500 such entries of renderList are handled and the rest wait for a
                    // later frame.
                    if (++renderedItemsCount >= updateObjects)
                    {
                        break;
                    }
                }

                // Draws the queued items in runs of items that Compare treats as equal. A run of
                // one uses DrawMesh, and longer runs use DrawMeshInstanced.
                if (isInstancingModeEnabled && renderItems.Count > 0)
                {
                    // The sort places items that Compare treats as equal next to each other, so
                    // each run is one contiguous slice.
                    renderItems.Sort(SceneBuilder2.RenderItemInstance.Compare);

                    // i0 marks the start of a run and i1 scans ahead. A run ends at a differing
                    // item, at the end of the list, or at 1023 items, which is Unity's per-call
                    // instancing limit. For example, 2500 equal items are drawn as runs of 1023,
                    // 1023 and 454.
                    for (int i0 = 0, i1 = 1; i0 < renderItems.Count; ++i1)
                    {
                        if (i1 < renderItems.Count && SceneBuilder2.RenderItemInstance.Compare(renderItems[i0], renderItems[i1]) == 0 && ((i1 - i0) < 1023))
                            continue;

                        ObjectMem obj = renderItems[i0].obj;
                        // The mesh and materials come from the run's first item, and every item in
                        // the run is drawn with them.
                        Mesh mesh = obj.meshMem.GetForRender(obj);

                        // A run of one item is drawn like the direct path, but with shadows cast
                        // and received. i0++ then lands on i1.
                        if ((i1 - i0) == 1)
                        {
                            Matrix4x4 m = obj.instanceMatrix;
                            Material[] materiall = obj.materials;

                            RenderItemInstance renderItemInstance = renderItems[i0];

                            // A single colour applies to the whole run: the colour of its first
                            // item.
                            MaterialPropertyBlock materialPropBlock = this.GetMaterialPropertyBlock(renderItemInstance.color32);

                            for (int si = 0; si < materiall.Length; si++)
                            {
                                UnityEngine.Graphics.DrawMesh(mesh, m, materiall[si], 0, renderCamera, si, materialPropBlock, true, true);
                                if (depthCamera != null)
                                    UnityEngine.Graphics.DrawMesh(mesh, m, materiall[si], 0, depthCamera, si, materialPropBlock, true, true);
                            }

                            i0++;
                        }
                        else
                        {
                            renderMatrices.Clear();

                            RenderItemInstance renderItemInstance = renderItems[i0];

                            MaterialPropertyBlock materialPropBlock = this.GetMaterialPropertyBlock(renderItemInstance.color32);

                            // Collects each run item's matrix and moves i0 forward to i1, the
                            // start of the next run.
                            for (; i0 < i1; i0++)
                                renderMatrices.Add(renderItems[i0].obj.instanceMatrix);

                            Material[] materiall = obj.materials;

                            for (int si = 0; si < materiall.Length; si++)
                            {
                                // The view camera gets no shadow casting or receiving. The
                                // depthCamera pass turns both on.
                                UnityEngine.Graphics.DrawMeshInstanced(mesh, si, materiall[si], renderMatrices, materialPropBlock, UnityEngine.Rendering.ShadowCastingMode.Off, false, 0, renderCamera);
                                if (depthCamera != null)
                                    UnityEngine.Graphics.DrawMeshInstanced(mesh, si, materiall[si], renderMatrices, materialPropBlock, UnityEngine.Rendering.ShadowCastingMode.On, true, 0, depthCamera);
                            }

                            renderMatrices.Clear();
                        }
                    }

                    // renderItems is emptied so that stale ObjectMem references do not stay in the
                    // list between frames.
                    renderItems.Clear();
                }
            }
        }

        // Backlights are drawn every frame that reaches this point, even when updateObjects is 0.
        // Only submesh 0 is drawn, using the backlight material.
        if (backlightObjects.Count > 0)
        {
            foreach (KeyValuePair<SceneBuilder2.ObjectColliderMem, SceneBuilder2.BacklightObjectWrapper> backlight in backlightObjects)
            {
                SceneBuilder2.BacklightObjectWrapper backlightObject = backlight.Value;
                // Wrappers that are missing their mesh or object are skipped.
                if (backlightObject == null || backlightObject.backlightMesh == null || backlightObject.backlightObject == null)
                    continue;

                UnityEngine.Graphics.DrawMesh(backlightObject.backlightMesh, backlightObject.backlightObject.instanceMatrix, backlightObject.backlightMaterial, 0, renderCamera, 0);
                if (depthCamera != null)
                    UnityEngine.Graphics.DrawMesh(backlightObject.backlightMesh, backlightObject.backlightObject.instanceMatrix, backlightObject.backlightMaterial, 0, depthCamera, 0);
            }
        }
    }

    /// <summary>
    /// True only once the full image is ready (Exist), not while it is still being built up
    /// (ExistInterval).
    /// </summary>
    public override bool IsScreenShotExist()
    {
        return screenShotState == ScreenShotState.Exist;
    }

    /// <summary>
    /// When screenShotTop is set, renderUpdate moves straight to a screenshot request. It cannot be
    /// switched on in VR. Switching it off wakes the worker thread so loading can resume.
    /// </summary>
    public override bool ScreenShotTop
    {
        get { return screenShotTop; }

        set
        {
            if (value && VRManager.VRForced)
                return;

            screenShotTop = value;

            if (screenShotTop == false)
                threadWakeup();
        }
    }

    /// <summary>
    /// Both states mean backupTexture holds a usable image, so renderScene skips drawing and
    /// RenderImage returns the texture.
    /// </summary>
    private bool ScreenShotExistOrInterval
    {
        get { return (screenShotState == ScreenShotState.Exist || screenShotState == ScreenShotState.ExistInterval); }
    }

    /// <summary>
    /// Sun shafts and post effects are switched off while a screenshot is requested or complete. In
    /// every other state, ExistInterval included, post effects are on and sun shafts follow the
    /// settings.
    /// </summary>
    private void UpdatePostEffectsByScreenShotState()
    {
        if (VRManager.VRForced)
            return;

        var mainCamera = UnityHelpers.Camera3d;

        if (mainCamera == null)
            return;

        SunShafts sunShafts = mainCamera.GetComponent<SunShafts>();

        switch (screenShotState)
        {
            case ScreenShotState.Request:
            case ScreenShotState.Exist:
                {
                    if (sunShafts != null)
                        sunShafts.enabled = false;

                    PostEffectsEnabled = false;
                    break;
                }
            default:
                {
                    if ((sunShafts != null) && (Singleton<SettingsService>.Instance != null))
                    {
                        sunShafts.enabled = Singleton<SettingsService>.Instance.CurrentSettings.SunShafts;
                    }

                    PostEffectsEnabled = true;
                    break;
                }
        }
    }

    /// <summary>
    /// Runs only in the Request state. It makes sure backupTexture matches the current 3D view
    /// size, renders into it, and then moves the state on according to how many objects the image
    /// covered.
    /// </summary>
    public override void renderMakeScreenshot()
    {
        if (VRManager.VRForced)
            return;

        if (screenShotState != SceneBuilder2.ScreenShotState.Request)
            return;

        // A texture whose size no longer matches the view is released, and a new one is created
        // below.
        if (backupTexture != null)
        {
            int width = UnityHelpers.Width3d;
            int height = UnityHelpers.Height3d;

            if (backupTexture.width != width || backupTexture.height != height)
            {
                TextureHelper.ReleaseRenderTexture(backupTexture);
                backupTexture = null;
            }
        }

        if (backupTexture == null)
        {
            int depth = 24;

            bool isHdrEnabled = Singleton<SettingsService>.Instance.CurrentSettings.HDR;
            RenderTextureFormat format = isHdrEnabled ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default;

            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default;
            // QualitySettings.antiAliasing is 0 when anti-aliasing is off, but a render texture
            // needs at least 1 sample, hence the Max.
            int antiAliasing = Math.Max(1, QualitySettings.antiAliasing);
            RenderTextureMemoryless memoryless = RenderTextureMemoryless.None;
            VRTextureUsage vrUsage = VRTextureUsage.
                None;

            int width = UnityHelpers.Width3d;
            int height = UnityHelpers.Height3d;
            backupTexture = TextureHelper.GetRenderTexture("SceneBuilder2 screenshot backup", true, width, height, depth, format, readWrite, antiAliasing, memoryless, vrUsage);
        }


        bool imgRenderStatus = Singleton<ScreenshotMaker>.Instance.RenderToTarget(backupTexture);

        if (imgRenderStatus)
        {
            // The image is final when the last step included every loaded object, or when
            // screenShotTop forces it. Otherwise the interval timer restarts, and renderUpdate
            // adds another step after 2000 ticks.
            if (screenShotRequestObjectsAll == screenShotRequestObjects || screenShotTop)
                screenShotState = ScreenShotState.Exist;
            else
            {
                screenShotIntervalStart = Environment.TickCount;
                screenShotState = ScreenShotState.ExistInterval;
            }
        }
        else
        {
            // When rendering fails, the saved updateObjects and speed are restored and the state
            // machine starts again from None.
            if (screenShotState != SceneBuilder2.ScreenShotState.None)
            {
                updateObjectRestore();
                screenShotState = SceneBuilder2.ScreenShotState.None;
            }
        }

        UpdatePostEffectsByScreenShotState();
    }

    /// <summary>
    /// Has no effect while screenShotTop is set. Otherwise it cancels any screenshot state,
    /// restores the saved draw counts and wakes the worker thread.
    /// </summary>
    public override void renderDisableScreenshotRequest()
    {
        if (!screenShotTop)
        {
            if (screenShotState != SceneBuilder2.ScreenShotState.None)
            {
                updateObjectRestore();
                screenShotState = SceneBuilder2.ScreenShotState.None;
            }

            threadWakeup();

            UpdatePostEffectsByScreenShotState();
        }
    }

    /// <summary>
    /// Frees backupTexture, clears screenShotTop and returns the state machine to None.
    /// </summary>
    private void renderDeleteScreenshot()
    {
        if (backupTexture != null)
        {
            TextureHelper.ReleaseRenderTexture(backupTexture);
            backupTexture = null;
        }

        screenShotTop = false;
        if (screenShotState != SceneBuilder2.ScreenShotState.None)
        {
            updateObjectRestore();
            screenShotState = SceneBuilder2.ScreenShotState.None;
        }

        UpdatePostEffectsByScreenShotState();
    }

    /// <summary>
    /// Null unless the state is Exist or ExistInterval.
    /// </summary>
    public override RenderTexture RenderImage
    {
        get { return ScreenShotExistOrInterval ? backupTexture : null; }
    }

    /// <summary>
    /// Returns a draw count of at most n, moving step by step from updateObjects. The target is how
    /// many objects fit in maxTime at the smoothed objects-per-second rate updateObjectsSpeed. dt
    /// is the frame time minus the time spent on work in Update.
    /// </summary>
    private int computeUpdateObjects(int n)
    {
        float minTime = 0;
        float maxTime = updateObjectsTime;
        if (VRManager.VRForced)
            maxTime = updateObjectsTimeVR;

        // With a target frame rate, both the smoothing weight delta and minTime become one frame's
        // time: 1/60 s at 60 fps. Without one, delta is 0.03 and minTime is 0.
        float delta = 0.03f;
        if (Application.targetFrameRate > 0)
        {
            delta = 1.0f / Application.targetFrameRate;
            minTime = 1.0f / Application.targetFrameRate;
            if (maxTime < minTime)
                maxTime = minTime;
        }

        // workDeltaTime is subtracted so that load work done in Update is not counted as rendering
        // cost.
        float dt = updateDeltaTime() - workDeltaTime;
        if (dt > minTime * 1.01f)
        {
            // The first measurement sets the speed directly. Later ones blend in with weight
            // delta.
            if (updateObjectsSpeed == 0f)
                updateObjectsSpeed = updateObjects / dt;
            else
                updateObjectsSpeed = updateObjectsSpeed * (1f - delta) + updateObjects / dt * delta;

            // Adjusts only when dt falls outside the band maxTime ± updateObjectsTime × maxTime.
            // For example, with maxTime 0.05 and updateObjectsTime 0.05, the band is 0.0475 to
            // 0.0525 s.
            if ((dt < maxTime - updateObjectsTime * maxTime) || (maxTime + updateObjectsTime * maxTime < dt))
            {
                // When n is below updateObjects, fewer objects are loaded than currently drawn,
                // and n is returned unchanged.
                if (n >= updateObjects)
                {
                    int uo = (int)(maxTime * updateObjectsSpeed);
                    if (uo == 0)
                        uo = 1;

                    if (n > uo)
                    {
                        // Moves a delta fraction toward the target. With updateObjects 1000,
                        // target 500 and delta 0.03: 970 + 15 + 0.5 = 985.5, giving 985. A result
                        // equal to updateObjects is bumped by one so the count never stalls.
                        uo = (int)(updateObjects * (1f - delta) + uo * delta + 0.5f);
                        if (uo == updateObjects)
                            uo = updateObjects + 1;

                        if (n > uo)
                            n = uo;
                    }
                }
            }
            else
            {
                // Inside the band the current count is kept, capped by n.
                if (n > updateObjects)
                    n = updateObjects;
            }
        }
        else
        {
            // A frame faster than minTime resets the speed estimate and grows the count toward n.
            // With updateObjects 1000, n 5000 and delta 0.03: 970 + 150 + 0.5 = 1120.5, giving
            // 1120.
            updateObjectsSpeed = 0;
            if (n > updateObjects)
            {
                int uo = (int)(updateObjects * (1f - delta) + n * delta + 0.5f);
                if (uo == updateObjects)
                    uo = updateObjects + 1;

                if (n > uo)
                    n = uo;
            }
        }

        return n;
    }

    /// <summary>
    /// Saves the count and speed before a screenshot sequence changes updateObjects, so that
    /// updateObjectRestore can put them back when the sequence is cancelled.
    /// </summary>
    private void updateObjectSave()
    {
        updateObjects_save = updateObjects;
        updateObjectsSpeed_save = updateObjectsSpeed;
    }

    private void updateObjectRestore()
    {
        updateObjects = updateObjects_save;
        updateObjectsSpeed = updateObjectsSpeed_save;
    }

    /// <summary>
    /// Counts the loaded objects in renderList and caches the result. execWorks sets the cache to
    /// -1 after each load or unload, which forces a recount.
    /// </summary>
    private int renderListLoadedCount()
    {
        if (_renderListLoadedCount < 0)
        {
            int c = 0;
            foreach (ObjectMem objMem in this.renderList)
                if (objMem.IsLoaded)
                    c++;

            _renderListLoadedCount = c;
        }

        return _renderListLoadedCount;
    }

    /// <summary>
    /// Picks the next updateObjects from the loaded-object count and the screenshot state, and
    /// moves that state on.
    /// </summary>
    private void renderUpdate()
    {
        fromRenderListBuf();

        int loadedObjectCount = renderListLoadedCount();

        // Forced screenshot: from None or an interval state the request is made at once, and in
        // Request or Exist the current count is held.
        if (screenShotTop)
            switch (screenShotState)
            {
                case SceneBuilder2.ScreenShotState.None:
                    {
                        loadedObjectCount = computeUpdateObjects(loadedObjectCount);
                        updateObjectSave();
                        screenShotState = SceneBuilder2.ScreenShotState.Request;
                        (Scene.vimRoot as Scene2).renderScreenShotRequest();
                        break;
                    }
                case SceneBuilder2.ScreenShotState.Interval:
                case SceneBuilder2.ScreenShotState.ExistInterval:
                    {
                        loadedObjectCount = updateObjects;
                        screenShotState = SceneBuilder2.ScreenShotState.Request;
                        (Scene.vimRoot as Scene2).renderScreenShotRequest();
                        break;
                    }
                case SceneBuilder2.ScreenShotState.Request:
                case SceneBuilder2.ScreenShotState.Exist:
                    {
                        loadedObjectCount = updateObjects;
                        break;
                    }
            }
        else if (updateObjects > 0)
        {
            switch (screenShotState)
            {
                case SceneBuilder2.ScreenShotState.None:
                    {
                        // In AVI mode the state stays None and every loaded object is drawn.
                        if (IsAviMode)
                            break;

                        loadedObjectCount = computeUpdateObjects(loadedObjectCount);

                        // The interval timer starts only after a frame where the camera did not
                        // move, no loads ran and memory stayed within its limit.
                        if (envCameraTransformChanged || updateObjectsChanged || strategyMemCurGtMax)
                            break;

                        screenShotInterval = Singleton<SettingsService>.Instance.CurrentSettings.ScreenShotInterval;
                        updateObjectSave();
                        screenShotIntervalStart = Environment.TickCount;
                        screenShotState = SceneBuilder2.ScreenShotState.Interval;
                        break;
                    }
                case SceneBuilder2.ScreenShotState.Interval:
                    {
                        // Any camera move, load or memory overflow during the wait cancels it and
                        // restores the saved counts.
                        if (envCameraTransformChanged || updateObjectsChanged || strategyMemCurGtMax)
                        {
                            updateObjectRestore();
                            loadedObjectCount = computeUpdateObjects(loadedObjectCount);
                            screenShotState = SceneBuilder2.ScreenShotState.None;
                            break;
                        }

                        int deltaTicks = SceneBuilder.DeltaTicks(Environment.TickCount, screenShotIntervalStart);
                        if (deltaTicks > screenShotInterval)
                        {
                            // Splits the loaded objects into k steps, with k between 1 and 8. For
                            // example, 10000 loaded and updateObjects 2000 gives k = 5 and a step
                            // of 2000. The first request then renders 2000 objects, and each later
                            // step adds 2000.
                            int k = loadedObjectCount / updateObjects;
                            if (k < 1)
                                k = 1;
                            else if (k > 8)
                                k = 8;

                            screenShotRequestObjectsStep = loadedObjectCount / k;
                            if (screenShotRequestObjectsStep == 0)
                                screenShotRequestObjectsStep = 1;

                            screenShotRequestObjects = screenShotRequestObjectsStep;
                            screenShotRequestObjectsAll = loadedObjectCount;

                            loadedObjectCount = screenShotRequestObjects;

                            screenShotState = SceneBuilder2.ScreenShotState.Request;
                            (Scene.vimRoot as Scene2).renderScreenShotRequest();
                        }
                        else
                        {
                            // Still waiting: the count keeps adapting, and the save is refreshed
                            // so a cancel restores the latest values.
                            loadedObjectCount = computeUpdateObjects(loadedObjectCount);
                            updateObjectSave();
                        }

                        break;
                    }
                case SceneBuilder2.ScreenShotState.Request:
                    {
                        // While the request is pending, the count stays where it was.
                        loadedObjectCount = updateObjects;
                        break;
                    }
                case SceneBuilder2.ScreenShotState.ExistInterval:
                    {
                        // A camera move, or a loaded count that differs from the one the image was
                        // started with, throws the partial image away.
                        if (envCameraTransformChanged || screenShotRequestObjectsAll != loadedObjectCount)
                        {
                            updateObjectRestore();
                            loadedObjectCount = computeUpdateObjects(loadedObjectCount);
                            screenShotState = SceneBuilder2.ScreenShotState.None;
                            UpdatePostEffectsByScreenShotState();
                        }
                        else if (this.strategyMemCurGtRed || this.strategy_LowMemoryWarning_activated)
                        {
                            // Under memory pressure the partial image is kept as final, and no
                            // further steps are made.
                            screenShotState = SceneBuilder2.ScreenShotState.Exist;
                            loadedObjectCount = updateObjects;
                        }
                        else
                        {
                            int deltaTicks = SceneBuilder.DeltaTicks(Environment.TickCount, screenShotIntervalStart);
                            // Every 2000 ticks the next step adds screenShotRequestObjectsStep
                            // objects, capped at the full count, and requests a new render.
                            if (deltaTicks > 2000)
                            {
                                screenShotRequestObjects += screenShotRequestObjectsStep;
                                if (screenShotRequestObjects > screenShotRequestObjectsAll)
                                    screenShotRequestObjects = screenShotRequestObjectsAll;

                                loadedObjectCount = screenShotRequestObjects;

                                screenShotState = SceneBuilder2.ScreenShotState.Request;
                                (Scene.vimRoot as Scene2).renderScreenShotRequest();
                            }
                            else
                                loadedObjectCount = updateObjects;
                        }

                        break;
                    }
                case SceneBuilder2.ScreenShotState.Exist:
                    {
                        // A completed image stays valid until the camera moves or the loaded count
                        // changes.
                        if (envCameraTransformChanged || screenShotRequestObjectsAll != loadedObjectCount)
                        {
                            updateObjectRestore();
                            loadedObjectCount = computeUpdateObjects(loadedObjectCount);
                            screenShotState = SceneBuilder2.ScreenShotState.None;
                            UpdatePostEffectsByScreenShotState();
                        }
                        else
                            loadedObjectCount = updateObjects;

                        break;
                    }
            }
        }

        // The chosen count becomes the draw limit for renderScene, and the load-change flag is
        // cleared once it has been seen.
        updateObjects = loadedObjectCount;
        updateObjectsChanged = false;
    }

    /// <summary>
    /// Runs each frame. With the camera disabled (outside VR and AVI mode) it only runs unload
    /// work. Otherwise it applies backlight requests, snapshots the camera for the worker thread,
    /// runs load work and picks the next draw count.
    /// </summary>
    public override void Update()
    {
        Camera camera = getMainCamera();

        if (checkCameraEnable && VRManager.VRForced == false && !camera.enabled && !IsAviMode)
        {
            // The next frame skips updateTimer, so the time spent while disabled is not measured
            // as a frame.
            this.updateIgnorePrevTick = true;
            if (this.worksList != null)
                this.execWorks(10, true);
        }
        else
        {

            bool isCameraDisabled = !camera.enabled;

            if (!this.updateIgnorePrevTick)
                this.updateTimer();

            this.updateIgnorePrevTick = false;

            int frameStartTicks = Environment.TickCount;

            int backlightCount = this.backlightObjectsRequest.Count;
            if (backlightCount > 0)
            {
                // The keys are copied first so the loop does not hold an enumerator over
                // backlightObjectsRequest while BackLightWithColor runs. The requests are applied
                // again every frame.
                Dictionary<ObjectColliderMem, ObjectHighlighter.HighlightColor>.KeyCollection keys = this.backlightObjectsRequest.Keys;
                this.backlightObjectsTmp.Clear();
                foreach (SceneBuilder2.ObjectColliderMem key in keys)
                    this.backlightObjectsTmp.Add(key);

                for (int i = 0; i < backlightCount; i++)
                {
                    ObjectColliderMem obj = this.backlightObjectsTmp[i];
                    ObjectHighlighter.HighlightColor highlightColor = this.backlightObjectsRequest[obj];
                    obj.BackLightWithColor(true, highlightColor.color, highlightColor.clash, highlightColor.opaque);
                }

                this.backlightObjectsTmp.Clear();
            }

            this.SceneStreamingInProgress = strategy_cur_mem_buf > 0;

            if (this.worksList != null)
            {
                bool envCameraTransformChangedLocal = false;

                // The env* fields form the camera snapshot that the worker thread reads. They are
                // written only while envLock is held.
                lock (this.envLock)
                {
                    // A disabled camera is enabled just for the snapshot, and re-disabled at the
                    // end of this block.
                    if (isCameraDisabled)
                        camera.enabled = true;

                    // Movement counts once the position shifts by at least updateObjectsTime
                    // units, or the Euler angles change by 0.001.
                    bool camChangedPos = Vector3.Distance(envCameraLastPosition, cameraTransform.position) >= updateObjectsTime;
                    bool camChangedRot = Vector3.Distance(envCameraLastRotation.eulerAngles, cameraTransform.rotation.eulerAngles) >= 0.001f;

                    if (camChangedPos || camChangedRot)
                    {
                        envCameraTransformChanged = true;
                        envCameraLastPosition = cameraTransform.position;
                        envCameraLastRotation = cameraTransform.rotation;
                        envCameraTransformChangedLocal = true;
                    }
                    else
                    {
                        // Records the tick of the first still frame. Half a second of stillness in
                        // perspective raises the work budget below.
                        if (envCameraTransformChanged)
                            envCameraTransformNotChangedStartTick = Environment.TickCount;

                        envCameraTransformChanged = false;
                    }

                    // see main camera properties
                    envCameraPos = cameraTransform.position;
                    envCameraOrtho = getMainCamera().orthographic;
                    envLimitPriority = computeLimitPriority(getMainCamera());
                    envNearClipPlane = getMainCamera().nearClipPlane;
                    envFarClipPlane = getMainCamera().farClipPlane;


                    // With no sun shadows, the shadow clip distance is 0.
                    if (Sun.shadows == LightShadows.None)
                        envShadowClipPlane = 0;
                    else
                        envShadowClipPlane = UnityEngine.QualitySettings.shadowDistance;

                    envFrustumPlanes = GeometryUtility.CalculateFrustumPlanes(getMainCamera());

                    if (Clipping && IsSectionClipping)
                    {
                        if (IsClippingCube)
                        {
                            envFrustumPlanesClip = envFrustumPlanesClip6;

                            List<Plane> cbp_ = this.clippingBoxPlanes;
                            // Each box plane is a struct copy, so clippingBoxPlanes itself is left
                            // unchanged. Negating both the normal and the distance flips the side
                            // the plane faces.
                            for (int i_ = 0; i_ < 6; ++i_)
                            {
                                Plane cbp = cbp_[i_];
                                cbp.normal.Normalize();
                                cbp.normal = -cbp.normal;
                                cbp.distance = -cbp.distance;
                                envFrustumPlanesClip6[i_] = cbp;
                            }
                        }
                        else
                        {
                            // A single clipping plane uses the one-element array, flipped in the
                            // same way.
                            envFrustumPlanesClip = envFrustumPlanesClip1;

                            Plane plane = ClippingPlane;
                            plane.normal.Normalize();
                            plane.normal = -plane.normal;
                            plane.distance = -plane.distance;
                            envFrustumPlanesClip1[0] = plane;
                        }
                    }
                    else
                        envFrustumPlanesClip = null;

                    envCollisionsDetector = Singleton<FeaturesHlp>.Instance.CollisionsExistAndEnabled;

                    renderAllAround =
                        Singleton<ViewerIglooControllerBridge>.Instance.iglooModeIsActive ||
                        Singleton<SublimeViewerBridge>.Instance.IsActive;

                    envBoxPlanes = GenerateBoxPlanesAroundPoint(envCameraPos, envFarClipPlane);
                    envVPMatrix = camera.projectionMatrix * camera.worldToCameraMatrix;

                    // A show-mode change is copied into its env copy, and the worker thread is
                    // woken.
                    if (this.showMode_changed)
                    {
                        this.envShowMode_changed = true;
                        this.envShowMode = this.showMode;
                        this.showMode_changed = false;
                        envCameraTransformChangedLocal = true;
                    }

                    // A selection change replaces the env copy of mapSelected and wakes the worker
                    // thread.
                    if (this.mapSelected_changed)
                    {
                        this.mapSelected_changed = false;
                        this.envMapSelected_changed = true;
                        this.envMapSelected.clear();
                        this.envMapSelected.putAll(this.mapSelected);
                        envCameraTransformChangedLocal = true;
                    }

                    //Disable only if the camera was disabled
                    if (isCameraDisabled)
                        camera.enabled = false;
                }

                // Wakes the worker thread after camera, show-mode, selection or clipping-mode
                // changes.
                if (envCameraTransformChangedLocal || this.envClippingModeChanged)
                    this.threadWakeup();

                this.envClippingModeChanged = false;

                int maxTicks = 10;

                // The budget rises from 10 to 100 ticks once a perspective camera has been still
                // for over 500 ticks.
                if (!envCameraOrtho && !envCameraTransformChanged && SceneBuilder.DeltaTicks(Environment.TickCount, envCameraTransformNotChangedStartTick) > 500)
                    maxTicks = 100;

                execWorks(maxTicks, false);

                strategyCheckAppMem(true);

                // Time spent here so far, in seconds. computeUpdateObjects subtracts it from the
                // frame time.
                this.workDeltaTime = SceneBuilder.DeltaTicks(Environment.TickCount, frameStartTicks) * 0.001f;
                // The draw count only changes when a frame will actually be drawn.
                if (camera.enabled || VRManager.VRForced || IsAviMode)
                    renderUpdate();
            }
        }
    }

    /// <summary>
    /// Processes the head of worksList until maxTicks have passed, after first removing any queued
    /// MeshMemExt meshes. The time check runs before each item, so the last item can run past the
    /// budget.
    /// </summary>
    private void execWorks(int maxTicks, bool onlyUnload)
    {
        int startTicks = Environment.TickCount;
        lock (this.removeMeshList)
        {
            if (this.removeMeshList.Count > 0)
            {
                foreach (MeshMemExt meshMemExt in this.removeMeshList)
                    meshMemExt.Remove(this);
                this.removeMeshList.Clear();
            }
        }

        long memGrown = 0;

        while (true)
        {
            if (SceneBuilder.DeltaTicks(Environment.TickCount, startTicks) <= maxTicks)
            {
                lock (this.worksList)
                {
                    ObjectMem nextObject = this.worksList.Peek() as ObjectMem;
                    if (nextObject == null)
                        break;

                    // In unload-only mode, or under memory pressure, work stops at the first
                    // queued object that is not unloading, which leaves the queue order unchanged.
                    if ((onlyUnload || strategy_LowMemoryWarning_activated || strategyMemCurGtMax) && !nextObject.IsUnloading)
                        break;

                    this.worksList.First();
                    this.workObject = nextObject;
                }

                if (this.workObject.IsLoadingMain)
                {
                    this.updateObjectsChanged = true;
                    long strategyCurMemReal = this.strategy_cur_mem_real;
                    this.workObject.Update(this);

                    // A load that goes on in a thread is added to threadLoadingList. A load that
                    // finishes here invalidates the cached loaded count.
                    if (this.workObject.IsLoadingThread)
                        lock (this.threadLoadingList)
                            this.threadLoadingList.AddLast(this.workObject);
                    else
                        _renderListLoadedCount = -1;

                    this.threadLoadListEvent.Set();

                    // memGrown adds up the real memory grown by loads in this call. Nothing in the
                    // shown code reads it.
                    memGrown += (this.strategy_cur_mem_real - strategyCurMemReal);
                }
                else if (this.workObject.IsUnloading)
                {
                    // An unload also invalidates the cached loaded count and signals the loading
                    // thread.
                    this.workObject.Update(this);
                    _renderListLoadedCount = -1;
                    this.threadLoadListEvent.Set();
                }

                this.workObject = null;
            }
            else
                break;
        }

        ++workExecCounter;
    }

    /// <summary>
    /// Sets the frame time that computeUpdateObjects uses. Normally this is Unity's deltaTime, but
    /// above 0.3 s the millisecond tick difference is used instead.
    /// </summary>
    private void updateTimer()
    {
        // Masking to int.MaxValue keeps the tick value non-negative.
        int ticks = Environment.TickCount & int.MaxValue;
        if (this.updateTickPrev < 0)
        {
            this.updateTickPrev = ticks;
            this._upadteDeltaTime = Time.deltaTime;
        }
        else
        {
            int elapsedTicks = ticks - this.updateTickPrev;
            this.updateTickPrev = ticks;
            float deltaTime = Time.deltaTime;
            if (deltaTime > 0.3F)
            {
                if (elapsedTicks < 0)
                    elapsedTicks = ticks + (int.MaxValue - this.updateTickPrev);

                // An elapsed time of 0 is raised to 1 ms.
                if (elapsedTicks == 0)
                    elapsedTicks = 1;

                this._upadteDeltaTime = elapsedTicks * 0.001f;
            }
            else
                this._upadteDeltaTime = deltaTime;
        }
    }

    private float updateDeltaTime()
    {
        return this._upadteDeltaTime;
    }

    /// <summary>
    /// InScreenShotSetting is true only while the post-effects setting is being written.
    /// </summary>
    private bool PostEffectsEnabled
    {
        set
        {
            InScreenShotSetting = true;
            SettingsService.Instance.CurrentSettings.ArePostEffectsEnabled.Value = value;
            InScreenShotSetting = false;
        }
    }

    /// <summary>
    /// Builds one FileMap per blob, holding the largest offset plus length used in it. Collider
    /// blobs come first, and mesh LOD 0 blobs are added when they fit. It then opens every blob
    /// file and maps them. For example, colliders at offset 100 with length 50 and at offset 400
    /// with length 20 in one blob give blobSize 420.
    /// </summary>
    private void FileMap_Begin()
    {
        if (colliders.Count == 0)
            return;

        int plugin_indx = 0;

        foreach (ColliderMem colliderMem in colliders)
        {
            int blobIndx = colliderMem.def.storage.blob_index;
            FileMap fileMap;
            if (!this.fileMap.TryGetValue(blobIndx, out fileMap))
            {
                fileMap = new FileMap();
                // Plugin indices are given out in order of first use, and no more than 256 are
                // used.
                fileMap.plugin_indx = plugin_indx++;
                fileMap.blobIndx = blobIndx;
                fileMap.basePtr = System.IntPtr.Zero;
                this.fileMap.Add(blobIndx, fileMap);
            }

            long size = colliderMem.def.storage.offset + colliderMem.def.storage.lenght;
            if (fileMap.blobSize < size)
                fileMap.blobSize = size;
        }

        if (plugin_indx >= 256)
            return;

        long fileMapCollidersSize = 0;
        foreach (KeyValuePair<int, FileMap> kv in fileMap)
            fileMapCollidersSize += kv.Value.blobSize;

        bool isMehcMapSettings = false;
        // Mesh blobs are considered only when the scene has fewer than 256 blobs in total.
        if (sceneDef.blobs.Count < 256)
        {
            foreach (MeshMem meshMem in meshes)
            {
                if (meshMem.def.lods.Count >= 1)
                {
                    int blobIndx = meshMem.def.lods[0].storage.blob_index;
                    FileMap fileMap;
                    if (!this.fileMap.TryGetValue(blobIndx, out fileMap))
                    {
                        fileMap = new FileMap();
                        fileMap.plugin_indx = plugin_indx++;
                        fileMap.blobIndx = blobIndx;
                        fileMap.basePtr = System.IntPtr.Zero;
                        this.fileMap.Add(blobIndx, fileMap);
                        // fileMeshList tracks only the blobs first added for meshes, so blobs
                        // shared with colliders stay mapped even if mesh mapping is dropped.
                        fileMeshList.Add(fileMap);
                    }

                    long size = meshMem.def.lods[0].storage.offset + meshMem.def.lods[0].storage.lenght;
                    if (fileMap.blobSize < size)
                        fileMap.blobSize = size;
                }
            }

            if (plugin_indx >= 256)
            {
                foreach (var fileMap in fileMeshList)
                    this.fileMap.Remove(fileMap.blobIndx);

                fileMeshList.Clear();
            }
            else
            {
                long fileMapMeshesSize = 0;
                foreach (var fileMap in fileMeshList)
                    fileMapMeshesSize += fileMap.blobSize;

                long availableMemorySize = SystemInfo.systemMemorySize;
                // Mesh mapping is kept only when twice the mesh blob total is below the system
                // memory, which is given in MB. For example, 3 GB of mesh blobs (6 GB doubled) is
                // under 8192 MB.
                if (fileMapMeshesSize * 2 < availableMemorySize * 1024 * 1024)
                {
                    isMehcMapSettings = true;
                }
                else
                {
                    foreach (var fileMap in fileMeshList)
                        this.fileMap.Remove(fileMap.blobIndx);

                    fileMeshList.Clear();
                }
            }
        }


        foreach (KeyValuePair<int, FileMap> kv in fileMap)
        {
            FileMap fileMap = kv.Value;
            fileMap.blobPath = getBlobPath(kv.Key);
            if (!storage.GetEntryFileInfo(fileMap.blobPath, out fileMap.fileName, out fileMap.blobOffset))
                return;

            try
            {
                // Files are opened read-only while allowing other readers and writers. If one open
                // fails, the streams opened so far are closed and mapping is abandoned.
                fileMap.fileStream = File.Open(fileMap.fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch
            {
                foreach (KeyValuePair<int, FileMap> kv2 in this.fileMap)
                {
                    try
                    {
                        if (kv2.Value.fileStream != null)
                            kv2.Value.fileStream.Close();
                    }
                    catch { }
                }
                return;
            }
        }

        fileMap_isUsed = true;
        fileMap_isMeshUsed = isMehcMapSettings;

        // When mapping fails, FileMap_End is called, and file mapping is not used.
        if (!FileMap_Map())
        {
            FileMap_End();
            return;
        }
    }

    /// <summary>
    /// Maps each blob through SceneBuilder_FileMap_Map and fails at the first null base pointer. It
    /// then gives each collider that has a BVH a pointer to its bytes within its mapped blob.
    /// </summary>
    private bool FileMap_Map()
    {
        if (!this.fileMap_isUsed)
            return false;

        foreach (KeyValuePair<int, FileMap> kv in fileMap)
        {
            FileMap fileMap = kv.Value;
            IntPtr fileStreamPtr = fileMap.fileStream.Handle;

            fileMap.basePtr = SceneBuilder_FileMap_Map(fileMap.plugin_indx, fileStreamPtr, fileMap.blobOffset, fileMap.blobSize, ref fileMap.baseOffset);

            if (fileMap.basePtr == System.IntPtr.Zero)
                return false;
        }

        int blobIndx = 0;
        FileMap blobFileMap = null;
        foreach (ColliderMem colliderMem in colliders)
        {
            if (colliderMem.bvhPtr == System.IntPtr.Zero)
                continue;

            int colliderMemBlobIndx = colliderMem.def.storage.blob_index;
            // The last blob's FileMap is reused for each following collider from the same blob. A
            // null blobFileMap forces a lookup for the first collider.
            if (blobIndx != colliderMemBlobIndx || blobFileMap == null)
            {
                blobFileMap = fileMap[colliderMemBlobIndx];
                blobIndx = colliderMemBlobIndx;
            }

            // The data offset is the mapping's baseOffset plus the collider's storage offset
            // within the blob.
            SceneBuilder_Collider_SetData(colliderMem.bvhPtr, blobFileMap.basePtr, (UInt32)((long)(System.UInt64)blobFileMap.baseOffset + colliderMem.def.storage.offset), (int)colliderMem.def.storage.lenght);
        }

        return true;
    }

}
