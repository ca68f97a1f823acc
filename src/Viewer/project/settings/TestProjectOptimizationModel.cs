using System;

namespace project.settings {
    /// <summary>
    /// A stand-alone model for tests. It has no lock checks and no persistence, and none of the
    /// last-hope overrides on its getters.
    /// </summary>
    public sealed class TestProjectOptimizationModel : IProjectOptimizationModel {
        #region Cloud Compresion Settings

        readonly ralveto.Project project;
        CloudCompresionTypeEnum _cloudCompresionType = CloudCompresionTypeEnum.None;
        LastHopeOptimizationEnum _lastHopeOptimization = LastHopeOptimizationEnum.None;

        public TestProjectOptimizationModel(ralveto.Project project) {
            this.project = project;            
            // A null or local project starts with compression None. Other projects start with
            // Standard.
            this._cloudCompresionType = project == null || project.IsLocal ? CloudCompresionTypeEnum.None : CloudCompresionTypeEnum.Standart;
            this._lastHopeOptimization = LastHopeOptimizationEnum.Off;
        }

        /// <summary>
        /// Selects the cloud compresion type.
        /// </summary>
        public CloudCompresionTypeEnum CloudCompresionType {
            get {
                return _cloudCompresionType;
            }
            set {
                if(_cloudCompresionType == value)
                    return;

                _cloudCompresionType = value;

                FierOnModelWasChanged();
            }
        }

        /// <summary>
        /// Gets a value indicating whether this is a group of settings for cloud compresion type is to do active.
        /// </summary>
        public bool IsCloudCompresionGroupActive => LastHopeOptimization != LastHopeOptimizationEnum.On && project != null && !project.IsLocal;

        #endregion

        #region Textures Settings

        bool _shouldTexturesAreOptimizedForDesctop;

        /// <summary>
        /// Gets or sets the value indicating whether the textures are optimized for descktop or not.
        /// </summary>
        public bool ShouldTexturesAreOptimizedForDesctop {
            get {
                return _shouldTexturesAreOptimizedForDesctop;
            }
            set {
                if(_shouldTexturesAreOptimizedForDesctop == value)
                    return;


                _shouldTexturesAreOptimizedForDesctop = value;

                FierOnModelWasChanged();
            }
        }

        bool _shouldTexturesAreOptimizedForIPad;

        /// <summary>
        /// Gets or sets the value indicating whether the textures are optimized for iPad or not.
        /// </summary>
        public bool ShouldTexturesAreOptimizedForIPad {
            get {
                return _shouldTexturesAreOptimizedForIPad;
            }
            set {
                if(_shouldTexturesAreOptimizedForIPad == value)
                    return;

                _shouldTexturesAreOptimizedForIPad = value;

                FierOnModelWasChanged();
            }
        }

        bool _shouldTexturesArePurged;

        /// <summary>
        /// Gets or sets a value indicating whether the textures are off for loading in the project.
        /// </summary>
        public bool ShouldTexturesArePurged {
            get {
                return _shouldTexturesArePurged;
            }
            set {
                if(_shouldTexturesArePurged == value)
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
            set {
                if(_lastHopeOptimization == value)
                    return;

                _lastHopeOptimization = value;

                FierOnModelWasChanged();
            }
        }

        #endregion Last Hope Settings

        #region IProjectOptimizationModel implementation

        /// <summary>
        /// Every setter change marks the model dirty. There is no load path here that would skip
        /// it.
        /// </summary>
        private void FierOnModelWasChanged() {
            IsChanged = true;
            OnModelWasChanged?.Invoke();
        }

        public event Action OnModelWasChanged;

        public bool IsChanged { get; private set; }

        /// <summary>
        /// Only clears the dirty flag and notifies listeners. It always returns null, so callers
        /// get no process.
        /// </summary>
        public threading.vibAsyncProcess ApplyChanges() {
            IsChanged = false;

            OnModelWasChanged?.Invoke();

            return null;
        }

        /// <summary>
        /// Clears the dirty flag without restoring any earlier values.
        /// </summary>
        public void Revert() {
            IsChanged = false;
        }

        #endregion IProjectOptimizationModel implementation
    }

}
