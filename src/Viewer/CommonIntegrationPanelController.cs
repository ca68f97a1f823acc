/*
 * Base class for integration login panels. Subclasses supply subscription, login, logout and
 * fetch. This class keeps a visual state and a message and turns them into which groups and which
 * message are shown. State and message changes raise OnChanged for the owning tab, while
 * subclasses can instead flag a repaint that Update applies once, and only while the panel is
 * visible. Start caches the holder element and its original order, which BaseOrder exposes for
 * sorting.
 */
using System;
using iGUI;
using ui.common;
using UnityEngine;

[RequireComponent(typeof(iGUIElement))]
public abstract class CommonIntegrationPanelController : MonoBehaviour 
{
    [Header("Action group")]
    [SerializeField]
    Area loginElement;
    [SerializeField]
    Area logoutElement;
    [SerializeField]
    Area loggedOutInProgressGroup;

    [Header("User info")]
    [SerializeField]
    Area userInfoGroup;
    [SerializeField]
    protected Element emailElement;

    [Header("Info group")]
    [SerializeField]
    protected Element descriptionElement;
    [SerializeField]
    Element infoMessageElement;
    [SerializeField]
    private Color defaultMessageColor = Color.yellow;
    [SerializeField]
    private Color infoMessageColor = Color.gray;
    [SerializeField]
    private FontStyle defaultMessageFontStyle;
    [SerializeField]
    private FontStyle infoMessageFontStyle = FontStyle.Italic;

    public event Action OnChanged;
    /// <summary>
    /// OnChanged is raised only when something is subscribed, so a panel with no listener does not
    /// throw.
    /// </summary>
    void FireOnChanged()
    {
        if (this.OnChanged != null)
        {
            this.OnChanged();
        }
    }

    /// <summary>
    /// FireRepaintRequest sets this flag and Update clears it after repainting, so many requests
    /// collapse into one repaint per frame.
    /// </summary>
    bool doesNeedRepaint = false;
    /// <summary>
    /// Holds the holder's order as read in Start; it stays fixed while Order is changed.
    /// </summary>
    int _order = 0;

    public bool IsVisible { get { return iGUIHelper.IsVisible(this.holder); } }

    protected void FireRepaintRequest()
    {
        this.doesNeedRepaint = true;
    }

    public virtual void Repaint()
    {
        // User info stays shown while logging out. In None and LoginInProgress all four groups are
        // disabled.
        this.userInfoGroup.enabled = this.VisualState == VisualStateEnum.LoggedIn || this.VisualState == VisualStateEnum.LoggedOutInProgress;
        this.logoutElement.enabled = this.VisualState == VisualStateEnum.LoggedIn;
        this.loggedOutInProgressGroup.enabled = this.VisualState == VisualStateEnum.LoggedOutInProgress;
        this.loginElement.enabled = this.VisualState == VisualStateEnum.LoggedOut;

        // A non-empty message replaces the description; a null or empty message shows the
        // description again.
        var isMessageVisible = !string.IsNullOrEmpty(this.Message);
        this.descriptionElement.enabled = !isMessageVisible;
        this.infoMessageElement.enabled = isMessageVisible;
        this.infoMessageElement.Title = this.Message;
        this.infoMessageElement.LabelColor = this.messageColor;
        this.infoMessageElement.Style.fontStyle = this.messageFontStyle;

        this.holder.refreshRect();
    }

    protected enum VisualStateEnum
    {
        None = -1,
        LoggedOut = 0,
        LoginInProgress = 1,
        LoggedIn = 2,
        LoggedOutInProgress = 3,        
    }

    VisualStateEnum _visualState = VisualStateEnum.None;
    /// <summary>
    /// Setting an equal state does nothing and keeps the message. A real change clears the message
    /// and raises OnChanged twice: once from ResetMessage and once from FireOnChanged.
    /// </summary>
    protected VisualStateEnum VisualState
    {
        get { return this._visualState; }
        set
        {
            if (this._visualState == value)
            {
                return;
            }

            this._visualState = value;
            this.ResetMessage();
            this.FireOnChanged();
        }
    }

    public int BaseOrder { get { return this._order; } }

    public int Order
    {
        get { return this.holder.order; }
        set { this.holder.order = value; }
    }

    public bool IsLogged { get { return this.VisualState == VisualStateEnum.LoggedIn; } }

    public float Height { get { return this.holder.rect.height; } }

    iGUIElement holder;

    void Start()
    {
        this.holder = this.GetComponent<iGUIElement>();
        this._order = this.holder.order;

        this.loginElement.clickCallback += this.LoginHandler;
        this.logoutElement.clickCallback += this.LogoutHandler;

        this.Subscribe();
    }

    void OnDestroy()
    {
        this.Unsubscribe();
    }

    void Update()
    {
        // While the panel is hidden the flag stays set, so the pending repaint runs once the panel
        // becomes visible.
        if (!this.IsVisible)
        {
            return;
        }

        if (this.doesNeedRepaint)
        {
            this.Repaint();
            this.doesNeedRepaint = false;
        }
    }



    /// <summary>
    /// Backing text for Message. ErrorMessage and InfoMessage set the colour and font style next to
    /// it.
    /// </summary>
    string messageSilence;
    Color messageColor;
    FontStyle messageFontStyle;

    /// <summary>
    /// Every assignment raises OnChanged, even when the text is unchanged.
    /// </summary>
    string Message
    {
        get { return this.messageSilence; }
        set
        {
            this.messageSilence = value;
            this.FireOnChanged();
        }
    }

    public string ErrorMessage
    {
        get { return this.Message; }
        set
        {
            // Colour and style are stored before Message is assigned, so a repaint triggered by
            // OnChanged uses the matching style.
            this.messageColor = this.defaultMessageColor;
            this.messageFontStyle = this.defaultMessageFontStyle;
            this.Message = value;
        }
    }

    public string InfoMessage 
    { 
        get { return this.Message; }
        set
        {
            this.messageColor = this.infoMessageColor;
            this.messageFontStyle = this.infoMessageFontStyle;
            this.Message = value; 
        }
    }

    public void ResetMessage()
    {
        this.Message = string.Empty;
    }

    /// <summary>
    /// The title is dropped; only the message text is shown.
    /// </summary>
    void ReceiveError(string message, string title)
    {
        this.ErrorMessage = message;
    }

    void ReceiveInformation(string message, string title)
    {
        this.InfoMessage = message;
    }

    /// <summary>
    /// Warnings are shown with the error colour and style, the same as errors.
    /// </summary>
    void SubscribeTrace()
    {
        aux.Trace.ErrorReceiver += this.ReceiveError;
        aux.Trace.WarningReceiver += this.ReceiveError;
        aux.Trace.InformationReceiver += this.ReceiveInformation;
    }

    void UnSubscribeTrace()
    {
        aux.Trace.ErrorReceiver -= this.ReceiveError;
        aux.Trace.WarningReceiver -= this.ReceiveError;
        aux.Trace.InformationReceiver -= this.ReceiveInformation;
    }

    /// <summary>
    /// Subscribe runs at the end of Start, and Unsubscribe runs in OnDestroy.
    /// </summary>
    protected abstract void Subscribe();
    protected abstract void Unsubscribe();

    protected abstract void LoginHandler();
    protected abstract void LogoutHandler();

    /// <summary>
    /// The tab calls this on every panel before each layout pass.
    /// </summary>
    public abstract void Fetch();
}
