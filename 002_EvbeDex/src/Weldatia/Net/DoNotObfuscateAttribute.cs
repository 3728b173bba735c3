namespace Weldatia.Net
{
    using System;

    /// <summary>
    /// Marks a type whose names must be kept as they are
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class DoNotObfuscateAttribute : Attribute
    {
    }
}
