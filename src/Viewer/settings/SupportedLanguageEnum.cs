/*
 * Languages with sparse fixed numbers, so casts and stored values must match them exactly; None is
 * -1.
 */
namespace settings {
	public enum SupportedLanguageEnum {
		None       = -1,
		Chinese    = 6,
		English    = 10,
		French     = 14,
		German     = 15,
		Japanese   = 22,
		Portuguese = 28,
		Russian    = 30,
		Spanish    = 34,
	}
}
