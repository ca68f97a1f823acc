/*
 * Image toggle that also rotates a body transform after the base refresh. It uses onRotation when
 * _state is true and offRotation otherwise. If no body is assigned, Awake falls back to the
 * object's own RectTransform.
 */
namespace ui5
{
    using UnityEngine;

    public class RotatedImageToggle5 : ImageToggle5
    {
        [Header("Rotation")]
        [SerializeField]
        private RectTransform rotationBody;

        [SerializeField]
        private Vector3 offRotation;

        [SerializeField]
        private Vector3 onRotation;

        protected override void Awake()
        {
            base.Awake();
            if (this.rotationBody == null)
            {
                this.rotationBody = this.GetComponent<RectTransform>();
            }
        }

        protected override void RefreshView()
        {
            base.RefreshView();
            this.rotationBody.localRotation = this._state ? Quaternion.Euler(this.onRotation) : Quaternion.Euler(this.offRotation);
        }
    }
}
