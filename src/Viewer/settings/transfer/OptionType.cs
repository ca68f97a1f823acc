/*
 * Option kinds in the transfer namespace, numbered implicitly 0 to 6 in order.
 */
namespace settings.transfer {
	public enum OptionType {
		Tags,
		ClashSyncSettings,
		SharedIssueFilters,
		StampTemplates,
		Reports,
		Dashboards,
		UsersAndPermissions
	}
}
