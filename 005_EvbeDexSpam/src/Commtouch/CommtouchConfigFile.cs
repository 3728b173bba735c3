using System;
using System.Xml.Serialization;

namespace EvbeDex.Spam.Commtouch
{
	/// <summary>
	/// Commtouch configuration object
	/// </summary>
	[Serializable]
	public class CommtouchConfigFile
	{
	}
}
