namespace System.Runtime.CompilerServices {
    /// <summary>
    /// Encapsulates a method that has no parameters and does not return a value.
    /// </summary>
    /// <remarks>
    /// Can be used in place of Action where it is not available, such as .NET 4.0
    /// </remarks>
    public delegate void EvbeDexAction();
}
