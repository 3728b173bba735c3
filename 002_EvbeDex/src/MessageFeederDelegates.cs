/// <summary>
/// Callback handed a block of bytes on each call.
/// </summary>
public delegate void MessageByteFeederDelegate(byte[] byteBlock);

public delegate void MessageLineFeederDelegate(ref string messageLine);
