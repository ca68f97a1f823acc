/*
 * Color channel selector; None 0, RGB 1–3, HSV 4–6, Alpha 7.
 */
namespace uCP {
	public enum ColorAxis {
		None      = 0,
		Red       = 1,
		Green     = 2,
		Blue      = 3,
		Hue       = 4,
		Saturation= 5,
		Value     = 6,
		Alpha     = 7,
	}
}
