/*
 * Holds a project's visual settings, backed by the editor scene settings JSON of that project. The
 * constructor makes the new object the one instance subscribed to ProjectManager's editor-settings
 * change event and then loads. Load gets the JsonDb content, fetching it first when no local copy
 * exists. EditorSceneSettingsLoaded then copies the JSON into working fields and into snapshot
 * fields ending in 0. Setters edit the working fields and recompute IsChanged and
 * IsChangedBakingRequired by comparing them with the snapshot. ApplyChanges writes the working
 * values back, launches the editor when baking-relevant values differ, and restores the previous
 * JSON if that fails. Revert reloads the settings.
 */
using System;
using LitJson;
using System.Globalization;
using System.IO;
using amazon.lib;
using async;
using aux;
using UnityEngine;
using ralveto;
using ralveto.db;

namespace project.settings
{
    public sealed class VisualTabModelImpl : IVisualTabModel
    {
        /// <summary>
        /// True when the watermark file, sketch mode, sketch options (while sketch mode is on) or
        /// point spacing differ from the snapshot. ApplyChanges reads it to decide whether to
        /// launch the editor.
        /// </summary>
        private bool IsChangedBakingRequired { get; set; }
        private Project proj;
        /// <summary>
        /// Only the most recently constructed object stays subscribed to the change event, so an
        /// older model stops reloading once a new one exists.
        /// </summary>
        private static VisualTabModelImpl instance;

        public VisualTabModelImpl(Project proj)
        {
            this.proj = proj;

            // The previous instance is unsubscribed before this one takes its place, so a change
            // event never triggers a reload on two models.
            if (instance != null)
                Singleton<ProjectManager>.Instance.Prj4_ChangedEditorSettings -= instance.dbChanged;
            instance = this;


            Singleton<ProjectManager>.Instance.Prj4_ChangedEditorSettings += instance.dbChanged;
            // Load runs without firing here. When the content is local, the fields are filled
            // synchronously before the constructor returns; otherwise the download callback fills
            // them later and raises the event.
            Load();
        }

        private const ulong _gridAndLayersAll = ulong.MaxValue;

        // settings
        private string _waterMarkPath;
        /// <summary>
        /// Fields ending in 0 are the snapshot from the last load. SomethingChanges and
        /// SomethingBakingChanges compare the working fields against them.
        /// </summary>
        private string _waterMarkPath0;
        /// <summary>
        /// True while the watermark attachment is being downloaded; the WatermarkFilePath setter
        /// ignores writes during that time.
        /// </summary>
        private bool requestWatermark = false;

        private bool _isSketchModeActive;
        private bool _isSketchModeActive0;

        private int _sketchModeColor;       //Sketch mode line color
        private int _sketchModeColor0;

        private LineWidthEnum _linwWidth;
        private LineWidthEnum _linwWidth0;

        private bool _doesRetainBackground;
        private bool _doesRetainBackground0;

        private bool _areShadowsActive;
        private bool _areShadowsActive0;

        private bool _areDoubleSidedActive;
        private bool _areDoubleSidedActive0;

        private bool _isOcclusionCullingForsiblyEnabled;
        private bool _isOcclusionCullingForsiblyEnabled0;

        private ulong _appliedGridAndLayersSceneId = _gridAndLayersAll;
        private ulong _appliedGridAndLayersSceneId0 = _gridAndLayersAll;

        /// <summary>
        /// The setters clamp to these limits; values read from JSON are not clamped.
        /// </summary>
        public const float minCloudPointSize = 0.01f;
        public const float maxCloudPointSize = 2.0f;
        private const float defaultCloudPointSize = 0.1f;
        /// <summary>
        /// Starts at the default, which is also applied when the lm_settings block exists but
        /// lacks the size key.
        /// </summary>
        private float _cloudPointSize = defaultCloudPointSize;
        private float _cloudPointSize0 = defaultCloudPointSize;

        public const float minDistanceBetweenCloudPoints = 0.01f;
        public const float maxDistanceBetweenCloudPoints = 2.0f;
        private const float defaultDistanceBetweenCloudPoints = 0.1f;
        private float _distanceBetweenCloudPoints = defaultDistanceBetweenCloudPoints;
        private float _distanceBetweenCloudPoints0 = defaultDistanceBetweenCloudPoints;


        /// <summary>
        /// Copies the JSON into the working fields, then into the snapshot, and then pushes the
        /// loaded point size to SettingsService.
        /// </summary>
        void EditorSceneSettingsLoaded()
        {
            JsonData jdata = proj.Prj4_EditorSceneSettingsJson();
            // With no JSON, both the working fields and the snapshot keep their current values.
            if (jdata == null)
                return;

            // A missing "settings" block leaves the watermark path and grid id unchanged, but they
            // are still copied into the snapshot below.
            if (jdata.TryGetValue("settings", out var jset))
            {
                // The path is read only when watermarkEnabled is present and true; a false or
                // missing flag clears the path.
                if (jset.TryGetValue("watermarkEnabled", out bool watermarkEnabled) && watermarkEnabled)
                    jset.TryGetValue("watermarkPath", out _waterMarkPath);
                else
                {
                    _waterMarkPath = null;
                }

                // The id is stored as a string. When it is absent or does not parse as a ulong,
                // the model falls back to the all-grids value.
                if (jset.TryGetValue("appliedGridAndLayersSceneId", out string sappliedGridAndLayersSceneId))
                {
                    if (!ulong.TryParse(sappliedGridAndLayersSceneId, out _appliedGridAndLayersSceneId))
                        _appliedGridAndLayersSceneId = _gridAndLayersAll;
                }
                else
                    _appliedGridAndLayersSceneId = _gridAndLayersAll;
            }
            // A missing "lm_settings" block leaves the sketch, shadow, culling and cloud fields
            // unchanged.
            if (jdata.TryGetValue("lm_settings", out var lmSet))
            {
                lmSet.TryGetValue("bSketchMode", out _isSketchModeActive);

                // The color is hex text with an optional leading '#'. For example, "#FF8000" is
                // trimmed to "FF8000" and parsed as 16744448. When parsing fails, int.TryParse
                // writes 0 to the color.
                if (lmSet.TryGetValue("SketchColor", out string sskcol))
                {
                    sskcol = sskcol.Trim();
                    if (sskcol[0] == '#')
                        sskcol = sskcol.Substring(1);

                    int.TryParse(sskcol, NumberStyles.HexNumber, null, out _sketchModeColor);
                }

                // true maps to Thick and false to Thing; a missing key keeps the previous width.
                if (lmSet.TryGetValue("bSketchThickLine", out bool bSketchThickLine))
                    _linwWidth = bSketchThickLine ? LineWidthEnum.Thick : LineWidthEnum.Thing;

                lmSet.TryGetValue("bRetainBackground", out _doesRetainBackground);
                lmSet.TryGetValue("isRealtimeShadows", out _areShadowsActive);
                lmSet.TryGetValue("isDoubleSided", out _areDoubleSidedActive);
                lmSet.TryGetValue("isOcclusionCulling", out _isOcclusionCullingForsiblyEnabled);
                if (!lmSet.TryGetValue("СloudPointSize", ref _cloudPointSize))
                    _cloudPointSize = defaultCloudPointSize;

                // Like the point size, a missing spacing key resets the spacing to its default of
                // 0.1 instead of keeping the previous value.
                if (!lmSet.TryGetValue("potreeMinSpacing", ref _distanceBetweenCloudPoints))
                    _distanceBetweenCloudPoints = defaultDistanceBetweenCloudPoints;
            }

            #region Store old values
            // The snapshot is taken after reading, so right after a load every working field
            // equals its snapshot and nothing counts as changed.
            _waterMarkPath0 = _waterMarkPath;
            _appliedGridAndLayersSceneId0 = _appliedGridAndLayersSceneId;
            _isSketchModeActive0 = _isSketchModeActive;
            _sketchModeColor0 = _sketchModeColor;
            _linwWidth0 = _linwWidth;
            _doesRetainBackground0 = _doesRetainBackground;
            _areShadowsActive0 = _areShadowsActive;
            _areDoubleSidedActive0 = _areDoubleSidedActive;
            _isOcclusionCullingForsiblyEnabled0 = _isOcclusionCullingForsiblyEnabled;
            _cloudPointSize0 = _cloudPointSize;
            _distanceBetweenCloudPoints0 = _distanceBetweenCloudPoints;
            #endregion Store old values

            // The renderer-facing point size follows the loaded value; the CloudPointSize setter
            // also updates it live.
            SettingsService.Instance.CurrentSettings.PointCloudSize = _cloudPointSize0;
        }

        /// <summary>
        /// fire only affects the local-copy path; the download callback always raises the event.
        /// </summary>
        void Load(bool fire = false)
        {
            var segCont = proj.GetContent(ContentType.JsonDb);
            if (segCont == null)
                return;

            // A local copy of content index 0 is loaded synchronously.
            if (segCont.IsLocalExistByIndex(0))
            {
                EditorSceneSettingsLoaded();
                if (fire) FierOnModelWasChanged();
                return;
            }

            // The callback applies the result only if a path came back and this project is still
            // the loaded one; otherwise the fields are left as they were.
            RevisionControl.Prj4_RequestContentByIndex(segCont, 0, (resinfo, path) =>
            {
                if (!string.IsNullOrEmpty(path) && proj == LoadedProject.Instance)
                {
                    EditorSceneSettingsLoaded();
                    FierOnModelWasChanged();
                }
            });
        }

        /// <summary>
        /// Runs on ProjectManager's editor-settings change. It discards pending edits by clearing
        /// both flags and reloading with notification, but only while the project is open.
        /// </summary>
        void dbChanged()
        {
            if (proj.IsOpened)
            {
                IsChanged = false;
                IsChangedBakingRequired = false;
                Load(true);
            }
        }

        /// <summary>
        /// Reading this property has a side effect: when the host DB is locked, it shows an error
        /// popup and returns true. Callers check it after their equality test, so the popup appears
        /// only for real edits.
        /// </summary>
        bool isBusyDB
        {
            get
            {
                if (DorviLin.ViewerMaster.instance != null && DorviLin.ViewerMaster.instance.IsLockHostDB)
                {
                    MessageBoxPopup.Instance.ShowError(UserText.ErrorProjectIsLocked);
                    return true;
                } 
                return false;
            }            
        }

        /// <summary>
        /// Paths that are equal ignoring case are the same file. If exactly one path is empty, the
        /// files differ. Otherwise the contents of both files are hashed, so the same image under a
        /// different path counts as equal. Any exception, such as a missing file, counts as
        /// different.
        /// </summary>
        bool WaterMarkFilesEquals()
        {
            if (String.Compare(_waterMarkPath,_waterMarkPath0,true)==0)
                return true;

            if (string.IsNullOrEmpty(_waterMarkPath0) || string.IsNullOrEmpty(_waterMarkPath))
                return false;

            try
            {
                ulong oldHash = vim.Hash.file(0, _waterMarkPath0);
                ulong newHash = vim.Hash.file(0, _waterMarkPath);
                return oldHash == newHash; 
            }
            catch {}
            return false;
        }

        /// <summary>
        /// Sketch color, width and background only matter while sketch mode is on. For example,
        /// with sketch mode off, changing the color alone gives false. The spacing is compared
        /// exactly, not approximately.
        /// </summary>
        bool SomethingBakingChanges
        {
            get
            {
                return
                  (
                    !(WaterMarkFilesEquals()
                        && _isSketchModeActive == _isSketchModeActive0
                        && ((!_isSketchModeActive) || (_sketchModeColor == _sketchModeColor0
                            && _linwWidth == _linwWidth0
                            && _doesRetainBackground == _doesRetainBackground0
                          )
                        ) 
                   )
                   ||
                   (!(_distanceBetweenCloudPoints0==_distanceBetweenCloudPoints))
                  );
            }
        }
       
        /// <summary>
        /// This is a superset of the baking test: it adds shadows, double-sided materials,
        /// occlusion culling, grid id and point size, which mark the model changed but never
        /// require baking.
        /// </summary>
        bool SomethingChanges
        {
            get
            {
                return SomethingBakingChanges ||
                    _areShadowsActive != _areShadowsActive0 ||
                    _areDoubleSidedActive != _areDoubleSidedActive0 ||
                    _isOcclusionCullingForsiblyEnabled != _isOcclusionCullingForsiblyEnabled0 ||
                    _appliedGridAndLayersSceneId0 != _appliedGridAndLayersSceneId ||
                    !(_cloudPointSize0 == _cloudPointSize);
            }
        }

        public string WatermarkFilePath 
        { 
            get
            {
                // When the file is missing locally, the getter requests attachment content index 0
                // and returns null for now. Each read made while the file is absent starts another
                // request.
                if (string.IsNullOrEmpty(_waterMarkPath))
                    return null;
                if (File.Exists(_waterMarkPath))
                    return _waterMarkPath;
                var segCont = proj.GetContent(ContentType.Attachments);
                if (segCont != null)
                {
                    requestWatermark = true;
                    RevisionControl.Prj4_RequestContentByIndex(segCont, 0, (resinfo, path) =>
                    {
                        requestWatermark = false;
                        if (proj == LoadedProject.Instance)
                        {
                            // A failed download clears the path. In either case the event makes
                            // listeners read the property again.
                            if (string.IsNullOrEmpty(path))
                                _waterMarkPath = null;
                            FierOnModelWasChanged();
                        }
                    });
                }
                return null;                
            }
            set
            {
              // The setter ignores letter-case-only changes and any write made while the
              // attachment download is pending.
              if(String.Compare(_waterMarkPath,value,true)==0)
                return;

              if(requestWatermark)
                return;

              _waterMarkPath = value;
              // Both flags are recomputed from the snapshot rather than set to true, so setting a
              // value back to its loaded state clears IsChanged.
              IsChanged = SomethingChanges;
              IsChangedBakingRequired = SomethingBakingChanges;
              FierOnModelWasChanged();
            }
        }

        public bool IsSketchModeActive
        {
            get
            {
                return _isSketchModeActive;
            }
            set
            {
                if (_isSketchModeActive == value)
                    return;

                if (isBusyDB)
                    return;

                _isSketchModeActive = value;
                IsChanged = SomethingChanges;
                IsChangedBakingRequired = SomethingBakingChanges;
                FierOnModelWasChanged();
            }
        }

        public int SketchModeColor
        {
            get { return _sketchModeColor; }
            set
            {
                if (_sketchModeColor == value)
                    return;

                if (isBusyDB)
                    return;

                _sketchModeColor = value;

                IsChanged = SomethingChanges;
                IsChangedBakingRequired = SomethingBakingChanges;
                FierOnModelWasChanged();
            }
        }

        public LineWidthEnum SketchModeLineWidth
        {
            get { return _linwWidth; }
            set
            {
                if (_linwWidth == value)
                    return;

                if (isBusyDB)
                    return;

                _linwWidth = value;

                IsChanged = SomethingChanges;
                IsChangedBakingRequired = SomethingBakingChanges;
                FierOnModelWasChanged();
            }
        }

        public bool DoesRetainBackground
        {
            get { return _doesRetainBackground; }
            set
            {
                if (_doesRetainBackground == value)
                    return;

                if (isBusyDB)
                    return;

                _doesRetainBackground = value;

                IsChanged = SomethingChanges;
                IsChangedBakingRequired = SomethingBakingChanges;
                FierOnModelWasChanged();
            }
        }

        public bool AreShadowsActive
        {
            get { return _areShadowsActive; }
            set
            {
                if (_areShadowsActive == value)
                    return;

                if (isBusyDB)
                    return;

                // Shadows take part only in IsChanged; they never require baking.
                _areShadowsActive = value;

                IsChanged = SomethingChanges;
                FierOnModelWasChanged();
            }
        }

        public bool AreDoubleSidedMaterialsForsiblyEnabled
        {
            get { return _areDoubleSidedActive; }
            set
            {
                if (_areDoubleSidedActive == value)
                    return;

                _areDoubleSidedActive = value;

                IsChanged = SomethingChanges;
                FierOnModelWasChanged();
            }
        }

        public bool IsOcclusionCullingForsiblyEnabled
        {
            get { return _isOcclusionCullingForsiblyEnabled; }
            set
            {
                if (_isOcclusionCullingForsiblyEnabled == value)
                    return;

                _isOcclusionCullingForsiblyEnabled = value;

                IsChanged = SomethingChanges;
                FierOnModelWasChanged();
            }
        }

        public ulong AppliedGridAndLayersSceneId
        {
            get { return _appliedGridAndLayersSceneId; }
            set
            {
                if (_appliedGridAndLayersSceneId == value)
                    return;
                _appliedGridAndLayersSceneId = value;

                IsChanged = SomethingChanges;
                FierOnModelWasChanged();
            }
        }

        public float CloudPointSize
        {
            get
            {
                return _cloudPointSize;
            }
            set
            {
                // The value is clamped to 0.01..2, so 5 becomes 2 and 0 becomes 0.01.
                value = Mathf.Clamp(value, minCloudPointSize, maxCloudPointSize);
                if (Mathf.Approximately(_cloudPointSize, value))
                    return;

                _cloudPointSize = value;
                // The point size is pushed to SettingsService at once, before ApplyChanges, so the
                // new size shows before it is saved.
                SettingsService.Instance.CurrentSettings.PointCloudSize = _cloudPointSize;

                IsChanged = SomethingChanges;
                FierOnModelWasChanged();
            }
        }

        public float DistanceBetweenCloudPoints
        {
            get { return _distanceBetweenCloudPoints; }
            set
            {
                // The clamp range is 0.01..2, as for the point size. Spacing is a baking change,
                // so both flags are recomputed.
                value = Mathf.Clamp(value, minDistanceBetweenCloudPoints, maxDistanceBetweenCloudPoints);
                if (Mathf.Approximately(_distanceBetweenCloudPoints, value))
                    return;

                _distanceBetweenCloudPoints = value;


                IsChanged = SomethingChanges;
                IsChangedBakingRequired = SomethingBakingChanges;
                FierOnModelWasChanged();
            }
        }

        /// <summary>
        /// This is an exact comparison against the snapshot taken at the last load.
        /// </summary>
        public bool IsDistanceBetweenCloudPoints01WasChanged => !(_distanceBetweenCloudPoints == _distanceBetweenCloudPoints0);

        private void FierOnModelWasChanged()
        {
            OnModelWasChanged?.Invoke();
        }

        public event Action OnModelWasChanged;

        private bool _isChanged = false;
        public bool IsChanged
        {
            get
            {
                return _isChanged;
            }
            private set
            {
                if (_isChanged == value) return;
                _isChanged = value;
            }
        }

        public IAsyncProcess ApplyChanges()
        {
            // With no pending edits nothing is written, and null is returned.
            if (!IsChanged) return null;

            if (isBusyDB)
                return null;

            try
            {
                // The write starts from the stored JSON so that keys this class does not manage
                // survive; missing blocks are created empty.
                JsonData jdata = proj.Prj4_EditorSceneSettingsJson() ?? new JsonData();
                if (!jdata.TryGetValue("settings", out var jset))
                    jset = new JsonData();

                // A second read of the stored settings, kept to restore the project if the editor
                // run fails.
                var prevData = proj.Prj4_EditorSceneSettingsJson();

                // The enabled flag is derived from the path, matching the loader, which reads the
                // path only when the flag is true.
                jset["watermarkEnabled"] = !string.IsNullOrEmpty(_waterMarkPath);
                jset["watermarkPath"] = _waterMarkPath;
                // The id is written as a string, in the same form the loader parses.
                jset["appliedGridAndLayersSceneId"] = _appliedGridAndLayersSceneId.ToString();
                jdata["settings"] = jset;

                if (!jdata.TryGetValue("lm_settings", out var lmSet))
                    lmSet = new JsonData();

                lmSet["bSketchMode"] = _isSketchModeActive;
                // X06 gives six uppercase hex digits with zero padding, so 16744448 becomes
                // "#FF8000" and 255 becomes "#0000FF".
                string scolor = '#' + _sketchModeColor.ToString("X06");
                lmSet["SketchColor"] = scolor;
                lmSet["bSketchThickLine"] = (_linwWidth == LineWidthEnum.Thick);
                lmSet["bRetainBackground"] = _doesRetainBackground;
                lmSet["isRealtimeShadows"] = _areShadowsActive;
                lmSet["isDoubleSided"] = _areDoubleSidedActive;
                lmSet["isOcclusionCulling"] = _isOcclusionCullingForsiblyEnabled;
                lmSet["СloudPointSize"] = _cloudPointSize;
                lmSet["potreeMinSpacing"] = _distanceBetweenCloudPoints;

                jdata["lm_settings"] = lmSet;

                // The baking flag is captured before the flags are cleared, because the decision
                // below still needs it.
                var bakingIsRequired = IsChangedBakingRequired;
                IsChanged = false;
                IsChangedBakingRequired = false;
                proj.Prj4_UpdateEditorSceneSettingsJson(jdata);
                // Without baking, the caller receives an already finished Ok process.
                var retproc = new vibAsyncProcess();
                retproc.Finish(ResultInfo.Ok);
                if (bakingIsRequired)
                {
                    retproc = new vibAsyncProcess();
                    // With baking, a fresh pending process is returned instead and finished with
                    // the editor's result. On failure, the previous JSON is written back, but only
                    // if it existed and this project is still loaded.
                    DorviLin.ViewerMaster.instance.LaunchEditorForApplyChanges((resInfo) =>
                    {
                        if (!resInfo.IsSucceeded && prevData != null && proj == LoadedProject.Instance) 
                        {
                            proj.Prj4_UpdateEditorSceneSettingsJson(prevData);
                        }
                        prevData = null;
                        retproc.Finish(resInfo);
                    }, retproc.Process);
                }
                return retproc; //async
            }
            catch (Exception e)
            {
                // Any exception is logged and reported to the caller as null.
                Debug.LogException(e);
                return null;
            }
        }

        public void Revert()
        {
            // Load runs without firing, and the flags are cleared afterwards. When the content
            // must be downloaded, the fields are restored only when the callback runs, which
            // raises the event a second time.
            Load();
            IsChanged = false;
            IsChangedBakingRequired = false;

            FierOnModelWasChanged();
        }
    }
}
