namespace System.Runtime.CompilerServices {
    /// <summary>
    /// Encapsulates a method that has two parameters and returns a value of the type specified by the TResult parameter.
    /// </summary>
    /// <typeparam name="T1">Type of T1</typeparam>
    /// <typeparam name="T2">Type of T2</typeparam>
    /// <typeparam name="TResult">Type of TResult</typeparam>
    /// <param name="arg1">Parameter 1</param>
    /// <param name="arg2">Parameter 2</param>
    /// <returns>TResult</returns>
    public delegate TResult EvbeDexFunc<T1, T2, TResult>(T1 arg1, T2 arg2);
}
