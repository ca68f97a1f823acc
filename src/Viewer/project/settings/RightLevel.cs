/*
 * Wraps one right level as the server returned it. The loaded role is kept as the baseline, and
 * the setters change a separate working copy of its thirty permission flags. A pending rename
 * lives on the descriptor (Header.ModifieredName). IsChanged compares that name with the stored
 * one and the working flags with the loaded ones, flag by flag. ApplyChanges turns the level into
 * a server role with ToRole, sends it and, on success, makes the answer the new baseline. Revert
 * copies the baseline back into the working flags, and every real change fires OnWasChanged.
 */
using System;
using amazon.lib;
using threading;
using static amazon.lib.RevisionControl;

namespace project.settings
{
	/// <summary>
	/// A licence's right level loaded from the server (EdAccessRole): the flags are edited on a copy of
	/// its permissions and the name through Header.ModifieredName; ApplyChanges sends both and Revert
	/// drops them. A level that is not assignable (built-in) is read only.
	/// </summary>
	public sealed class RightLevel : IRightLevel
	{
		/// <summary>
		/// The licence the level belongs to, used by the edit request in ApplyChanges.
		/// </summary>
		private readonly int licenseId;
		/// <summary>
		/// The last state known from the server. It is the baseline for PermissionsChanged and
		/// Revert, and only a successful ApplyChanges replaces it.
		/// </summary>
		private EdAccessRole role;
		/// <summary>
		/// The working flags, filled from the loaded permissions in the constructor and in Revert,
		/// so edits never touch role until they are sent.
		/// </summary>
		private EdAccessRole.Permissions edited = new EdAccessRole.Permissions();

		public RightLevel(int licenseId, IRightLevelDescriptor header, EdAccessRole role)
		{
			this.licenseId = licenseId;
			this.role = role;
			Header = header;
			// With no loaded permissions, edited stays a fresh Permissions, and PermissionsChanged
			// reports a change until a send gives the role permissions.
			if (role.permissions != null)
				Copy(role.permissions, edited);
		}

		public IRightLevelDescriptor Header { get; private set; }

		/// <summary>
		/// The setter fires OnWasChanged on every assignment, even when the name is the same,
		/// unlike the flag setters.
		/// </summary>
		public string HeaderModifieredName
		{
			get { return Header.ModifieredName; }
			set { Header.ModifieredName = value; FireWasChanged(); }
		}

		/// <summary>
		/// Both counts read 0 when the server sent no stats.
		/// </summary>
		public int NumberOfAssignedUsers { get { return role.stats == null ? 0 : role.stats.members; } }
		public int NumberOfAffectedProjects { get { return role.stats == null ? 0 : role.stats.projects; } }

		/// <summary>
		/// A rename counts while the pending name differs from the stored Name; setting it back to
		/// the stored name clears it.
		/// </summary>
		private bool NameChanged { get { return Header.ModifieredName != Header.Name; } }
		/// <summary>
		/// A role without loaded permissions always counts as changed, so ApplyChanges still sends
		/// flags for it.
		/// </summary>
		private bool PermissionsChanged { get { return role.permissions == null || !Same(role.permissions, edited); } }

		/// <summary>
		/// Example: a rename with no flag touched gives true, while the same rename with edit_3d
		/// toggled gives false, and so does a flag change alone.
		/// </summary>
		public bool IsOnlyNameChanged { get { return NameChanged && !PermissionsChanged; } }

		/// <summary>The level exists on the server (it has a valid id there).</summary>
		public bool IsLinkedToWeb { get { return role.header != null && role.header.IsValid(); } }

		/// <summary>
		/// Drives every is_enable_ property below; a level that is not assignable reports all of
		/// them false.
		/// </summary>
		private bool Editable { get { return Header.IsAssignable; } }

		/// <summary>
		/// Each setter returns early on an equal value, so OnWasChanged fires only on a real
		/// change, and it writes only edited. Example: with edit_3d loaded true, setting it false
		/// fires the event and IsChanged turns true. Setting it true again fires once more and,
		/// with no other edits, IsChanged is false.
		/// </summary>
		public bool edit_3d { get { return edited.edit_3d; } set { if (edited.edit_3d == value) return; edited.edit_3d = value; FireWasChanged(); } }
		public bool append_3d { get { return edited.append_3d; } set { if (edited.append_3d == value) return; edited.append_3d = value; FireWasChanged(); } }
		public bool edit_2d { get { return edited.edit_2d; } set { if (edited.edit_2d == value) return; edited.edit_2d = value; FireWasChanged(); } }
		public bool append_2d { get { return edited.append_2d; } set { if (edited.append_2d == value) return; edited.append_2d = value; FireWasChanged(); } }
		public bool add_edit_viewpoints { get { return edited.add_edit_viewpoints; } set { if (edited.add_edit_viewpoints == value) return; edited.add_edit_viewpoints = value; FireWasChanged(); } }
		public bool add_edit_videotracks { get { return edited.add_edit_videotracks; } set { if (edited.add_edit_videotracks == value) return; edited.add_edit_videotracks = value; FireWasChanged(); } }
		public bool view_public_issues { get { return edited.view_public_issues; } set { if (edited.view_public_issues == value) return; edited.view_public_issues = value; FireWasChanged(); } }
		public bool create_issue { get { return edited.create_issue; } set { if (edited.create_issue == value) return; edited.create_issue = value; FireWasChanged(); } }
		public bool comment_issue { get { return edited.comment_issue; } set { if (edited.comment_issue == value) return; edited.comment_issue = value; FireWasChanged(); } }
		public bool edit_issue_status { get { return edited.edit_issue_status; } set { if (edited.edit_issue_status == value) return; edited.edit_issue_status = value; FireWasChanged(); } }
		public bool close_issue { get { return edited.close_issue; } set { if (edited.close_issue == value) return; edited.close_issue = value; FireWasChanged(); } }
		public bool edit_issue_title { get { return edited.edit_issue_title; } set { if (edited.edit_issue_title == value) return; edited.edit_issue_title = value; FireWasChanged(); } }
		public bool edit_issue_priority { get { return edited.edit_issue_priority; } set { if (edited.edit_issue_priority == value) return; edited.edit_issue_priority = value; FireWasChanged(); } }
		public bool edit_issue_deadline { get { return edited.edit_issue_deadline; } set { if (edited.edit_issue_deadline == value) return; edited.edit_issue_deadline = value; FireWasChanged(); } }
		public bool edit_issue_assignee { get { return edited.edit_issue_assignee; } set { if (edited.edit_issue_assignee == value) return; edited.edit_issue_assignee = value; FireWasChanged(); } }
		public bool edit_issue_reporter { get { return edited.edit_issue_reporter; } set { if (edited.edit_issue_reporter == value) return; edited.edit_issue_reporter = value; FireWasChanged(); } }
		public bool edit_issue_watchers { get { return edited.edit_issue_watchers; } set { if (edited.edit_issue_watchers == value) return; edited.edit_issue_watchers = value; FireWasChanged(); } }
		public bool edit_issue_visibility { get { return edited.edit_issue_visibility; } set { if (edited.edit_issue_visibility == value) return; edited.edit_issue_visibility = value; FireWasChanged(); } }
		public bool tag_issue { get { return edited.tag_issue; } set { if (edited.tag_issue == value) return; edited.tag_issue = value; FireWasChanged(); } }
		public bool create_new_tags { get { return edited.create_new_tags; } set { if (edited.create_new_tags == value) return; edited.create_new_tags = value; FireWasChanged(); } }
		public bool rename_and_remove_tags { get { return edited.rename_and_remove_tags; } set { if (edited.rename_and_remove_tags == value) return; edited.rename_and_remove_tags = value; FireWasChanged(); } }
		public bool edit_issue_markup { get { return edited.edit_issue_markup; } set { if (edited.edit_issue_markup == value) return; edited.edit_issue_markup = value; FireWasChanged(); } }
		public bool delete_issue { get { return edited.delete_issue; } set { if (edited.delete_issue == value) return; edited.delete_issue = value; FireWasChanged(); } }
		public bool manage_project_rights { get { return edited.manage_project_rights; } set { if (edited.manage_project_rights == value) return; edited.manage_project_rights = value; FireWasChanged(); } }
		public bool revert_project_to_older_revision { get { return edited.revert_project_to_older_revision; } set { if (edited.revert_project_to_older_revision == value) return; edited.revert_project_to_older_revision = value; FireWasChanged(); } }
		public bool edit_issue_filter_preset { get { return edited.edit_issue_filter_preset; } set { if (edited.edit_issue_filter_preset == value) return; edited.edit_issue_filter_preset = value; FireWasChanged(); } }
		public bool export_sheets_to_pdf { get { return edited.export_sheets_to_pdf; } set { if (edited.export_sheets_to_pdf == value) return; edited.export_sheets_to_pdf = value; FireWasChanged(); } }
		public bool export_project_to_exe { get { return edited.export_project_to_exe; } set { if (edited.export_project_to_exe == value) return; edited.export_project_to_exe = value; FireWasChanged(); } }
		public bool manage_issue_preset { get { return edited.manage_issue_preset; } set { if (edited.manage_issue_preset == value) return; edited.manage_issue_preset = value; FireWasChanged(); } }
		/// <summary>
		/// These thirty flags must stay in step with ToRole, Copy and Same. A flag left out of any
		/// of them would not be sent, copied back or seen as changed.
		/// </summary>
		public bool export_to_ifc { get { return edited.export_to_ifc; } set { if (edited.export_to_ifc == value) return; edited.export_to_ifc = value; FireWasChanged(); } }

		/// <summary>
		/// All thirty read Editable, so for a given level either every flag is editable or none is.
		/// </summary>
		public bool is_enable_edit_3d { get { return Editable; } }
		public bool is_enable_append_3d { get { return Editable; } }
		public bool is_enable_edit_2d { get { return Editable; } }
		public bool is_enable_append_2d { get { return Editable; } }
		public bool is_enable_add_edit_viewpoints { get { return Editable; } }
		public bool is_enable_add_edit_videotracks { get { return Editable; } }
		public bool is_enable_view_public_issues { get { return Editable; } }
		public bool is_enable_create_issue { get { return Editable; } }
		public bool is_enable_comment_issue { get { return Editable; } }
		public bool is_enable_edit_issue_status { get { return Editable; } }
		public bool is_enable_close_issue { get { return Editable; } }
		public bool is_enable_edit_issue_title { get { return Editable; } }
		public bool is_enable_edit_issue_priority { get { return Editable; } }
		public bool is_enable_edit_issue_deadline { get { return Editable; } }
		public bool is_enable_edit_issue_assignee { get { return Editable; } }
		public bool is_enable_edit_issue_reporter { get { return Editable; } }
		public bool is_enable_edit_issue_watchers { get { return Editable; } }
		public bool is_enable_edit_issue_visibility { get { return Editable; } }
		public bool is_enable_tag_issue { get { return Editable; } }
		public bool is_enable_create_new_tags { get { return Editable; } }
		public bool is_enable_rename_and_remove_tags { get { return Editable; } }
		public bool is_enable_edit_issue_markup { get { return Editable; } }
		public bool is_enable_delete_issue { get { return Editable; } }
		public bool is_enable_manage_project_rights { get { return Editable; } }
		public bool is_enable_revert_project_to_older_revision { get { return Editable; } }
		public bool is_enable_edit_issue_filter_preset { get { return Editable; } }
		public bool is_enable_export_sheets_to_pdf { get { return Editable; } }
		public bool is_enable_export_project_to_exe { get { return Editable; } }
		public bool is_enable_manage_issue_preset { get { return Editable; } }
		public bool is_enable_export_to_ifc { get { return Editable; } }

		#region IChangeable

		/// <summary>
		/// Compared by value, so undoing an edit by hand clears the change without Revert.
		/// </summary>
		public bool IsChanged { get { return NameChanged || PermissionsChanged; } }

		public event Action OnWasChanged;

		/// <summary>
		/// Raised with no argument; listeners read the level's state themselves.
		/// </summary>
		private void FireWasChanged()
		{
			if (OnWasChanged != null)
				OnWasChanged();
		}

		/// <summary>Sends the name and flags; on success the sent values become the loaded ones.</summary>
		public IAsyncProcess ApplyChanges()
		{
			var process = new RequestProcess();
			// With nothing pending, no request goes out: the process ends at once with NoChanges
			// and no event fires.
			if (!IsChanged)
				return process.Finish(new ResultInfo(Result.NoChanges));
			// Built from the current name and edited flags before sending, so edits made while the
			// request is in flight are not part of it.
			var sent = ToRole(this);
			Request_LicenseRoleEdit(licenseId, sent, (res, answer) =>
			{
				if (res.IsOk)
				{
					// The old header is kept here because role is replaced on the next line.
					var header = role.header;
					// The server's answer becomes the baseline; the sent role stands in when no
					// answer object came back.
					role = answer ?? sent;
					// An answer without permissions takes the sent flags, so edited and the
					// baseline match and the flags no longer count as changed.
					if (role.permissions == null)
						role.set(sent.permissions);
					// Runs only when the old role had a header and Header is the concrete
					// RightLevelDescriptor: the old header takes the sent name and is handed to
					// the descriptor's set.
					if (header != null && Header is RightLevelDescriptor)
					{
						header.Name = sent.header.Name;
						((RightLevelDescriptor)Header).set(header);
					}
					// Fires only on success; a failed send leaves role, edited and the pending
					// name as they were.
					FireWasChanged();
				}
				// Ends with the server's result in both cases, and the result object is this
				// level.
				process.Finish(res, this);
			});
			return process;
		}

		public void Revert()
		{
			// Builds a new working copy from the baseline; with no loaded permissions it stays a
			// fresh Permissions.
			edited = new EdAccessRole.Permissions();
			if (role.permissions != null)
				Copy(role.permissions, edited);
			// The pending name is dropped through the descriptor's own Revert.
			Header.Revert();
			// Fires even when nothing was pending.
			FireWasChanged();
		}

		#endregion

		/// <summary>The server form of a level: its header under the edited name and its flags.</summary>
		public static EdAccessRole ToRole(IRightLevel level)
		{
			// Works for any IRightLevel; only a RightLevel with a loaded header contributes more
			// than id and name.
			var own = level as RightLevel;
			// Uses the pending name when set, else the stored name, so a level with no rename
			// sends its stored name.
			var header = new EdAccessRoleHeader(level.Header.Id, level.HeaderModifieredName ?? level.Header.Name);
			if (own != null && own.role.header != null)
			{
				// The loaded header's fields are copied in first and the name is then set again,
				// so the edited name wins over the copied one.
				header.set(own.role.header);
				header.Name = level.HeaderModifieredName ?? level.Header.Name;
			}
			var role = new EdAccessRole(header);
			// Flags are read through the IRightLevel getters, so for a RightLevel these are the
			// edited values, not the loaded ones.
			var p = new EdAccessRole.Permissions();
			p.edit_3d = level.edit_3d;
			p.append_3d = level.append_3d;
			p.edit_2d = level.edit_2d;
			p.append_2d = level.append_2d;
			p.add_edit_viewpoints = level.add_edit_viewpoints;
			p.add_edit_videotracks = level.add_edit_videotracks;
			p.view_public_issues = level.view_public_issues;
			p.create_issue = level.create_issue;
			p.comment_issue = level.comment_issue;
			p.edit_issue_status = level.edit_issue_status;
			p.close_issue = level.close_issue;
			p.edit_issue_title = level.edit_issue_title;
			p.edit_issue_priority = level.edit_issue_priority;
			p.edit_issue_deadline = level.edit_issue_deadline;
			p.edit_issue_assignee = level.edit_issue_assignee;
			p.edit_issue_reporter = level.edit_issue_reporter;
			p.edit_issue_watchers = level.edit_issue_watchers;
			p.edit_issue_visibility = level.edit_issue_visibility;
			p.tag_issue = level.tag_issue;
			p.create_new_tags = level.create_new_tags;
			p.rename_and_remove_tags = level.rename_and_remove_tags;
			p.edit_issue_markup = level.edit_issue_markup;
			p.delete_issue = level.delete_issue;
			p.manage_project_rights = level.manage_project_rights;
			p.revert_project_to_older_revision = level.revert_project_to_older_revision;
			p.edit_issue_filter_preset = level.edit_issue_filter_preset;
			p.export_sheets_to_pdf = level.export_sheets_to_pdf;
			p.export_project_to_exe = level.export_project_to_exe;
			p.manage_issue_preset = level.manage_issue_preset;
			p.export_to_ifc = level.export_to_ifc;
			// The role carries its own Permissions object, separate from the level's edited flags.
			role.set(p);
			return role;
		}

		/// <summary>
		/// Copies field by field, so edited and role.permissions remain two objects and editing one
		/// never changes the other.
		/// </summary>
		private static void Copy(EdAccessRole.Permissions from, EdAccessRole.Permissions to)
		{
			to.edit_3d = from.edit_3d;
			to.append_3d = from.append_3d;
			to.edit_2d = from.edit_2d;
			to.append_2d = from.append_2d;
			to.add_edit_viewpoints = from.add_edit_viewpoints;
			to.add_edit_videotracks = from.add_edit_videotracks;
			to.view_public_issues = from.view_public_issues;
			to.create_issue = from.create_issue;
			to.comment_issue = from.comment_issue;
			to.edit_issue_status = from.edit_issue_status;
			to.close_issue = from.close_issue;
			to.edit_issue_title = from.edit_issue_title;
			to.edit_issue_priority = from.edit_issue_priority;
			to.edit_issue_deadline = from.edit_issue_deadline;
			to.edit_issue_assignee = from.edit_issue_assignee;
			to.edit_issue_reporter = from.edit_issue_reporter;
			to.edit_issue_watchers = from.edit_issue_watchers;
			to.edit_issue_visibility = from.edit_issue_visibility;
			to.tag_issue = from.tag_issue;
			to.create_new_tags = from.create_new_tags;
			to.rename_and_remove_tags = from.rename_and_remove_tags;
			to.edit_issue_markup = from.edit_issue_markup;
			to.delete_issue = from.delete_issue;
			to.manage_project_rights = from.manage_project_rights;
			to.revert_project_to_older_revision = from.revert_project_to_older_revision;
			to.edit_issue_filter_preset = from.edit_issue_filter_preset;
			to.export_sheets_to_pdf = from.export_sheets_to_pdf;
			to.export_project_to_exe = from.export_project_to_exe;
			to.manage_issue_preset = from.manage_issue_preset;
			to.export_to_ifc = from.export_to_ifc;
		}

		/// <summary>
		/// Compares all thirty flags by value; a flag left out here could never make
		/// PermissionsChanged true.
		/// </summary>
		private static bool Same(EdAccessRole.Permissions a, EdAccessRole.Permissions b)
		{
			return a.edit_3d == b.edit_3d &&
				a.append_3d == b.append_3d &&
				a.edit_2d == b.edit_2d &&
				a.append_2d == b.append_2d &&
				a.add_edit_viewpoints == b.add_edit_viewpoints &&
				a.add_edit_videotracks == b.add_edit_videotracks &&
				a.view_public_issues == b.view_public_issues &&
				a.create_issue == b.create_issue &&
				a.comment_issue == b.comment_issue &&
				a.edit_issue_status == b.edit_issue_status &&
				a.close_issue == b.close_issue &&
				a.edit_issue_title == b.edit_issue_title &&
				a.edit_issue_priority == b.edit_issue_priority &&
				a.edit_issue_deadline == b.edit_issue_deadline &&
				a.edit_issue_assignee == b.edit_issue_assignee &&
				a.edit_issue_reporter == b.edit_issue_reporter &&
				a.edit_issue_watchers == b.edit_issue_watchers &&
				a.edit_issue_visibility == b.edit_issue_visibility &&
				a.tag_issue == b.tag_issue &&
				a.create_new_tags == b.create_new_tags &&
				a.rename_and_remove_tags == b.rename_and_remove_tags &&
				a.edit_issue_markup == b.edit_issue_markup &&
				a.delete_issue == b.delete_issue &&
				a.manage_project_rights == b.manage_project_rights &&
				a.revert_project_to_older_revision == b.revert_project_to_older_revision &&
				a.edit_issue_filter_preset == b.edit_issue_filter_preset &&
				a.export_sheets_to_pdf == b.export_sheets_to_pdf &&
				a.export_project_to_exe == b.export_project_to_exe &&
				a.manage_issue_preset == b.manage_issue_preset &&
				a.export_to_ifc == b.export_to_ifc;
		}
	}
}
