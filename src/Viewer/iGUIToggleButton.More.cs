public partial class iGUIToggleButton
{
	/// <summary>The indices of a two-state toggle's states (CurrentState values): off first, then on.</summary>
	public static class state
	{
		public const int Off = 0;
		public const int On = 1;
	}
}
