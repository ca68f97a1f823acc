namespace ui6 {
	/// <summary>
	/// Sets a name.
	/// </summary>
	public interface INameable {
		/// Alias for setting name. Done for compatibility with legacy code	
		void SetName(string name);
	}
}
