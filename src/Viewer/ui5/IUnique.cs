namespace ui5 {
	/// Some element which can be uniquely identified
	public interface IUnique<T> where T : struct {
		/// <summary>
		/// T is constrained to a struct.
		/// </summary>
		T Id { get; }
	}
}
