/*
 * Builds the localized label for a failed issue-marker operation shown in the messages queue.
 * GetLabelText splits create operations from every other code, and both branches combine a reason
 * from the result code, a truncated title and an issue id. The live marker in Singleton<Markers2>
 * is looked up by GUID so that its current Id and title win over the operation's marker snapshot.
 * For Comment and Change operations, the failed-action phrase is assembled from per-comment
 * results or from the uploading_fields bitmask.
 */
using System.Text;
using amazon.lib;
using aux;
using vim;

namespace messagesqueue
{
	public class MarkerErrorMessagePresenter : BaseMessagePresenter<MarkerErrorMessage, MarkerErrorMessageView>
	{
		private const int MAX_VISIBLE_ISSUE_TITLE_LENGTH = 48;
		
		/// <summary>
		/// Reused by GetFailedMultipleChangesString and cleared on each call, so its contents never
		/// carry over between labels.
		/// </summary>
		private StringBuilder buffer = new StringBuilder(capacity: 1024);
		
		public MarkerErrorMessagePresenter(MarkerErrorMessage data, MarkerErrorMessageView prefab)
			: base(data, prefab)
		{
		}

		protected override string GetSourceText()
		{
			return UserText.IssueTracker;
		}

		protected override string GetLabelText()
		{
			var op = data.Data.operation;
			// The incoming marker is preferred, and the outgoing one is used only when the
			// incoming one is null.
			var marker = op.in_marker ?? op.out_marker;
			return op.code switch
			{
				SMarkerOperation.Code.Create => GetFailOnIssueCreationText(op, marker),
				_ => GetFailedActionOnIssueText(op, marker)
			};
		}

		private string GetFailOnIssueCreationText(SMarkerOperation op, SMarker marker)
		{
			var issue = Singleton<Markers2>.Instance.markers.Find(x => x.data.GUID == marker.GUID);
			var issueId = issue == null ? marker.id : issue.data.Id;

			// With no live issue, only the short "failed to create" text is returned, built from
			// the operation's own marker title.
			if (issue == null)
				return string.Format(UserText.MarkerErrorFailedToCreateIssueX, GetTruncatedIssueTitle(marker));

			var reason = GetFailReasonString(op);
			var title = issue == null ? GetTruncatedIssueTitle(marker) : GetTruncatedIssueTitle(issue);
			return op.ResInfo.res == Result.IoError ? 
				string.Format(UserText.MarkerErrorOnChangeActionsIdTitleReasonFormat, UserText.MarkerErrorActionSetMarkup, issueId, title, reason) :
				string.Format(UserText.MarkerErrorOnCreateIdTitleReasonFormat, issueId, title, reason);
		}
		
		private string GetFailedActionOnIssueText(SMarkerOperation op, SMarker marker)
		{
			var reason = GetFailReasonString(op);
			var action = GetFailedActionsString(op);

			var issue = Singleton<Markers2>.Instance.markers.Find(x => x.data.GUID == marker.GUID);
			var title = issue == null ? GetTruncatedIssueTitle(marker) : GetTruncatedIssueTitle(issue);
			
			var issueId = issue == null ? marker.id : issue.data.Id;
			return string.Format(UserText.MarkerErrorOnChangeActionsIdTitleReasonFormat, action, issueId, title, reason);
		}

		private string GetFailedActionsString(SMarkerOperation op)
		{
			var result = string.Empty;
			switch (op.code)
			{
				case SMarkerOperation.Code.Comment:
					result = GetFailedCommentString(op);
					break;
				case SMarkerOperation.Code.Change:
					result = GetFailedChangesString(op);
					break;
				case SMarkerOperation.Code.Delete:
					result = UserText.MarkerErrorActionDeleteIssue;
					break;
			}

			// Falls back to a generic "apply some changes" phrase for codes not handled above or
			// when nothing was counted, e.g. a Comment operation whose results are all OK, or a
			// Change with no uploading fields.
			if (string.IsNullOrEmpty(result))
				result = string.Format(UserText.MarkerErrorActionApplyXChanges, UserText.MarkerErrorChangesSome);
			
			return result;
		}

		private string GetFailedCommentString(SMarkerOperation op)
		{
			var numFailedComments = 0;
			var numFailedFiles = 0;
			var numFailedPins = 0;
			// Only indices present in both lists are read, so a shorter results list cannot cause
			// an out-of-range index.
			var operationsCount = op.in_comments.Count > op.results.Count ? op.results.Count : op.in_comments.Count;
			for (var i = 0; i < operationsCount; i++)
			{
				var comment = op.in_comments[i];
				var isOk = op.results[i].ResInfo.IsOk;
				if (isOk)
					continue;
			
				if (comment.type == SMarker.Comment.CommentType.Comment)
					numFailedComments++;
				else if (comment.type == SMarker.Comment.CommentType.File)
					numFailedFiles++;
				else if (comment.type == SMarker.Comment.CommentType.Pin)
					numFailedPins++;
			}

			// Builds a comma-joined phrase such as markup change, then comment count, then file
			// count, skipping any part whose count is zero.
			var stringBuilder = new StringBuilder();
			if (numFailedPins > 0)
				stringBuilder.Append(UserText.MarkerErrorActionChangeMarkup);
			
			if (numFailedComments > 0)
			{
				if (stringBuilder.Length > 0)
					stringBuilder.Append(", ");
				stringBuilder.Append(string.Format(UserText.MarkerErrorActionAddXComments, numFailedComments));
			}
			if (numFailedFiles > 0)
			{
				if (stringBuilder.Length > 0)
					stringBuilder.Append(", ");
				stringBuilder.Append(string.Format(UserText.MarkerErrorActionAttachXFiles, numFailedFiles));
			}
			
			return stringBuilder.ToString();
		}

		private string GetFailedChangesString(SMarkerOperation op)
		{
			if (op.uploading_fields == 0)
				return string.Empty;
			
			//Is value is power of 2 == only one attribute was changed
			var isSingleChange = (op.uploading_fields & (op.uploading_fields - 1)) == 0;
			if (isSingleChange)
				return GetFailedSingleChangeString(op);

			return GetFailedMultipleChangesString(op);
		}
		
		private string GetFailedSingleChangeString(SMarkerOperation op)
		{
			var change = (SMarker.Field) op.uploading_fields;
			if (change == SMarker.Field.ZenrovexLinks)
			{
				var numIncomingLinks = op.in_marker.zenrovex_links == null ? 0 : op.in_marker.zenrovex_links.items.Count;
				var numOutcomingLinks = op.out_marker == null || op.out_marker.zenrovex_links == null ? 0 : op.out_marker.zenrovex_links.items.Count;
				// The difference between incoming and outgoing link counts is the number of newly
				// added links, e.g. 5 in and 3 out gives 2; a zero or negative result uses the
				// "some" wording instead.
				var numNewLinks = numIncomingLinks - numOutcomingLinks;
				if (numNewLinks > 0)
					return string.Format(UserText.MarkerErrorActionAttachXFiles, numNewLinks);
				
				return string.Format(UserText.MarkerErrorActionAttachXFiles, UserText.MarkerErrorChangesSome);
			}
			
			var changeString = TypeHelper.change2string(change);
			// An empty string returned here ends up as the generic fallback in
			// GetFailedActionsString.
			if (string.IsNullOrEmpty(changeString))
				return string.Empty;
			
			return string.Format(UserText.MarkerErrorActionChangeFieldnameFormat, changeString);
		}
		
		private string GetFailedMultipleChangesString(SMarkerOperation op)
		{
			var numFailedChanges = 0;
			var changesMask = (SMarker.Field) op.uploading_fields;
			
			buffer.Clear();
			if (changesMask != SMarker.Field.Noop)
			{
				buffer.Append(" (");
				// Every set flag except Noop is listed in enum declaration order, so a mask with
				// two flags yields the count 2 followed by " (A, B)".
				foreach (var enumValue in typeof(SMarker.Field).GetEnumValues())
				{
					var changeProp = (SMarker.Field) enumValue;
					if (changeProp == SMarker.Field.Noop)
						continue;
					
					var hasFlag = changesMask.HasFlag(changeProp);
					if (!hasFlag)
						continue;

					var changeString = TypeHelper.change2string(changeProp);
					
					if (numFailedChanges > 0)
						buffer.Append(", ");
					buffer.Append(changeString);
					
					numFailedChanges++;
				}

				buffer.Append(")");
			}

			var failedChangesString = buffer.ToString();
			// The count always leads the result, and the parenthesised name list is appended only
			// when the mask is not Noop.
			return string.Concat(string.Format(UserText.MarkerErrorActionApplyXChanges, numFailedChanges), failedChangesString);
		}

		private string GetFailReasonString(SMarkerOperation op)
		{
			var resultInfo = op.ResInfo;
			switch (resultInfo.res)
			{
				case Result.ModificationExpired:
					return UserText.MarkerErrorReasonModificationExpired;
				case Result.Ignored:
					return UserText.MarkerErrorReasonModificationIgnored;
				case Result.IoError:
					return UserText.MarkerErrorReasonIOError;
				case Result.AccessDenied:
					return UserText.AccessDeniedReason;
				case Result.NotFound:
					return UserText.MarkerErrorReasonNoSuchMarker;
				case Result.BadRequest:
					return UserText.MarkerErrorReasonWrongParameters;
				case Result.RequestEntityTooLarge:
					return UserText.MarkerErrorReasonRequestEntityTooLarge;
				// Any unlisted result code shows the result's own UserInfo text as the reason.
				default:
					return resultInfo.UserInfo;
			}
		}

		private string GetTruncatedIssueTitle(SMarker marker)
		{
			var issueTitle = marker.title;
			return GetTruncatedIssueTitle(issueTitle);
		}
		
		private string GetTruncatedIssueTitle(MarkerComponent issue)
		{
			var issueTitle = issue.data.Title;
			return GetTruncatedIssueTitle(issueTitle);
		}

		/// <summary>
		/// A null title becomes empty, and titles longer than 48 characters keep their first 48
		/// plus "...", so a 60-character title becomes 51 characters.
		/// </summary>
		private string GetTruncatedIssueTitle(string issueTitle)
		{
			if (issueTitle == null)
				return string.Empty;
			
			if (issueTitle.Length > MAX_VISIBLE_ISSUE_TITLE_LENGTH)
			{
				issueTitle = issueTitle.Substring(0, MAX_VISIBLE_ISSUE_TITLE_LENGTH);
				issueTitle += "...";
			}
			return issueTitle;
		}
	}

	public class MarkerErrorMessageView : BaseMessageView
	{
    }
}
