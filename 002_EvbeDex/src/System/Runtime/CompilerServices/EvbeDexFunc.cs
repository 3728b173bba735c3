namespace System.Runtime.CompilerServices {
    /// <summary>
    /// Encapsulates a method that has no parameters and returns a value of the type specified by the TResult parameter.
    /// </summary>
    /// <typeparam name="TResult">Type of TResult</typeparam>
    /// <returns>TResult</returns>
    /// <remarks>
    /// Can be used in place of Func where it is not available, such as in .NET 4.0
    /// </remarks>
    public delegate TResult EvbeDexFunc<TResult>();
}
