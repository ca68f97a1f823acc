/*
 * Empties a StringBuilder by setting its length to zero and returns it for chaining.
 */
using System.Text;

namespace amazon.lib {
    public static class VibExtensions {
	    public static StringBuilder Clear(this StringBuilder builder)
	    {
		    builder.Length = 0;
		    return builder;
	    }
    }
}
