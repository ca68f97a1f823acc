using System;
using aux;
using System.Collections.Generic;
using amazon.lib;
using vim;
using Project = ralveto.Project;

/// <summary>
/// The viewer's side of the Procore connection: whether the loaded project is connected (and with
/// which modules: coordination issues/RFI, documents), who may connect or disconnect it, the
/// requests doing so, and what an issue's Procore link says (RFI or not, status).
/// </summary>
public static class ProcoreHelper
{
	static bool subscribed;
	static event Action onActionsAvailabilityChanged;

	/// <summary>
	/// Fires when connecting or disconnecting may have become possible or impossible (links of the
	/// loaded project changed, another project was loaded, Procore sign-in changed).
	/// </summary>
	public static event Action OnProcoreProjectActionsAvailabilityChanged
	{
		add { Subscribe(); onActionsAvailabilityChanged += value; }
		remove { onActionsAvailabilityChanged -= value; }
	}

	static void Subscribe()
	{
		if (subscribed)
			return;
		subscribed = true;
		Project.OnExternalLinksChanged += links => RaiseAvailabilityChanged();
		LoadedProject.OnProjectWasChanged += (oldProj, newProj) => RaiseAvailabilityChanged();
		Procore.OnLoggedIn += RaiseAvailabilityChanged;
		Procore.OnLoggedOut += RaiseAvailabilityChanged;
	}

	static void RaiseAvailabilityChanged()
	{
		onActionsAvailabilityChanged?.Invoke();
	}

	static ProjectExternalLinks.Procore Link
	{
		get
		{
			var links = LoadedProject.Instance != null ? LoadedProject.Instance.Params.ExternalLinks : null;
			return links != null ? links.procore : null;
		}
	}

	public static bool IsIntegrationActive => Link != null;
	public static bool IsRFIIntegrationActive => Link != null && Link.EnableCoordinationIssues;
	public static bool IsZENROVEXIntegrationActive => Link != null && Link.EnableDocuments;

	public static string ProcoreOrganizationTitle => Link != null ? Link.externalCompanyName : string.Empty;
	public static string ProcoreProjectTitle => Link != null ? Link.externalProjectName : string.Empty;

	public static bool CanAttachProjectToProcore()
	{
		var prj = LoadedProject.Instance;
		return prj != null && !prj.IsLocal && Link == null && prj.IsEnable(Marker.OP.AttachProjectToProcore);
	}

	public static bool CanDetachProjectFromProcore()
	{
		var prj = LoadedProject.Instance;
		return prj != null && !prj.IsLocal && Link != null && prj.IsEnable(Marker.OP.DetachProjectFromProcore);
	}

	/// <summary>Procore among the connected services.</summary>
	public static NN<IZenrovex> GetZenrovex()
	{
		var found = ZenrovexHelper.CDEs.Find(z => z.nn.Provider() == Project.ZENROVEXLink.ProviderProcore);
		if (found.nn == null)
			throw new InvalidOperationException("Procore is not among the connected services");
		return found;
	}

	#region requests

	/// <summary>The companies (organizations) the signed-in Procore user belongs to.</summary>
	public static void RequestOrganizations(Action<ResultInfo, List<Procore.Company>> answer)
	{
		Procore.RequestCompanies(answer);
	}

	/// <summary>The projects of a company.</summary>
	public static void RequestProjects(Procore.Company company, Action<ResultInfo, List<Procore.Project>> answer)
	{
		Procore.RequestProjects(company.id, answer);
	}

	/// <summary>Connects the loaded project to a Procore project.</summary>
	public static void RequestAttachProject(Procore.Company company, Procore.Project project, Action<ResultInfo> answer)
	{
		Procore.RequestAttachCurrentProjectToProcore(company, project, answer);
	}

	public static void RequestDetachProject(Action<ResultInfo> answer)
	{
		Procore.RequestDetachCurrentProjectFromProcore(answer);
	}

	/// <summary>Turns the coordination issues (RFI) and documents modules of the connection on or off.</summary>
	public static void RequestChangeIntegrations(bool coordinationIssues, bool documents, Action<ResultInfo> answer)
	{
		Procore.RequestChangeConnectionSettings(coordinationIssues, documents, answer);
	}

	/// <summary>A documents folder of the connected Procore project (null: its root).</summary>
	public static void RequestFolder(long? folderId, Action<Project, ResultInfo, Procore.Folder> answer)
	{
		Procore.RequestFolderInfo(LoadedProject.Instance, folderId, answer);
	}

	#endregion

	#region issues

	public static readonly ProcoreIssueAttachHelper IssueAttachHelper = new ProcoreIssueAttachHelper();

	/// <summary>Whether the issue is linked to Procore.</summary>
	public static bool IsProcore(Marker marker)
	{
		return marker != null && marker.procore != null;
	}

	/// <summary>Whether the issue's Procore counterpart is an RFI (not a coordination issue).</summary>
	public static bool IsProcoreRFI(Marker marker)
	{
		if (!IsProcore(marker) || marker.procore.data == null)
			return false;
		var d = marker.procore.data;
		return string.Equals(d.type, "rfi", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrEmpty(d.RFILink) || !string.IsNullOrEmpty(d.RFINumber);
	}

	/// <summary>The status of the issue's Procore counterpart (coordination issue statuses; RFI open/closed map to Open/Closed).</summary>
	public static ProcoreStatusEnum GetProcoreStatus(Marker marker)
	{
		if (!IsProcore(marker))
			return ProcoreStatusEnum.NotConnected;
		switch (marker.procore.status)
		{
			case "open":
			case "draft":
				return ProcoreStatusEnum.Open;
			case "blocked":
				return ProcoreStatusEnum.Elevated;
			case "unblocked":
				return ProcoreStatusEnum.Released;
			case "ready_for_review":
			case "accepted":
				return ProcoreStatusEnum.ReadyForReview;
			case "closed":
				return ProcoreStatusEnum.Closed;
			default:
				return ProcoreStatusEnum.NotConnected;
		}
	}

	/// <summary>The RFI status of the issue's Procore counterpart; null when it has none.</summary>
	public static ProcoreStatus GetProcoreRFIStatus(Marker marker)
	{
		if (!IsProcoreRFI(marker))
			return null;
		return ProcoreStatus.TryCreate(marker.procore);
	}

	#endregion

	#region captions

	public static string captionOpen => UserText.GetLocalizedString("StatusOpen");
	public static string captionOpenRFI => UserText.GetLocalizedString("Open RFI");
	public static string captionElevatedToRFI => UserText.ProcoreElevatedStatus;
	public static string captionReleasedByRFI => UserText.GetLocalizedString("Released by RFI");
	public static string captionStatusReadyForReview => UserText.GetLocalizedString("Ready for review");
	public static string captionStatusClosedRFI => UserText.GetLocalizedString("Closed RFI");
	public static string captionClosed => UserText.GetLocalizedString("Closed");

	#endregion
}

/// <summary>Links issues to Procore and removes such links (the server does the Procore side).</summary>
public class ProcoreIssueAttachHelper
{
	public enum Operation
	{
		Attach,
		Detach,
	}

	/// <summary>Whether the user may remove the issue's Procore link.</summary>
	public bool CanDetach(MarkerComponent issue)
	{
		return issue != null && ProcoreHelper.IsProcore(issue.data) && Marker.api.IsEnable(issue.data, Marker.OP.DetachIssueFromProcore);
	}

	/// <summary>Removes the issue's Procore link; failures come back as marker errors of a Detach.</summary>
	public void DetachFromProcore(MarkerComponent issue)
	{
		if (issue == null || !ProcoreHelper.IsProcore(issue.data))
			return;
		issue.data.procore = null;
		Marker.api.Change(issue.data, SMarkerOperation.Src.User);
	}
}
