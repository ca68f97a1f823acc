namespace ui6 {
	/// <summary>
	/// Toggle flips IsToggled.
	/// </summary>
	public interface ITogglable : IHasToggleState {
		/// Don't use Toggle from interface, cause it can be implemented like "Select"
		void Toggle(bool state);
	}
}
