/*
 * An in-memory IVisualTabModel that keeps the visual settings in fields and never reads or writes
 * them anywhere. Each setter ignores a value equal to the current one. Otherwise it stores the
 * value, sets IsChanged and raises OnModelWasChanged, so a subscriber sees every accepted edit.
 * ApplyChanges and Revert both just clear IsChanged and raise the event. Neither restores nor
 * saves any field, and ApplyChanges returns null instead of a process, so callers must accept a
 * null result.
 */
using System;
using async;
using UnityEngine;

namespace project.settings
{
    public sealed class TestVisualTabModel : IVisualTabModel
    {
        /// <summary>
        /// The starting value of the applied grid-and-layers scene id.
        /// </summary>
        private const ulong _gridAndLayersAll = ulong.MaxValue;
        private ulong _appliedGridAndLayersSceneId = _gridAndLayersAll;

        // settings
        private string _waterMarkPath;
        private bool _isSketchModeActive;
        private int _sketchModeColor;
        private LineWidthEnum _linwWidth;
        private bool _doesRetainBackground;
        private bool _areShadowsActive;
        private bool _areDoubleSidedMaterialsForsiblyDisabled;
        private bool _isOcclusionCullingForsiblyEnabled;
        private float _cloudPointSize;
        private float _distanceBetweenCloudPoints;   

        public string WatermarkFilePath
        {
            get
            {
                return _waterMarkPath;
            }
            set
            {
                // The comparison ignores case, so changing only the letter case of the path is a
                // no-op and raises no event. Two nulls also compare equal.
                if (string.Compare(_waterMarkPath, value, true) == 0)
                    return;

                _waterMarkPath = value;
                IsChanged = true;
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

                _isSketchModeActive = value;
                IsChanged = true;
                FierOnModelWasChanged();
            }
        }

        public int SketchModeColor
        {
            get
            {
                return _sketchModeColor;
            }
            set
            {
                if (_sketchModeColor == value)
                    return;

                _sketchModeColor = value;
                IsChanged = true;
                FierOnModelWasChanged();
            }
        }

        public LineWidthEnum SketchModeLineWidth
        {
            get
            {
                return _linwWidth;
            }
            set
            {
                if (_linwWidth == value)
                    return;

                _linwWidth = value;
                IsChanged = true;
                FierOnModelWasChanged();
            }
        }

        public bool DoesRetainBackground
        {
            get
            {
                return _doesRetainBackground;
            }
            set
            {
                if (_doesRetainBackground == value)
                    return;

                _doesRetainBackground = value;
                IsChanged = true;
                FierOnModelWasChanged();
            }
        }

        public bool AreShadowsActive
        {
            get
            {
                return _areShadowsActive;
            }
            set
            {
                if (_areShadowsActive == value)
                    return;

                _areShadowsActive = value;
                IsChanged = true;
                FierOnModelWasChanged();
            }
        }

        public bool AreDoubleSidedMaterialsForsiblyEnabled
        {
            get
            {
                return _areDoubleSidedMaterialsForsiblyDisabled;
            }
            set
            {
                if (_areDoubleSidedMaterialsForsiblyDisabled == value)
                    return;

                _areDoubleSidedMaterialsForsiblyDisabled = value;
                IsChanged = true;
                FierOnModelWasChanged();
            }
        }

        public bool IsOcclusionCullingForsiblyEnabled
        {
            get
            {
                return _isOcclusionCullingForsiblyEnabled;
            }
            set
            {
                if (_isOcclusionCullingForsiblyEnabled == value)
                    return;

                _isOcclusionCullingForsiblyEnabled = value;
                IsChanged = true;
                FierOnModelWasChanged();
            }
        }

        public ulong AppliedGridAndLayersSceneId
        {
            get
            {
                return _appliedGridAndLayersSceneId;
            }
            set
            {
                if (_appliedGridAndLayersSceneId == value)
                    return;
                _appliedGridAndLayersSceneId = value;
                IsChanged = true;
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
                // The value is clamped to 0..1 before the equality test. For example, 1.7 is
                // stored as 1, and setting 1.7 again when 1 is already stored returns early.
                value = Mathf.Clamp01(value);
                // Approximately treats tiny float differences as equal, so rounding noise neither
                // marks the model changed nor raises the event.
                if (Mathf.Approximately(_cloudPointSize, value))
                    return;

                _cloudPointSize = value;
                IsChanged = true;
                FierOnModelWasChanged();
            }
        }

        public float DistanceBetweenCloudPoints
        {
            get
            {
                return _distanceBetweenCloudPoints;
            }
            set
            {
                if (Mathf.Approximately(_distanceBetweenCloudPoints, value))
                    return;
                _distanceBetweenCloudPoints = value;
                // This flag is set on every accepted change and stays true afterwards; neither
                // ApplyChanges nor Revert resets it.
                IsDistanceBetweenCloudPoints01WasChanged = true;

                IsChanged = true;
                FierOnModelWasChanged();
            }
        }

        public bool IsDistanceBetweenCloudPoints01WasChanged { get; private set; }

        /// <summary>
        /// Every setter, ApplyChanges and Revert route through here. The null-conditional call
        /// makes raising with no subscribers a no-op.
        /// </summary>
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
                // Assigning the same value does nothing; the setter is private, so only this class
                // toggles the flag.
                if (_isChanged == value) return;
                _isChanged = value;
            }
        }

        /// <summary>
        /// Only clears the dirty flag and notifies, so a listener can refresh its state. The edited
        /// values stay as they are and nothing is stored.
        /// </summary>
        public IAsyncProcess ApplyChanges()
        {
            IsChanged = false;
            FierOnModelWasChanged();
            return null;
        }

        /// <summary>
        /// The field values keep whatever was last set; only the flag is cleared before subscribers
        /// are notified.
        /// </summary>
        public void Revert()
        {
            IsChanged = false;
            FierOnModelWasChanged();
        }
    }
}
