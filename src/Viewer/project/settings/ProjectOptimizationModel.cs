/*
 * Holds a project's optimization settings: cloud compression, texture options, and a switch that
 * forces all of them on. It stores them in the project's editor-settings JSON. Setters ignore
 * unchanged values, refuse changes while the host DB is locked, then mark the model changed and
 * raise OnModelWasChanged. The constructor subscribes the newest instance to the project manager's
 * editor-settings notification and loads the settings, possibly after an async content request.
 * ApplyChanges writes the JSON through Save and, when a stored value differed, launches the editor
 * and returns its process. Revert rereads the JSON.
 */
using System;
using ui.message_box;
using vim;
using DorviLin;

namespace project.settings {

    /// <summary>
    /// The viewing model for optimization settings.
    /// </summary>
    public sealed class ProjectOptimizationModel : IProjectOptimizationModel {
        readonly ralveto.Project project;

        #region Cloud Compresion Settings

        /// <summary>
        /// These are backing values; the getters override them while the forced-optimization switch
        /// is On, so turning the switch Off again brings back the stored choices.
        /// </summary>
        CloudCompresionTypeEnum _cloudCompresionType = CloudCompresionTypeEnum.None;
        LastHopeOptimizationEnum _lastHopeOptimization = LastHopeOptimizationEnum.None;

        /// <summary>
        /// Every setter and ApplyChanges check this property. When the host DB is locked, each read
        /// calls ShowError and returns true, so every blocked attempt is reported.
        /// </summary>
        bool isBusyDB {
            get {
                //if someone already launched editor into home-db, then we should forbid to change next setting
                if(ViewerMaster.instance != null && ViewerMaster.instance.IsLockHostDB) {
                    MessageBoxPopup.Instance.ShowError(aux.UserText.ErrorProjectIsLocked);
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Selects the cloud compresion type.
        /// </summary>
        public CloudCompresionTypeEnum CloudCompresionType {
            // While the switch is On, the getter reports Maximum no matter what value is stored,
            // and the stored value itself is left untouched.
            get {
                if(LastHopeOptimization == LastHopeOptimizationEnum.On)
                    return CloudCompresionTypeEnum.Maximum;
                else
                    return _cloudCompresionType;
            }
            set {
                // The comparison is made against the field, not the getter. So with the switch On
                // and Standard stored, setting Maximum still counts as a change.
                if(_cloudCompresionType == value)
                    return;

                if(isBusyDB)
                    return;

                _cloudCompresionType = value;

                FierOnModelWasChanged();
            }
        }

        /// <summary>
        /// Gets a value indicating whether this is a group of settings for cloud compresion type is to do active.
        /// </summary>
        public bool IsCloudCompresionGroupActive => LastHopeOptimization != LastHopeOptimizationEnum.On && !project.IsLocal;

        #endregion

        #region Textures Settings

        bool _shouldTexturesAreOptimizedForDesctop;

        /// <summary>
        /// Gets or sets the value indicating whether the textures are optimized for descktop or not.
        /// </summary>
        public bool ShouldTexturesAreOptimizedForDesctop {
            get {
                // The switch overrides every texture flag the same way, so each getter reports
                // true while it is On.
                if(LastHopeOptimization == LastHopeOptimizationEnum.On)
                    return true;
                else
                    return _shouldTexturesAreOptimizedForDesctop;
            }
            set {
                if(_shouldTexturesAreOptimizedForDesctop == value)
                    return;

                if(isBusyDB)
                    return;

                _shouldTexturesAreOptimizedForDesctop = value;

                FierOnModelWasChanged();
            }
        }

        bool _shouldTexturesAreOptimizedForIPad;

        public bool ShouldTexturesAreOptimizedForIPad {
            get {
                if(LastHopeOptimization == LastHopeOptimizationEnum.On)
                    return true;
                else
                    return _shouldTexturesAreOptimizedForIPad;
            }
            set {
                if(_shouldTexturesAreOptimizedForIPad == value)
                    return;

                if(isBusyDB)
                    return;

                _shouldTexturesAreOptimizedForIPad = value;

                FierOnModelWasChanged();
            }
        }

        bool _shouldTexturesArePurged = false;

        /// <summary>
        /// Gets or sets a value indicating whether the textures are off for loading in the project.
        /// </summary>
        public bool ShouldTexturesArePurged {
            get {
                if(LastHopeOptimization == LastHopeOptimizationEnum.On)
                    return true;
                else
                    return _shouldTexturesArePurged;
            }
            set {
                if(_shouldTexturesArePurged == value)
                    return;

                if(isBusyDB)
                    return;

                _shouldTexturesArePurged = value;

                FierOnModelWasChanged();
            }
        }

        /// <summary>
        /// Gets a value indicating whether this is a group of settings for textures is to do active.
        /// </summary>
        public bool IsTexturesGroupActive => LastHopeOptimization != LastHopeOptimizationEnum.On;

        #endregion Texture settings

        #region Last Hope Settings

        /// <summary>
        /// Switchs on or off all optimizations in the project.
        /// </summary>
        public LastHopeOptimizationEnum LastHopeOptimization {
            get {
                return _lastHopeOptimization;
            }
            // Changing the switch leaves the other backing fields as they are; only their getters
            // reflect it.
            set {
                if(_lastHopeOptimization == value)
                    return;

                if(isBusyDB)
                    return;

                _lastHopeOptimization = value;

                FierOnModelWasChanged();
            }
        }

        #endregion Last Hope Settings

        #region IProjectOptimizationModel implementation

        /// <summary>
        /// setChanged is false when the event follows a load, so listeners refresh without the
        /// model being marked as holding unsaved edits.
        /// </summary>
        private void FierOnModelWasChanged(bool setChanged = true) {
            if(setChanged)
                IsChanged = true;

            OnModelWasChanged?.Invoke();
        }

        public event Action OnModelWasChanged;

        public bool IsChanged { get; private set; }

        /// <summary>
        /// Only the most recently built model stays subscribed to Prj4_ChangedEditorSettings;
        /// building a new one unsubscribes the previous one.
        /// </summary>
        static ProjectOptimizationModel instance;

        public ProjectOptimizationModel(ralveto.Project project) {
            this.project = project;

            if(instance != null) {
                aux.Singleton<ProjectManager>.Instance.Prj4_ChangedEditorSettings -= instance.dbChanged;
            }
            instance = this; 
            aux.Singleton<ProjectManager>.Instance.Prj4_ChangedEditorSettings += instance.dbChanged;
            Load();
        }

        void dbChanged() {
            // For a project that is not open nothing happens, so edits pending in the model
            // survive the notification.
            if(this.project.IsOpened) {                
                IsChanged = false;
                Load(); // загружаем настройки независимо от того, есть какие-то нересохраненные изменения в модели или нет.
            }
        }

        /// <summary>
        /// Returns null when nothing changed, when the DB is locked, or when Save finds no stored
        /// value differing. IsChanged is cleared and listeners are notified before saving.
        /// </summary>
        public threading.vibAsyncProcess ApplyChanges() {
            if(!IsChanged)
                return null;

            IsChanged = false;

            OnModelWasChanged?.Invoke();

            if(isBusyDB)
                return null;

            // Save writes the JSON whenever it does not throw, but it returns true only when a
            // value differed, so a write that changes nothing does not launch the editor.
            if(Save()) {
                threading.vibAsyncProcess process = new threading.vibAsyncProcess();
                ViewerMaster.instance.LaunchEditorForApplyChanges(process.Finish , process.Process);
                return process;
            }
            else
                return null;
        }

        /// <summary>
        /// Rereads the JSON synchronously and raises no OnModelWasChanged, so listeners are not
        /// told about the restored values.
        /// </summary>
        public void Revert() {
            EditorSceneSettingsLoaded();
            IsChanged = false;
        }

        

        /// <summary>
        /// Maps the editor JSON onto the backing fields. With no JSON the defaults are Standard
        /// compression, all texture flags false and the switch Off. Otherwise compMethod comes from
        /// "settings", and the remaining values come from "lm_settings".
        /// </summary>
        void EditorSceneSettingsLoaded() {
            var json = project.Prj4_EditorSceneSettingsJson();
            if(json == null) {
                _cloudCompresionType = CloudCompresionTypeEnum.Standart; //compress method
                _shouldTexturesAreOptimizedForDesctop = false;
                _shouldTexturesAreOptimizedForIPad = false;
                _shouldTexturesArePurged = false;
                _lastHopeOptimization = LastHopeOptimizationEnum.Off;
                return;
            }

            int compressMethod = 1; //0 -fast 1 - mid
            // If "settings" is missing, compressMethod keeps its initial 1, and if the object
            // lacks compMethod it is set to 1 explicitly.
            if(json.TryGetValue("settings", out LitJson.JsonData compSetting))
                if(!compSetting.TryGetValue("compMethod", ref compressMethod))
                    compressMethod = 1;

            bool optimizationLH = false;
            int compressMethodLH = 0; //0 - fast 1-mid 2 - hi
            bool allowDesktopLH = false;
            bool allowIPadLH = false;
            bool bPurgeTextures = false;
            if(json.TryGetValue("lm_settings", out LitJson.JsonData mobileJson)) {
                mobileJson.TryGetValue("lhOpt", out optimizationLH);
                mobileJson.TryGetValue("lCompMethod", ref compressMethodLH);
                mobileJson.TryGetValue("TexOptDesktop", out allowDesktopLH);
                mobileJson.TryGetValue("TexOptIpad", out allowIPadLH);
                mobileJson.TryGetValue("bPurgeTextures", out bPurgeTextures);
            }

            // compMethod 0 means Low whatever lCompMethod says. Otherwise lCompMethod 0 means
            // Standard and any other value means Maximum; for example, compMethod 1 with
            // lCompMethod 2 gives Maximum.
            if(compressMethod==0)
                _cloudCompresionType = CloudCompresionTypeEnum.Low;
            else if(compressMethodLH == 0)
                _cloudCompresionType = CloudCompresionTypeEnum.Standart;
            else
                _cloudCompresionType = CloudCompresionTypeEnum.Maximum;
            _shouldTexturesAreOptimizedForDesctop = allowDesktopLH;
            _shouldTexturesAreOptimizedForIPad = allowIPadLH;
            _shouldTexturesArePurged = bPurgeTextures;
            _lastHopeOptimization = optimizationLH ? LastHopeOptimizationEnum.On : LastHopeOptimizationEnum.Off;
        }

        /// <summary>
        /// If the project has no editor-settings content, the JSON is read at once. Otherwise
        /// content index 0 is requested first and the JSON is read in the callback.
        /// </summary>
        private void Load() {
            ralveto.Project.IContent contentEditor = project.GetContent(ralveto.db.ContentType.EDITOR_SETTINGS, null);
            
            if(contentEditor == null) {
                _load();
                return;
            }
            // The callback reads settings whatever ResultInfo it gets, but only if this project is
            // still the loaded one.
            amazon.lib.RevisionControl.Prj4_RequestContentByIndex(contentEditor, 0, (amazon.lib.ResultInfo resinfo, string path) => {
                if(project == LoadedProject.Instance)
                    _load();
            });
        }

        /// <summary>
        /// Loading raises OnModelWasChanged without marking the model changed.
        /// </summary>
        void _load() {
            EditorSceneSettingsLoaded();
            FierOnModelWasChanged(false);
        }
        
        /// <summary>
        /// Merges the model into the existing JSON rather than replacing it. Missing "settings" and
        /// "lm_settings" objects are created, current values are read to detect differences, and
        /// then the six keys are overwritten. Any exception is logged and reported as false.
        /// </summary>
        private bool Save() {
            try {
                var json = project.Prj4_EditorSceneSettingsJson();
                if(json == null)
                    json = new LitJson.JsonData();

                int compressMethod = 1; //0 -fast 1 - mid
                if(!json.TryGetValue("settings", out LitJson.JsonData compSetting))
                    json["settings"] = compSetting = new LitJson.JsonData();
                if(!compSetting.TryGetValue("compMethod", ref compressMethod))
                    compressMethod = 1;

                bool optimizationLH = false;
                int compressMethodLH = 0; //0 - fast 1-mid 2 - hi
                bool allowDesktopLH = false;
                bool allowIPadLH = false;
                bool bPurgeTextures = false;
                if(!json.TryGetValue("lm_settings", out LitJson.JsonData mobileJson))
                    json["lm_settings"] = mobileJson = new LitJson.JsonData();
                mobileJson.TryGetValue("lhOpt", out optimizationLH);
                mobileJson.TryGetValue("lCompMethod", ref compressMethodLH);
                mobileJson.TryGetValue("TexOptDesktop", out allowDesktopLH);
                mobileJson.TryGetValue("TexOptIpad", out allowIPadLH);
                mobileJson.TryGetValue("bPurgeTextures", out bPurgeTextures);

                bool is_changed = false;
                // Compression maps onto two keys: Low writes compMethod 0 and lCompMethod 0;
                // Standard, None or any other value writes 1 and 0; Maximum writes 1 and 1.
                switch(_cloudCompresionType) {
                    case CloudCompresionTypeEnum.Low:
                        compressMethod = 0;
                        if(compressMethodLH != 0)
                            is_changed = true;
                        compressMethodLH = 0;
                        break;
                    case CloudCompresionTypeEnum.Standart:
                    default:
                        compressMethod = 1;
                        if(compressMethodLH != 0)
                            is_changed = true;
                        compressMethodLH = 0;
                        break;
                    case CloudCompresionTypeEnum.Maximum:
                        compressMethod = 1;
                        if(compressMethodLH != 1)
                            is_changed = true;
                        compressMethodLH = 1;
                        break;
                }

                // The backing fields are saved, not the getters, so values hidden by the switch
                // are stored as they are, next to lhOpt.
                if(allowDesktopLH != _shouldTexturesAreOptimizedForDesctop)
                    is_changed = true;
                allowDesktopLH = _shouldTexturesAreOptimizedForDesctop;

                if(allowIPadLH != _shouldTexturesAreOptimizedForIPad )
                    is_changed = true;
                allowIPadLH = _shouldTexturesAreOptimizedForIPad;

                if(bPurgeTextures != _shouldTexturesArePurged)
                    is_changed = true;
                bPurgeTextures= _shouldTexturesArePurged;

                if(optimizationLH != (_lastHopeOptimization == LastHopeOptimizationEnum.On))
                    is_changed = true;
                optimizationLH = _lastHopeOptimization == LastHopeOptimizationEnum.On;

                compSetting["compMethod"] = compressMethod;
                mobileJson["lCompMethod"] = compressMethodLH;
                mobileJson["TexOptDesktop"] = allowDesktopLH;
                mobileJson["TexOptIpad"] = allowIPadLH;
                mobileJson["bPurgeTextures"] = bPurgeTextures;
                mobileJson["lhOpt"] = optimizationLH;

                project.Prj4_UpdateEditorSceneSettingsJson(json);

                return is_changed;
            } catch(System.Exception e) {
                UnityEngine.Debug.LogException(e);
                return false;
            }
        }

        #endregion IProjectOptimizationModel implementation
    }
}
