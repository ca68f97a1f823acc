using System;
using iGUI;
using UnityEngine;

namespace layers
{
    /// <summary>
    /// List row of a layer: its title and the visibility and opacity toggles. The row shows the
    /// state of its LayerState (which pushes Visible / Opaque / Passive to it) and reports the
    /// user's clicks through VisibilityChange / OpacityChange after writing them to the state.
    /// </summary>
    [RequireComponent(typeof(iGUIElement))]
    public class LayerElement : CategoryElement
    {
        [SerializeField] protected ui.common.ToggleButton visibilityButton;
        [SerializeField] protected ui.common.ToggleButton opacityButton;
        [SerializeField] protected ui.common.Element titleLabel;

        public event Action<LayerElement> VisibilityChange;
        public event Action<LayerElement> OpacityChange;

        public LayerState Model { get; private set; }

        bool visible = true;
        bool opaque = true;
        bool passive = true;

        public bool Visible
        {
            get { return visible; }
            set
            {
                visible = value;
                if (visibilityButton != null)
                    visibilityButton.SetState(value);
            }
        }

        public bool Opaque
        {
            get { return opaque; }
            set
            {
                opaque = value;
                if (opacityButton != null)
                    opacityButton.SetState(!value);
            }
        }

        /// <summary>A passive layer's toggles take no clicks.</summary>
        public bool Passive
        {
            get { return passive; }
            set
            {
                passive = value;
                if (visibilityButton != null)
                    visibilityButton.setEnabled(!value);
                if (opacityButton != null)
                    opacityButton.setEnabled(!value);
            }
        }

        protected virtual void Awake()
        {
            Holder = GetComponent<iGUIElement>();
            if (visibilityButton != null)
                visibilityButton.clickCallback += HandleVisibilityClick;
            if (opacityButton != null)
                opacityButton.clickCallback += HandleOpacityClick;
        }

        /// <summary>Binds the row to a layer (a pooled row is rebound) and shows its state.</summary>
        public void Initialize(LayerState layer)
        {
            if (Model != null && Model.View == this)
                Model.View = null;
            if (Model != null)
                Model.changed -= ApplyToScene;
            layer.changed += ApplyToScene;
            VisibilityChange = null;
            OpacityChange = null;

            Model = layer;
            IsLayer = true;
            Title = layer.Title;
            gameObject.name = "layer " + layer.Id;
            SetTitle(layer.Title);
            Visible = layer.VisibleSilence;
            Opaque = layer.OpaqueSilence;
            Passive = layer.PassiveSilence;
            layer.View = this;
        }

        /// <summary>
        /// The layer's state in the scene: its level's objects hidden, transparent or shown (as the object
        /// tree's level rows set them). The "current level" row (no level id) has no group of its own.
        /// </summary>
        void ApplyToScene()
        {
            if (Model == null || Model.Id < 0 || Scene.vimRoot == null)
                return;
            var flags = !Model.Visible ? vim.VisGroup.Flags.None : Model.Opaque ? vim.VisGroup.Flags.AllVisible : vim.VisGroup.Flags.AllTransparent;
            Scene.vimRoot.ChangeState(scene.NodeId.CreateGroup(-1, Model.Id), flags);
        }

        protected virtual void SetTitle(string title)
        {
            if (titleLabel != null)
                titleLabel.Title = title;
        }

        void HandleVisibilityClick()
        {
            if (Model == null || passive)
                return;
            Model.Visible = !Model.Visible;
            if (VisibilityChange != null)
                VisibilityChange(this);
        }

        void HandleOpacityClick()
        {
            if (Model == null || passive)
                return;
            Model.Opaque = !Model.Opaque;
            if (OpacityChange != null)
                OpacityChange(this);
        }
    }
}
