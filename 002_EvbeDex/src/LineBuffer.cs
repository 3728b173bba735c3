using System.Text;

/// <summary>
/// Collects text as it is received and hands it back one complete line at a time.
/// </summary>
public class LineBuffer
{
	private readonly StringBuilder text = new StringBuilder();

	public void Write(string received)
	{
		text.Append(received);
	}

	/// <summary>
	/// The next complete line without its CR/LF, or null until one has arrived
	/// </summary>
	public string ReadLine()
	{
		for (int i = 0; i < text.Length; i++)
		{
			if (text[i] == '\n')
			{
				string line = text.ToString(0, i).TrimEnd('\r');
				text.Remove(0, i + 1);
				return line;
			}
		}
		return null;
	}
}
