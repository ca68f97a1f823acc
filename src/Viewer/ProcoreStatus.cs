/*
 * Interprets a marker's Procore status string under two schemes, the RFI set and an older
 * coordination-issue set. TryCreate parses the string with both and returns null only when neither
 * scheme recognizes it. Caption and number placement prefer the RFI value when present and fall
 * back to the legacy value otherwise. Because "open" and "closed" match both schemes, they resolve
 * to RFI values.
 */
using aux;
using vim;

public class ProcoreStatus
{
	public enum RFI
	{
		Draft = 1,
		Open,
		Accepted,
		Closed
	}

	private const string ProcoreDraftStatusId = "draft";

	private const string ProcoreOpenStatusId = "open";

	private const string ProcoreAcceptedStatusId = "accepted";

	private const string ProcoreClosedStatusId = "closed";

	public RFI? Value { get; private set; }

	private enum CoordinationIssue
	{
		Open,
		Elevated,
		Released,
		ReadyForReview,
		Closed,
		/// <summary>
		/// Marks an unrecognized string; together with a missing RFI value it makes TryCreate
		/// return null.
		/// </summary>
		NotConnected = 99
	}

	private const string LEGACY_ProcoreOpenStatusId = "open";

	private const string LEGACY_ProcoreElevatedStatusId = "blocked";

	private const string LEGACY_ProcoreReleasedStatusId = "unblocked";

	private const string LEGACY_ProcoreReadyForReviewStatusId = "ready_for_review";

	private const string LEGACY_ProcoreClosedStatusId = "closed";

	private CoordinationIssue legacyValue;

	public static ProcoreStatus TryCreate(Marker.Procore markerProcore)
	{
		if (markerProcore == null)
		{
			return null;
		}
		RFI? rfiValue = TryParseValue(markerProcore.status);
		CoordinationIssue coordinationIssue = ParseLegacyValue(markerProcore.status);
		// Example: "blocked" gives no RFI value but Elevated, so an object is still made; an
		// unknown string gives neither and returns null.
		if (!rfiValue.HasValue && coordinationIssue == CoordinationIssue.NotConnected)
		{
			return null;
		}
		return new ProcoreStatus(rfiValue, coordinationIssue);
	}

	private ProcoreStatus(RFI? rfiValue, CoordinationIssue legacyValue)
	{
		Value = rfiValue;
		this.legacyValue = legacyValue;
	}

	public string GetCaption()
	{
		if (Value.HasValue)
		{
			return GetTitle(Value.Value);
		}
		return GetLegacyTitle(legacyValue);
	}

	public bool IsNeedShowNumber()
	{
		// The number shows for every RFI status and for legacy Elevated or Released, but not for
		// other legacy statuses.
		if (!Value.HasValue && legacyValue != CoordinationIssue.Elevated)
		{
			return legacyValue == CoordinationIssue.Released;
		}
		return true;
	}

	public bool IsNumberBeforeCaption()
	{
		if (Value.HasValue)
		{
			RFI valueOrDefault = Value.GetValueOrDefault();
			// Only Accepted and Closed put the number first, and their captions start with ": " so
			// they read after it.
			if (valueOrDefault == RFI.Accepted || valueOrDefault == RFI.Closed)
			{
				return true;
			}
		}
		return false;
	}

	private static RFI? TryParseValue(string statusStr)
	{
		// Matching is exact and case-sensitive; a null string falls to the default.
		switch (statusStr)
		{
		case "draft":
			return RFI.Draft;
		case "open":
			return RFI.Open;
		case "accepted":
			return RFI.Accepted;
		case "closed":
			return RFI.Closed;
		default:
			return null;
		}
	}

	private static CoordinationIssue ParseLegacyValue(string statusStr)
	{
		return statusStr switch
		{
			"open" => CoordinationIssue.Open, 
			"blocked" => CoordinationIssue.Elevated, 
			"unblocked" => CoordinationIssue.Released, 
			"ready_for_review" => CoordinationIssue.ReadyForReview, 
			"closed" => CoordinationIssue.Closed, 
			_ => CoordinationIssue.NotConnected, 
		};
	}

	private string GetTitle(RFI status)
	{
		switch (status)
		{
		// Draft and Open share the caption used for legacy Elevated.
		case RFI.Draft:
		case RFI.Open:
			return UserText.ProcoreElevatedStatus;
		case RFI.Accepted:
			return ": " + UserText.ProcoreAcceptedStatus;
		case RFI.Closed:
			return ": " + UserText.GetLocalizedString("Closed");
		default:
			return null;
		}
	}

	private string GetLegacyTitle(CoordinationIssue status)
	{
		switch (status)
		{
		case CoordinationIssue.Open:
			return UserText.GetLocalizedString("StatusOpen");
		case CoordinationIssue.Closed:
			return UserText.GetLocalizedString("Closed");
		case CoordinationIssue.Elevated:
			return UserText.ProcoreElevatedStatus;
		case CoordinationIssue.ReadyForReview:
			return UserText.LEGACY_ProcoreReadyForReviewStatus;
		case CoordinationIssue.Released:
			return UserText.LEGACY_ProcoreReleasedStatus;
		default:
			return null;
		}
	}
}
