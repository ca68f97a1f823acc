// Stand-in for NullGuard's AllowNull attribute: marks a parameter that may be null. NullGuard's weaver
// adds null checks to everything not so marked; no weaver runs here, so the mark only documents it.
using System;

namespace NullGuard
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class AllowNullAttribute : Attribute { }
}
