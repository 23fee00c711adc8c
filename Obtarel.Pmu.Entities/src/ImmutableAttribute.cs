using System;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Marks a type whose instances are meant to stay unchanged once built, with the version it
    /// became so and why.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
    public sealed class ImmutableAttribute : Attribute
    {
        public ImmutableAttribute(string since, string reason)
        {
            Since = since;
            Reason = reason;
        }

        public string Since { get; }
        public string Reason { get; }
    }
}
