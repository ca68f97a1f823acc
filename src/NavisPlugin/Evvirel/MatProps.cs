/*
 * Wraps one sorted map of 32-bit unsigned keys to unsigned values.
 */
using System;
using System.Collections.Generic;

namespace Evvirel
{
    public class MatProps
    {
        public SortedDictionary<UInt32, UInt32> matProps = new SortedDictionary<UInt32, UInt32>();

        public MatProps() { }
    }
}
