/*
 * Bundles section UI, plane and box models and toolbar connection in one value.
 */
namespace section
{
	public struct Context
	{
		public SectionUI view;
		public SectionPlaneModel plane;
		public SectionBoxModel box;
		public MainBottomToolbar.Connection toolbarConnection;
	}
}
