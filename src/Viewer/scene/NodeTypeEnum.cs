/*
 * Kinds of scene node; None is 0, the rest count up from Root at 1.
 */
namespace scene
{
	public enum NodeTypeEnum
	{
		None = 0,
		Root,
		Object,
		Room,
		Family,
		Category,
		Level,
		Scene,
	}
}
