/*
 * Gathers app-wide state observers into one singleton component and exposes them through static
 * getters. Plain observers for connection, project, selection and per-operation rights are created
 * by field initializers, then awoken in Awake. Awake also combines them into AllTrueProps and
 * AnyTrueProps, nesting the shared integration prop inside each per-integration attach, detach and
 * shortcut prop. Every static getter goes through the singleton, so callers need the component to
 * exist. The camera flag is the only value this class writes after setup, and only when
 * RefreshHasCameraProp is called.
 */
using static vim.Marker;
using aux;
using UnityEngine;
using util;
using input2;

/// <summary>
/// Singleton holding app-wide observers for connectivity, project state, rights and integrations,
/// plus combined flags built from them.
/// </summary>
public class GlobalObservers : MonoBehaviour
{
	#region props
	/// <summary>
	/// Each static getter resolves the singleton again on every read rather than caching it.
	/// </summary>
	private static GlobalObservers instance { get { return Singleton<GlobalObservers>.Instance; } }

	/// <summary>
	/// Combined flags are created in Awake, so these return null if read before this component has
	/// awoken.
	/// </summary>
	public static AllTrueProps canOperateWithIntegrations { get { return instance._canOperateWithIntegrations; } }

	public static AllTrueProps canAttachProjectToProcore { get { return instance._canAttachProjectToProcore; } }

	public static AllTrueProps canDetachProjectFromProcore { get { return instance._canDetachProjectFromProcore; } }

	public static integration.procore.ProcoreIntegrationActiveObserver isProcoreIntegrationActive { get { return instance._isProcoreIntegrationActive; } }

	public static AllTrueProps canAttachProjectToForge { get { return instance._canAttachProjectToForge; } }

	public static AllTrueProps canDetachProjectFromForge { get { return instance._canDetachProjectFromForge; } }

	public static integration.forge.ForgeIntegrationActiveObserver isForgeIntegrationActive { get { return instance._isForgeIntegrationActive; } }

	public static integration.procore.ProcoreRFIActiveObserver isProcoreRFIIntegrationActive { get { return instance._isProcoreRFIIntegrationActive; } }

	public static AllTrueProps canAddBoxShortcut { get { return instance._canAddBoxShortcut; } }

	public static AllTrueProps canRemoveBoxShortcut { get { return instance._canRemoveBoxShortcut; } }

	public static integration.box.BoxIntegrationActiveObserver isBoxIntegrationActive { get { return instance._isBoxIntegrationActive; } }
	#endregion

	/// <summary>
	/// These backing fields stay unassigned until Awake builds them from the base observers
	/// declared below.
	/// </summary>
	private AllTrueProps _canOperateWithIntegrations;
	private AllTrueProps _canAttachProjectToProcore;
	private AllTrueProps _canDetachProjectFromProcore;
	private AllTrueProps _canAttachProjectToForge;
	private AllTrueProps _canDetachProjectFromForge;
	private AllTrueProps _canAddBoxShortcut;
	private AllTrueProps _canRemoveBoxShortcut;

	/// <summary>
	/// Integration observers are constructed with the component but only awoken in Awake, ahead of
	/// the Box props that read _isBoxIntegrationActive.
	/// </summary>
	private integration.procore.ProcoreIntegrationActiveObserver _isProcoreIntegrationActive = new integration.procore.ProcoreIntegrationActiveObserver();
	private integration.forge.ForgeIntegrationActiveObserver _isForgeIntegrationActive = new integration.forge.ForgeIntegrationActiveObserver();
	private integration.procore.ProcoreRFIActiveObserver _isProcoreRFIIntegrationActive = new integration.procore.ProcoreRFIActiveObserver();
	private integration.box.BoxIntegrationActiveObserver _isBoxIntegrationActive = new integration.box.BoxIntegrationActiveObserver();

	/// <summary>
	/// Field initializers create each base observer, and Awake must run before these are combined.
	/// </summary>
	private HasSelectedIssueObserver _hasSelectedIssueObserver = new HasSelectedIssueObserver();
	public static HasSelectedIssueObserver hasSelectedIssueObserver { get { return instance._hasSelectedIssueObserver; } }
	private InternetConnectionObserver _isEverythingConnected = new InternetConnectionObserver();
	private IsEnableImport3d _isEnableImport3d = new IsEnableImport3d();
	private IsExistCads _isExistsCads = new IsExistCads();
	private IsLoadedCloudProjectObserver _isLoadedCloudProject = new IsLoadedCloudProjectObserver();
	private IsLoadedProjectHas3dSceneObserver _isLoadedProjectHasScene = new IsLoadedProjectHas3dSceneObserver();
	private IsProjectChangeableObserver _isChangeOperationsEnabled = new IsProjectChangeableObserver();
	public static InternetConnectionObserver isEverythingConnected { get { return instance._isEverythingConnected; } }

	/// <summary>
	/// isEnableImport3d and isExistsCads return the value read at call time, not the observer, so
	/// callers get a plain bool instead of a property they can subscribe to.
	/// </summary>
	public static bool isEnableImport3d { get { return instance._isEnableImport3d.GetValue(); } }

	public static bool isExistsCads { get { return instance._isExistsCads.GetValue(); } }

	public static IsLoadedCloudProjectObserver isLoadedCloudProject { get { return instance._isLoadedCloudProject; } }

	public static IsLoadedProjectHas3dSceneObserver isLoadedProjectHasScene { get { return instance._isLoadedProjectHasScene; } }

	public static IsProjectChangeableObserver isChangeOperationsEnabled { get { return instance._isChangeOperationsEnabled; } }
	/// <summary>
	/// Each rights observer is bound to a single OP code given at construction.
	/// </summary>
	private ProjectRightsObserver _isManageStampsOperationEnabled = new ProjectRightsObserver(OP.MARKER_STAMPS_MANAGE);

	private ProjectRightsObserver _isCreateIssueOperationEnabled = new ProjectRightsObserver(OP.MARKER_CREATE_NEW_MARKER);

    private ProjectRightsObserver _isCreateTagOperationEnabled = new ProjectRightsObserver(OP.ENTITY_TAG_CREATE_NEW_TAG);

	/// <summary>
	/// The tag and stamp rights observers are exposed directly and also awoken in Awake; only
	/// stamps and issue creation feed combined props here.
	/// </summary>
	private ProjectRightsObserver _isManageIssueTagsAcrossProjectOperationEnabled = new ProjectRightsObserver(OP.MARKER_MANAGE_BUILDING_ISSUE_TAGS);

	/// <summary>
	/// The append and edit 2D observers have no public getter; outside code reaches them only
	/// through isCreate2dEnabled.
	/// </summary>
	private ProjectRightsObserver _isAppend2dEnabled = new ProjectRightsObserver(OP.APPEND_2D_ISSUES);
	private ProjectRightsObserver _isEdit2dEnabled = new ProjectRightsObserver(OP.EDIT_2D_ISSUES);
	public static ProjectRightsObserver isManageStampsOperationEnabled { get { return instance._isManageStampsOperationEnabled; } }
	public static ProjectRightsObserver isCreateIssueOperationEnabled { get { return instance._isCreateIssueOperationEnabled; } }
    public static ProjectRightsObserver isCreateTagOperationEnabled { get { return instance._isCreateTagOperationEnabled; } }

    public static ProjectRightsObserver isManageIssueTagsAcrossProjectOperationEnabled { get { return instance._isManageIssueTagsAcrossProjectOperationEnabled; } }

    public static AllTrueProps manageStampsInteractableFlags { get { return instance._manageStampsButtonInteractableFlags; } }
    private AllTrueProps _manageStampsButtonInteractableFlags;
    public static AllTrueProps createIssueInteractableFlags { get { return instance._createIssueInteractableFlags; } }
    private AllTrueProps _createIssueInteractableFlags;
    public static IGetEventedProperty<bool> isCreate2dEnabled { get { return instance._isCreate2dEnabled; } }
    private IGetEventedProperty<bool> _isCreate2dEnabled;
    /// <summary>
    /// The writable EventedProperty stays private; HasCamera exposes it typed as
    /// IGetEventedProperty&lt;bool&gt;, and within this class only RefreshHasCameraProp assigns it.
    /// </summary>
    private EventedProperty<bool> _HasCamera = new EventedProperty<bool>();
    public static IGetEventedProperty<bool> HasCamera { get { return instance._HasCamera; } }
    /// <summary>
    /// Platform flags hold fixed defaults here and are not changed by this class.
    /// </summary>
    public static EventedPropertyGet<bool> Is_iOS = new EventedPropertyGet<bool>(false);
    public static EventedPropertyGet<bool> Is_Android = new EventedPropertyGet<bool>(false);
    public static EventedPropertyGet<bool> Is_Standalone = new EventedPropertyGet<bool>(true);
    public static EventedPropertyGet<bool> IsPC_Standalone = new EventedPropertyGet<bool>(true);
    public static EventedPropertyGet<bool> IsMac_Standalone = new EventedPropertyGet<bool>(false);

    /// <summary>
    /// Camera availability is sampled only when this is called, not tracked continuously.
    /// </summary>
    public static void RefreshHasCameraProp()
    {
        // Writes into the same property object that HasCamera returns, so readers holding that
        // reference see the new value.
        instance._HasCamera.Value = PhotoTaker.HasCamera();
    }

    #region functions
    /// <summary>
    /// Base observers must be awoken before the combined props below are built from them.
    /// </summary>
    private void Awake()
    {
		// Selection, connection, import, CAD and project-state observers are awoken first, since
		// several of them feed the combined props built below.
		_hasSelectedIssueObserver.Awake();
		_isEverythingConnected.Awake();
		_isEnableImport3d.Awake();
		_isExistsCads.Awake();
		_isLoadedCloudProject.Awake();
		_isLoadedProjectHasScene.Awake();
		_isChangeOperationsEnabled.Awake();
		// Create-issue and manage-stamps rights must be awoken before they are wrapped in their
		// interactable flags.
		_isCreateIssueOperationEnabled.Awake();
		_isManageStampsOperationEnabled.Awake();
        _isCreateTagOperationEnabled.Awake();
        _isManageIssueTagsAcrossProjectOperationEnabled.Awake();
        _isAppend2dEnabled.Awake();
		_isEdit2dEnabled.Awake();

		// The four integration observers are awoken here; only the Box one feeds a combined prop,
		// inside the shortcut checks.
		_isProcoreIntegrationActive.Awake();
		_isProcoreRFIIntegrationActive.Awake();
		_isForgeIntegrationActive.Awake();
		_isBoxIntegrationActive.Awake();

		// Managing stamps needs both a changeable project and the stamps right.
		_manageStampsButtonInteractableFlags = new AllTrueProps(_isChangeOperationsEnabled, _isManageStampsOperationEnabled);
		// Goes through the static getter rather than the field, which resolves to this same
		// instance via the singleton.
		_createIssueInteractableFlags = new AllTrueProps(_isChangeOperationsEnabled, isCreateIssueOperationEnabled);

		// 2D creation is enabled when either append or edit rights are granted.
		_isCreate2dEnabled = new AnyTrueProps(_isAppend2dEnabled, _isEdit2dEnabled);

		// Every integration action needs connectivity, a changeable project and a loaded cloud
		// project; the per-integration props below build on this.
		this._canOperateWithIntegrations = new AllTrueProps(_isEverythingConnected, _isChangeOperationsEnabled, _isLoadedCloudProject);

		// Attach/detach rights observers are local and awoken here; they live on only inside the
		// combined props.
		var observerAttachProcore	= new ProjectRightsObserver(OP.INTEGRATION_PROCORE_ATTACH_PROJECT);
		// Each local rights observer is awoken right after construction and before it is passed
		// into a combined prop.
		observerAttachProcore.Awake();
		var observerDetachProcore	= new ProjectRightsObserver(OP.INTEGRATION_PROCORE_DETACH_PROJECT);
		observerDetachProcore.Awake();
		// Attach and detach both wrap the shared _canOperateWithIntegrations prop, so connectivity
		// and project state feed every per-integration prop through that one object.
		_canAttachProjectToProcore		= new AllTrueProps(_canOperateWithIntegrations, observerAttachProcore);
		_canDetachProjectFromProcore	= new AllTrueProps(_canOperateWithIntegrations, observerDetachProcore);

		var observerAttachForge = new ProjectRightsObserver(OP.INTEGRATION_FORGE_ATTACH_PROJECT);
		observerAttachForge.Awake();
		var observerDetachForge = new ProjectRightsObserver(OP.INTEGRATION_FORGE_DETACH_PROJECT);
		observerDetachForge.Awake();
		// Forge follows the same pattern as Procore, pairing the shared prop with its own attach
		// or detach right.
		_canAttachProjectToForge		= new AllTrueProps(_canOperateWithIntegrations, observerAttachForge);
		_canDetachProjectFromForge	= new AllTrueProps(_canOperateWithIntegrations, observerDetachForge);

		var observerAttachBox = new ProjectRightsObserver(OP.INTEGRATION_BOX_ATTACH_FOLDER);
		observerAttachBox.Awake();
		var observerManageBox = new ProjectRightsObserver(OP.INTEGRATION_BOX_MANAGE_BUTTON);
		observerManageBox.Awake();
		// observerChange is bound to the Box modify-upload right and is used only by the
		// remove-shortcut prop.
		var observerChange = new ProjectRightsObserver(OP.INTEGRATION_BOX_MODIFY_ALLOW_UPLOAD);
		observerChange.Awake();
		// Adding a Box shortcut needs attach rights plus either an active Box integration or the
		// manage right.
		_canAddBoxShortcut		= new AllTrueProps(_canOperateWithIntegrations, observerAttachBox, new AnyTrueProps(_isBoxIntegrationActive, observerManageBox));
		// Removing uses the modify-upload right in place of the manage right.
		_canRemoveBoxShortcut	= new AllTrueProps(_canOperateWithIntegrations, observerAttachBox, new AnyTrueProps(_isBoxIntegrationActive, observerChange));

		// Samples the camera once at the end of Awake so HasCamera holds a value from startup;
		// later changes need another call.
		RefreshHasCameraProp();
	}

	#endregion
}
