/*
 * Single-method contract for asking an implementer to refresh its inspector.
 */
namespace markup.create {
	public interface IRefreshInspector
	{
		void RefreshInspector();
	}
}
