/*
 * Holds the outcome of one Commtouch check of a message: error state and text, spam level and
 * weight, and virus level with its action and data.
 */
#region

using System;
using SmarterMail.Config.Spam;

#endregion

namespace EvbeDex.Spam.Commtouch
{
	[Serializable]
	public class CommtouchMessageResult
	{
		public bool Error { get; set; }
		public bool ErrorLogged { get; set; }
		public int Flags { get; set; }
		public string RefID { get; set; }
		public CommtouchAntiSpamLevel AntiSpamLevel { get; set; }
		public int Weight { get; set; }
		public CommtouchAntiVirusLevel AntiVirusLevel { get; set; }
		public CommtouchAntiVirusAction AntiVirusAction { get; set; }
		public string AntiVirusActionData { get; set; }
		public string ErrorText { get; set; }

		/// <summary>
		/// A new result starts as non-spam and non-virus with no action until a scan sets the
		/// fields.
		/// </summary>
		public CommtouchMessageResult()
		{
            AntiSpamLevel = CommtouchAntiSpamLevel.Nonspam;
			AntiVirusLevel = CommtouchAntiVirusLevel.NonVirus;
			AntiVirusAction = CommtouchAntiVirusAction.None;
		}
	}
}
