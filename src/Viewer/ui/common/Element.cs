/*
 * A text-bearing Area that builds its drawn label from a raw title in stages. The title setters
 * feed LocalazedText, which localizes through the LocalizationImpl singleton when
 * shouldBeLocalized is set. LocalazedText then feeds VisibleText, which clips the text with "..."
 * to the rect and converts it for right-to-left display into label.text. The tooltip follows a
 * parallel path through ComputeVisibleTooltip, which can append hotkeys. Setting a title or
 * tooltip subscribes to language changes when the value is non-empty and unsubscribes when it is
 * empty. Repaint draws the label with the element's GUIStyle.
 */
using aux;
using iGUI;
using RTL;
using System;
using Daltalia.Localization;
using UnityEngine;

namespace ui.common
{
    [ExecuteInEditMode]
    public partial class Element : Area
    {
        /// <summary>
        /// Raised by the Title setter with the raw, unlocalized title, and by OnValidate.
        /// </summary>
        public event System.Action<string> TitleChanged;
        [SerializeField]
        protected bool shouldBeLocalized = true;
        /// <summary>
        /// _title is the raw text, _localizedText is its translation, and _visibleText is the
        /// translation after clipping.
        /// </summary>
        private string _title;
        private string _localizedText;
        protected string _visibleText;
        private string _tooltip;
        private UnityFontInfo fontInfo = new UnityFontInfo();
        [NonSerialized]
        protected GUIContent temporaryContent = new GUIContent();
        /// <summary>
        /// Set once the Tooltip setter has run. ForceHotkeysOnTooltip uses it to choose between
        /// recomputing the stored tooltip and seeding it from label.tooltip.
        /// </summary>
        [NonSerialized]
        private bool tooltipInitialized;
        [NonSerialized]
        private string hotkeysString;
        [NonSerialized]
        private bool tooltipIncludeHotkeys;
        [NonSerialized]
        private bool wasLocalizationSubscribed;
        [SerializeField]
        private bool updateTooltip = true;
        [SerializeField]
        protected GUIStyle style;
        /// <summary>
        /// Holds the result of the last Clip call; IsClipped compares it with LocalazedText.
        /// </summary>
        [NonSerialized]
        private GUIContent shortenerContent = new GUIContent();
        /// <summary>
        /// When set, Clip measures against MaxElementHeight instead of the rect height.
        /// </summary>
        [NonSerialized]
        public bool isShrinked;
        [NonSerialized]
        public float MaxElementHeight = 512f;
        protected const string shortSigns = "...";

        /// <summary>
        /// Changes the title without raising TitleChanged, but still runs it through localization,
        /// clipping and tooltip updates.
        /// </summary>
        public virtual string TitleSilence
        {
            get
            {
                return this._title;
            }
            set
            {
                if (this._title == value)
                    return;
                this._title = value;
                this.LocalazedText = this._title;
            }
        }

        /// <summary>
        /// Same as TitleSilence, but it also raises TitleChanged, and only when the value actually
        /// differs.
        /// </summary>
        public virtual string Title
        {
            get
            {
                return this.TitleSilence;
            }
            set
            {
                if (this.TitleSilence == value)
                    return;
                this.TitleSilence = value;
                if (this.TitleChanged == null)
                    return;
                this.TitleChanged(this._title);
            }
        }

        public event System.Action<string> OnLocalizedTitleWasChanged;

        public string LocalazedText
        {
            get
            {
                return this._localizedText;
            }
            protected set
            {
                // The lookup is keyed by FullName. If the result equals the current localized
                // text, nothing below runs, so visible text, tooltip and subscription stay as they
                // are.
                var newValue = this.shouldBeLocalized ? Singleton<LocalizationImpl>.Instance.Localize(value, this.FullName) : value;
                if (this._localizedText == newValue)
                    return;
                this._localizedText = newValue;
                if (this.OnLocalizedTitleWasChanged != null)
                    this.OnLocalizedTitleWasChanged(this._localizedText);
                this.VisibleText = this._localizedText;
                // A clipped label gets the full raw title as its tooltip, which
                // ComputeVisibleTooltip then localizes. An unclipped label gets an empty tooltip.
                if (this.updateTooltip)
                    this.Tooltip = this.IsClipped ? this._title : string.Empty;
                if (this.shouldBeLocalized)
                {
                    if (!string.IsNullOrEmpty(this._title))
                        this.LocalizationSubscribe();
                    else
                        this.LocalizationUnSubscribe();
                }
            }
        }

        public virtual string VisibleText
        {
            get
            {
                return this._visibleText;
            }
            protected set
            {
                // The text is clipped before the comparison, so two inputs that clip to the same
                // string cause no relabel.
                var newValue = this.Clip(value);
                if (this._visibleText == newValue)
                    return;
                this._visibleText = newValue;
                // The font settings are copied into fontInfo so the RTL converter can break
                // wrapped text at the rect width. Non-wrapped text is converted without
                // measurement.
                this.fontInfo.Font = this.style.font;
                this.fontInfo.FontSize = this.style.fontSize;
                this.fontInfo.FontStyle = this.style.fontStyle;
                if (this.style.wordWrap)
                    this.label.text = UnityHelpers.RTLConvert(this._visibleText, this.rect.width, this.fontInfo);
                else
                    this.label.text = UnityHelpers.RTLConvert(this._visibleText);
            }
        }

        /// <summary>
        /// Returns the single-line width of text in this style, ignoring the rect.
        /// </summary>
        public float EstimateWidth(string text)
        {
            this.temporaryContent.text = text;
            return this.style.CalcSize(this.temporaryContent).x;
        }

        public virtual string RenderedText
        {
            get
            {
                return this.label.text;
            }
        }

        /// <summary>
        /// This is the language-change handler. It re-localizes from the raw Title and recomputes
        /// the displayed tooltip.
        /// </summary>
        public virtual void LocalizeVisibleText()
        {
            this.LocalazedText = this.Title;
            this.ComputeVisibleTooltip(this.Tooltip);
        }

        /// <summary>
        /// Re-clips the existing localized text. The tooltip is recomputed only when there is no
        /// text but there is a tooltip.
        /// </summary>
        public virtual void RefreshVisibleText()
        {
            if (!string.IsNullOrEmpty(this.LocalazedText))
            {
                this.VisibleText = this.LocalazedText;
            }
            else
            {
                if (string.IsNullOrEmpty(this.Tooltip))
                    return;
                this.ComputeVisibleTooltip(this.Tooltip);
            }
        }

        public string Tooltip
        {
            get
            {
                return this._tooltip;
            }
            set
            {
                if (this._tooltip == value)
                    return;
                this._tooltip = value;
                this.ComputeVisibleTooltip(this._tooltip);
                if (this.shouldBeLocalized)
                {
                    if (!string.IsNullOrEmpty(this._tooltip))
                        this.LocalizationSubscribe();
                    else
                        this.LocalizationUnSubscribe();
                }
                this.tooltipInitialized = true;
            }
        }

        /// <summary>
        /// Hotkeys are appended only in play mode, inside ComputeVisibleTooltip.
        /// </summary>
        public void ForceHotkeysOnTooltip(string hotkeysString)
        {
            this.hotkeysString = hotkeysString;
            this.tooltipIncludeHotkeys = true;
            if (this.tooltipInitialized)
            {
                this.ComputeVisibleTooltip(this.Tooltip);
                return;
            }
            // If no tooltip was set yet, the label's current tooltip is taken as the source.
            this.Tooltip = this.label.tooltip;
        }

        private void ComputeVisibleTooltip(string tooltip)
        {
            var newValue = this.shouldBeLocalized ? Singleton<LocalizationImpl>.Instance.Localize(tooltip, this.FullName) : tooltip;
            if (Application.isPlaying && this.tooltipIncludeHotkeys)
                newValue = this.AddHotkeys2Tooltip(newValue, this.hotkeysString);
            // The converter gets a fixed width of 512 and no font info.
            this.label.tooltip = aux.UnityHelpers.RTLConvert(newValue, 512f, (UnityFontInfo)null);
        }

        /// <summary>
        /// For example, "Save" with "Ctrl+S" gives "Save (Ctrl+S)". An empty tooltip gives
        /// "Ctrl+S". Empty hotkeys, or a tooltip equal to the hotkeys, return the tooltip
        /// unchanged.
        /// </summary>
        private string AddHotkeys2Tooltip(string tooltip, string hotkeys)
        {
            if (string.IsNullOrEmpty(hotkeys) || tooltip == hotkeys)
                return tooltip;
            return !string.IsNullOrEmpty(tooltip) ? string.Format("{0} ({1})", tooltip, hotkeys) : hotkeys;
        }

        /// <summary>
        /// In play mode an empty title is taken from the label text set in the scene, which pulls
        /// it into the localization chain. The label tooltip is adopted only when updateTooltip is
        /// off, because otherwise LocalazedText would overwrite it.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            if (Application.isPlaying && string.IsNullOrEmpty(this.TitleSilence))
                this.TitleSilence = this.label.text;
            if (!this.updateTooltip && string.IsNullOrEmpty(this.Tooltip) && !string.IsNullOrEmpty(this.label.tooltip))
                this.Tooltip = this.label.tooltip;
            this.RefreshVisibleText();
        }

        private void LocalizationSubscribe()
        {
            // The flag keeps the handler from being added twice when both title and tooltip
            // subscribe.
            if (this.wasLocalizationSubscribed)
                return;
            Singleton<LocalizationImpl>.Instance.OnLanguageWasChanged += new System.Action(this.LocalizeVisibleText);
            this.wasLocalizationSubscribed = true;
        }

        private void LocalizationUnSubscribe()
        {
            if (!this.wasLocalizationSubscribed)
                return;
            // A new delegate for the same target and method compares equal, so this removes the
            // handler that was added earlier.
            Singleton<LocalizationImpl>.Instance.OnLanguageWasChanged -= new System.Action(this.LocalizeVisibleText);
            this.wasLocalizationSubscribed = false;
        }

        public Texture2D Image
        {
            get
            {
                return this.style.normal.background;
            }
            set
            {
                // The casts use Unity's object equality. ImageChanged fires only when the texture
                // reference changes.
                if ((UnityEngine.Object)this.style.normal.background == (UnityEngine.Object)value)
                    return;
                this.style.normal.background = value;
                if (this.ImageChanged == null)
                    return;
                this.ImageChanged(this.style.normal.background);
            }
        }

        public event System.Action<Texture2D> ImageChanged;

        public GUIStyle Style
        {
            get
            {
                return this.style;
            }
            set
            {
                this.style = value;
            }
        }

        public override void onCreate()
        {
            base.onCreate();
            // Replaces any existing style with a fresh copy of the empty GUIStyle.none.
            this.style = new GUIStyle(GUIStyle.none);
        }

        public virtual Color LabelColor
        {
            get
            {
                return this.labelColor;
            }
            set
            {
                this.labelColor = value;
            }
        }

        /// <summary>
        /// Static and shared by every Element. The last repainting element under the mouse writes
        /// its label tooltip here.
        /// </summary>
        public static string TooltipCache { get; set; }

        protected override void EventDispatcher(EventType eventTypeForControl)
        {
            base.EventDispatcher(eventTypeForControl);
            if (!this.Visible || eventTypeForControl != EventType.Repaint || this.style == null)
                return;
            // wordWrap and clipping are backed up, and the lambda puts them back. It is handed to
            // an ActionDisposer around Draw, because wordWrap is forced off while RTL is enabled.
            var wordWrapBackup = this.style.wordWrap;
            var clippingBackup = this.style.clipping;
            System.Action c = (System.Action)(() =>
            {
                this.style.wordWrap = wordWrapBackup;
                this.style.clipping = clippingBackup;
            });
            if (UnityHelpers.IsRTLEnabled)
                this.style.wordWrap = false;
            using (new ActionDisposer(c))
                this.style.Draw(this.rect, this.label, this.Id);
            if (!this.IsMouseOver)
                return;
            Element.TooltipCache = this.label.tooltip;
        }

        public bool IsClipped
        {
            get
            {
                // True only in Clip mode when the last clipped text differs from the localized
                // text.
                return this.style != null && this.style.clipping == TextClipping.Clip && this.shortenerContent.text != this.LocalazedText;
            }
        }

        /// <summary>
        /// Trims one character at a time and appends "..." until MatchSize accepts the measured
        /// size. For example, "Settings" becomes "Setting...", then "Settin...", and so on. If the
        /// text runs out, the last try (such as "S...") is returned. Empty input, a null style or a
        /// non-Clip mode return the value unchanged.
        /// </summary>
        protected string Clip(string value)
        {
            this.shortenerContent.text = value;
            if (this.style == null || this.style.clipping != TextClipping.Clip || string.IsNullOrEmpty(value))
                return this.shortenerContent.text;
            Vector2 elementSize = this.rect.size;
            if (this.isShrinked)
                elementSize.y = this.MaxElementHeight;
            Vector2 textSize = Vector2.zero;
            this.CalculateMinSize(this.shortenerContent, elementSize.x, ref textSize);
            while (!this.MatchSize(textSize, elementSize))
            {
                value = value.Substring(0, value.Length - 1);
                if (string.IsNullOrEmpty(value))
                    break;
                this.shortenerContent.text = value + "...";
                this.CalculateMinSize(this.shortenerContent, elementSize.x, ref textSize);
            }
            return this.shortenerContent.text;
        }

        /// <summary>
        /// With word wrap, the width is fixed at maxWidth and the height is measured. Without it,
        /// the minimum width comes from CalcMinMaxWidth, which overwrites and discards maxWidth,
        /// and the height is measured at that width.
        /// </summary>
        protected virtual Vector2 CalculateMinSize(GUIContent content, float maxWidth, ref Vector2 size)
        {
            if (this.style.wordWrap)
            {
                size.x = maxWidth;
                size.y = this.style.CalcHeight(content, maxWidth);
            }
            else
            {
                this.style.CalcMinMaxWidth(content, out size.x, out maxWidth);
                size.y = this.style.CalcHeight(content, size.x);
            }
            return size;
        }

        protected virtual bool MatchSize(Vector2 textSize, Vector2 elementSize)
        {
            // Wrapped text is judged by height and single-line text by width. Mathf.Approximately
            // lets an exact fit pass despite float error.
            return this.style.wordWrap ? ((double)textSize.y < (double)elementSize.y || Mathf.Approximately(textSize.y, elementSize.y)) : ((double)textSize.x < (double)elementSize.x || Mathf.Approximately(textSize.x, elementSize.x));
        }

        /// <summary>
        /// Runs when an inspector value changes and re-raises TitleChanged with the current title.
        /// </summary>
        protected virtual void OnValidate()
        {
            if (this.TitleChanged == null)
                return;
            this.TitleChanged(this.Title);
        }
    }
}
