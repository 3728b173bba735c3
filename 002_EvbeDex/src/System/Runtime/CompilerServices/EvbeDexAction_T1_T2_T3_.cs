namespace System.Runtime.CompilerServices {
    /// <summary>
    /// Encapsulates a method that has three parameters and does not return a value.
    /// </summary>
    public delegate void EvbeDexAction<T1, T2, T3>(T1 arg1, T2 arg2, T3 arg3);
}
