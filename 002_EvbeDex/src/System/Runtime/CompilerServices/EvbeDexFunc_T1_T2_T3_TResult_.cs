namespace System.Runtime.CompilerServices {
    /// <summary>
    /// Encapsulates a method that has three parameters and returns a value of the type specified by the TResult parameter.
    /// </summary>
    /// <typeparam name="T1">Type of T1</typeparam>
    /// <typeparam name="T2">Type of T2</typeparam>
    /// <typeparam name="T3">Type of T3</typeparam>
    /// <typeparam name="TResult">Type of TResult</typeparam>
    /// <param name="arg1">Parameter 1</param>
    /// <param name="arg2">Parameter 2</param>
    /// <param name="arg3">Parameter 3</param>
    /// <returns>TResult</returns>
    /// <remarks>
    /// Can be used in place of Func where it is not available, such as .NET 4.0
    /// </remarks>
    public delegate TResult EvbeDexFunc<T1, T2, T3, TResult>(T1 arg1, T2 arg2, T3 arg3);
}
