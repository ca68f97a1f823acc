/*
 * A permission level with its descriptor, an editable name, counts of assigned users and affected
 * projects, state flags, and 30 permissions, each a settable bool paired with a read-only
 * is_enable_ flag of the same suffix.
 */
namespace project.settings
{
	public interface IRightLevel : IChangeable
	{
		IRightLevelDescriptor Header { get; }
		/// <summary>
		/// HeaderModifieredName is settable here, while Header also carries its own settable
		/// ModifieredName.
		/// </summary>
		string HeaderModifieredName { get; set; }

		int NumberOfAssignedUsers { get; }
		int NumberOfAffectedProjects { get; }
		bool IsOnlyNameChanged { get; }
		bool IsLinkedToWeb { get; }
		/// <summary>
		/// Settable permission flags, 30 in all; the is_enable_ list below repeats them one for one
		/// in the same order, from edit_3d to export_to_ifc.
		/// </summary>
		bool edit_3d { get; set; }
		bool append_3d { get; set; }
		bool edit_2d { get; set; }
		bool append_2d { get; set; }
		bool add_edit_viewpoints { get; set; }
		bool add_edit_videotracks { get; set; }
		bool view_public_issues  { get; set; }
		bool create_issue { get; set; }
		bool comment_issue { get; set; }
		bool edit_issue_status { get; set; }
		bool close_issue { get; set; }
		bool edit_issue_title { get; set; }
		bool edit_issue_priority { get; set; }
		bool edit_issue_deadline { get; set; }
		bool edit_issue_assignee { get; set; }
		bool edit_issue_reporter { get; set; }
		bool edit_issue_watchers { get; set; }
		bool edit_issue_visibility { get; set; }
		bool tag_issue { get; set; }
		bool create_new_tags { get; set; }
		bool rename_and_remove_tags { get; set; }
		bool edit_issue_markup { get; set; }
		bool delete_issue { get; set; }
		bool manage_project_rights { get; set; }
		bool revert_project_to_older_revision { get; set; }
		bool edit_issue_filter_preset { get; set; }
		bool export_sheets_to_pdf { get; set; }
		bool export_project_to_exe { get; set; }
		bool manage_issue_preset { get; set; }
		bool export_to_ifc { get; set; }
		/// <summary>
		/// Get-only counterparts of the flags above, so this interface gives callers no way to set
		/// them; their values come from the implementer. A new permission needs a member in both
		/// lists, which every implementer must then supply.
		/// </summary>
		bool is_enable_edit_3d { get; }
		bool is_enable_append_3d { get; }
		bool is_enable_edit_2d { get; }
		bool is_enable_append_2d { get; }
		bool is_enable_add_edit_viewpoints { get; }
		bool is_enable_add_edit_videotracks { get; }
		bool is_enable_view_public_issues { get; }
		bool is_enable_create_issue { get; }
		bool is_enable_comment_issue { get; }
		bool is_enable_edit_issue_status { get; }
		bool is_enable_close_issue { get; }
		bool is_enable_edit_issue_title { get; }
		bool is_enable_edit_issue_priority { get; }
		bool is_enable_edit_issue_deadline { get; }
		bool is_enable_edit_issue_assignee { get; }
		bool is_enable_edit_issue_reporter { get; }
		bool is_enable_edit_issue_watchers { get; }
		bool is_enable_edit_issue_visibility { get; }
		bool is_enable_tag_issue { get; }
		bool is_enable_create_new_tags { get; }
		bool is_enable_rename_and_remove_tags { get; }
		bool is_enable_edit_issue_markup { get; }
		bool is_enable_delete_issue { get; }
		bool is_enable_manage_project_rights { get; }
		bool is_enable_revert_project_to_older_revision { get; }
		bool is_enable_edit_issue_filter_preset { get; }
		bool is_enable_export_sheets_to_pdf { get; }
		bool is_enable_export_project_to_exe { get; }
		bool is_enable_manage_issue_preset { get; }
		bool is_enable_export_to_ifc { get; }
	}
}
