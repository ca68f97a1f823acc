/*
 * Shows a ruler's measurement as a UI text label. Init must supply the ruler before
 * ToggleVisible(true), which activates the label, subscribes to the ruler's change event and both
 * units-change events in settings, and refreshes; ToggleVisible(false) removes those handlers.
 * While visible, Update repositions the label every frame through the subclass's UpdatePos, while
 * the text is rewritten only on ruler or units changes and only when the string differs.
 * RulerTextStandard places the label in screen space and RulerTextVR in world space.
 */
using System;
using aux;
using settings;
using UnityEngine;
using UnityEngine.UI;

namespace RulerSystem.Visualization
{
    public abstract class RulerText : MonoBehaviour
    {
        [SerializeField] private GameObject thisGO;
        [NonSerialized] private RulerBase _ruler;
        [SerializeField] protected Text _text;
        [SerializeField] protected RectTransform _rTransform;

        /// <summary>
        /// Last string written, used to skip rewriting identical text.
        /// </summary>
        private string _oldText;
        private bool isVisible = false;

        protected abstract void UpdatePos(Vector3 point);

        public void Init(RulerBase _ruler)
        {
            this._ruler = _ruler;
        }

        public void ToggleVisible(bool visible)
        {
            // Repeated calls with the same value do nothing, so handlers are never added twice.
            if (isVisible != visible)
            {
                isVisible = visible;
                thisGO.SetActive(isVisible);
                if (visible)
                {
                    _ruler.RulerChangedEvent += RulerChangedHandler;
                    // Method groups of the same closed generic method compare equal, so the
                    // matching -= below removes these handlers.
                    Singleton<SettingsService>.Instance.CurrentSettings.UnitsChanged += UnitsChanged<UnitsEnum>;
                    Singleton<SettingsService>.Instance.CurrentSettings.SlopeUnitsChanged += UnitsChanged<SlopeUnitsEnum>;
                    Refresh();
                }
                else
                {
                    _ruler.RulerChangedEvent -= RulerChangedHandler;
                    Singleton<SettingsService>.Instance.CurrentSettings.UnitsChanged -= UnitsChanged<UnitsEnum>;
                    Singleton<SettingsService>.Instance.CurrentSettings.SlopeUnitsChanged -= UnitsChanged<SlopeUnitsEnum>;
                }
            }
        }

        private void UnitsChanged<T>(T units)
        {
            RefreshText();
        }

        private void Update()
        {
            // Position is recomputed every frame so the label tracks the camera even when the
            // ruler itself is unchanged.
            if (isVisible)
            {
                UpdateTextPosition();
            }
        }

        private void RulerChangedHandler(object sender, RulerEventData e)
        {
            Refresh();
        }

        private void RefreshText()
        {
            // When the ruler disables its text, only the Text component is disabled; positioning
            // continues.
            var textVisible = _ruler.TextIsEnabled;
            _text.enabled = textVisible;
            if (!textVisible) return;

            var newText = _ruler.DisplayValue;
            if (TextChanged(newText))
            {
                _text.text = newText;
                // Reached only when the string actually changes, not on every refresh.
                DisableScreenshot.Call();
            }
        }

        private void UpdateTextPosition()
        {
            Vector3 tPos = _ruler.TextPosition;
            UpdatePos(tPos);
        }

        private void Refresh()
        {
            UpdateTextPosition();
            RefreshText();
        }

        private bool TextChanged(string newText)
        {
            if (!object.Equals(_oldText, newText))
            {
                _oldText = newText;
                return true;
            }

            return false;
        }
    }

    public class RulerTextStandard : RulerText
    {
        protected override void UpdatePos(Vector3 point)
        {
            Vector3 screenPos = UnityHelpers.Camera3d.WorldToScreenPoint(point);
            // A non-positive z means the point is not in front of the camera, where the projected
            // position does not apply, so the label is hidden.
            _text.gameObject.SetActive(screenPos.z > 0);
            Vector2 anchoredPosition = UnityHelpers.AdoptCameraToUI(screenPos);
            // Lifts the label 40 UI units above the projected point.
            anchoredPosition.y += 40f;
            _rTransform.anchoredPosition = anchoredPosition;
        }
    }

    public class RulerTextVR : RulerText
    {
        protected override void UpdatePos(Vector3 point)
        {
            // One camera-up unit above the point in world space, with forward pointing from the
            // camera to the label, the orientation in which world-space UI reads unmirrored.
            _rTransform.position = point + UnityHelpers.Camera3d.transform.up;
            _rTransform.forward = _rTransform.position - UnityHelpers.Camera3d.transform.position;
        }
    }
}
