/*
 * Marker attribute with no members; only its presence on a member carries meaning.
 */
using System;

namespace settings
{
    public sealed class NonSerializedPropertyAttribute : Attribute
    {
    }
}
