/*
 * Declares whether a cloud upload sends the full scene or view-only data.
 */
namespace ui5 {
	public partial class NewProjectScreen {
		enum WhatToUploadEnum {
			None = -1,
			FullScene = 0,
			ViewOnly = 1,
		}
	}
}
