namespace settings {
	/// <summary>
	/// Native is 0; the members after it are downscale factors.
	/// </summary>
	public enum RenderResolutionEnum {
		Off          = -2,	// no intermediate texture, as None
		None         = -1,
		Native       = 0,
		DownScale2x  = 1,
		DownScale4x  = 2,
	}
}
