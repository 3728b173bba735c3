namespace System.Runtime.CompilerServices {
    /// <summary>
    /// Encapsulates a method that has one parameter and returns a value of the type specified by the TResult parameter.
    /// </summary>
    /// <typeparam name="T">Type of T</typeparam>
    /// <typeparam name="TResult">Type of TResult</typeparam>
    /// <param name="arg">Parameter T</param>
    /// <returns>TResult</returns>
    public delegate TResult EvbeDexFunc<T, TResult>(T arg);
}
