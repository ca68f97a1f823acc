using System.Collections.Generic;

using Autodesk.Revit.DB;
using System;

namespace Evvirel
{
    /// <summary>
    /// Treats categories as equal when their element ids match, for use in duplicate-free sets.
    /// </summary>
    class CategoryComparer : IEqualityComparer<Category>
    {
        /// <summary>
        /// A null on either side, including both, is never equal.
        /// </summary>
        public bool Equals (Category x, Category y)
        {
            // Check whether any of the compared objects is null.
            if (x == null || y == null) return false;

            //Check whether the category ids are equal.
            return x.Id.Equals(y.Id);
        }

        public int GetHashCode(Category obj)
        {
            // Uses the id's integer value, so equal ids give equal hashes, matching Equals.
            return obj.Id.IntegerValue;
        }
    }
}
