/*
 * Counts the decimal digits of an int as floor(log10(|i|)) + 1, e.g. 345 gives 2 + 1 = 3; zero
 * returns 1.
 */
using System;

namespace aux {
    public static class IntExtensions {
        public static int GetNumberOfDigits(this int i) {
            if (i < 0) {
                i = -i;
            }
            else if (i == 0) {
                return 1;
            }
            return (int)Math.Floor(Math.Log10(i)) + 1;
        }
    }
}
