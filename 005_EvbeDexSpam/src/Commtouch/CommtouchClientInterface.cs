/*
 * Classifies a stored message file through the shared CommtouchDaemon COM interface, and reports
 * misclassified messages back to it. ProcessMessage reads the headers with MimeReader and fills an
 * ASAPMessage envelope with the sender and the merged recipient list. It points the message at the
 * file and calls ClassifyMessage. DoTranslation then maps the daemon's spam class and virus threat
 * level onto a CommtouchMessageResult, using weights and actions from the settings, and maps each
 * one only when the license grants that capability. The two static report methods build the same
 * kind of envelope for one recipient and submit it as a false negative or a false positive.
 */
using ASAPCOMLib;
using EvbeDex.ZallaLio.Mime;

namespace EvbeDex.Spam.Commtouch
{
    public class CommtouchClientInterface : ICommtouch
    {
        public CommtouchMessageResult ProcessMessage(string messagePath, 
                                                     string[] localRecipients, 
                                                     string[] remoteRecipients,
                                                     global::SmarterMail.Config.Spam.CommtouchSettings commtouchSettings)
        {
            ASAPMain commtouchDaemonAccess = CommtouchDaemon.Instance.CommtouchInterface;
            MimeReader processMessage = new MimeReader(messagePath);
            ASAPMessage message = commtouchDaemonAccess.CreateMessage();
            // Only a ReturnPath exactly equal to string.Empty falls back to the From header; a
            // null ReturnPath is passed through unchanged.
            message.Envelope.SenderAddress = processMessage.Header.ReturnPath == string.Empty
                                             ? processMessage.Header["From"] 
                                             : processMessage.Header.ReturnPath;
            message.Envelope.SenderIP = processMessage.Header.SendersIP;

            // Null arrays count as zero, so 2 local and 3 remote recipients give a combined array
            // of 5, and null plus 3 gives 3.
            int totalCount = 0;
            if (localRecipients != null)
            {
                totalCount += localRecipients.Length;
            }
            if (remoteRecipients != null)
            {
                totalCount += remoteRecipients.Length;
            }

            string[] allRecipients = new string[totalCount];
            if (localRecipients != null)
            {
                for (var i = 0; i < localRecipients.Length; i++)
                {
                    allRecipients[i] = localRecipients[i];
                }
            }

            if (remoteRecipients != null)
            {
                // Remote recipients are placed after the local ones: with 2 local recipients,
                // remoteRecipients[0] lands at index 2, and with null locals it starts at 0.
                int index = localRecipients != null ? localRecipients.Length : 0;
                for (var i = 0; i < remoteRecipients.Length; i++)
                {
                    allRecipients[index + i] = remoteRecipients[i];
                }
            }

            CommtouchMessageResult toReturn = new CommtouchMessageResult();
            // With no recipients at all, the daemon is never called, and the result is Unknown
            // with the RefID "Unknown".
            if (allRecipients.Length == 0)
            {
                toReturn.AntiSpamLevel = CommtouchAntiSpamLevel.Unknown;
                toReturn.RefID = "Unknown";
                return toReturn;
            }

            foreach (string recipient in allRecipients)
            {
                message.Envelope.Recipients.AddRecipient(recipient);
            }
            // The daemon is given the file path, not the message content, so the file must still
            // exist when ClassifyMessage runs.
            message.RFC822Message = processMessage.FilePath;

            try
            {
                ASAPClass classification = commtouchDaemonAccess.ClassifyMessage(message, 1);
                // Returning from inside the try still runs the finally block, so the file
                // reference is cleared on success as well as on failure.
                toReturn = DoTranslation(classification, commtouchSettings);
                return toReturn;
            }
            catch(System.Exception ex)
            {
                // This covers failures from ClassifyMessage and from DoTranslation, including its
                // ArgumentOutOfRangeException for unrecognised values. The returned object is the
                // one created before the try, so callers must check Error before reading the level
                // fields.
                toReturn.Error = true;
                toReturn.ErrorText = ex.ToString();
            }
            finally
            {
                // Don't leave a reference to the temporary spam file.
                message.RFC822Message = string.Empty;
            }
            // Reached only after the catch block, carrying the error details.
            return toReturn;
        }

        /// <summary>
        /// Builds a new result from the daemon's verdict. If LicenseDetails is null, both switches
        /// are skipped and the result carries only RefID and Flags. A license with only AntiSpam
        /// fills the spam level and weight but leaves the virus fields unset.
        /// </summary>
        private CommtouchMessageResult DoTranslation(ASAPClass classification, global::SmarterMail.Config.Spam.CommtouchSettings settings)
        {
            CommtouchMessageResult toReturn = new CommtouchMessageResult();
            if (CommtouchDaemon.LicenseDetails != null && CommtouchDaemon.LicenseDetails.HasCapability(CommtouchCapability.AntiSpam))
            {
                switch (classification.Class)
                {
                    // The daemon's asapUnknown is treated as non-spam and gets NoneWeight, while
                    // asapNeutral maps to the Unknown level and gets UnknownWeight.
                    case ASAPClassifications.asapUnknown:
                        toReturn.AntiSpamLevel = CommtouchAntiSpamLevel.Nonspam;
                        toReturn.Weight = settings.NoneWeight;
                        break;
                    case ASAPClassifications.asapNeutral:
                        toReturn.AntiSpamLevel = CommtouchAntiSpamLevel.Unknown;
                        toReturn.Weight = settings.UnknownWeight;
                        break;
                    case ASAPClassifications.asapSuspected:
                        toReturn.AntiSpamLevel = CommtouchAntiSpamLevel.Suspected;
                        toReturn.Weight = settings.SuspectWeight;
                        break;
                    // asapProbable maps to the Bulk level and uses BulkWeight.
                    case ASAPClassifications.asapProbable:
                        toReturn.AntiSpamLevel = CommtouchAntiSpamLevel.Bulk;
                        toReturn.Weight = settings.BulkWeight;
                        break;
                    case ASAPClassifications.asapConfirmed:
                        toReturn.AntiSpamLevel = CommtouchAntiSpamLevel.Confirmed;
                        toReturn.Weight = settings.ConfirmedWeight;
                        break;
                    default:
                        // Any class outside these five throws; ProcessMessage turns that into an
                        // error result.
                        throw new System.ArgumentOutOfRangeException();
                }
            }

            if (CommtouchDaemon.LicenseDetails != null && CommtouchDaemon.LicenseDetails.HasCapability(CommtouchCapability.AntiVirus))
            {
                switch (classification.VirusThreatLevel)
                {
                    // None and Clean both lead to Accept, but only Clean yields NonVirus. For
                    // both, AntiVirusActionData is left unset, because only the Medium, High and
                    // Virus levels copy action data from the settings.
                    case ASAPVirusThreatLevels.asapThreatLevelNone:
                        // We don't have any virus results, so they never had level set.
                        toReturn.AntiVirusLevel = CommtouchAntiVirusLevel.Unknown;
                        toReturn.AntiVirusAction = global::SmarterMail.Config.Spam.CommtouchAntiVirusAction.Accept;
                        break;
                    case ASAPVirusThreatLevels.asapThreatLevelMedium:
                        toReturn.AntiVirusLevel = CommtouchAntiVirusLevel.Medium;
                        toReturn.AntiVirusAction = settings.MediumAntiVirusAction;
                        toReturn.AntiVirusActionData = settings.MediumAntiVirusActionData;
                        break;
                    case ASAPVirusThreatLevels.asapThreatLevelHigh:
                        toReturn.AntiVirusLevel = CommtouchAntiVirusLevel.High;
                        toReturn.AntiVirusAction = settings.HighAntiVirusAction;
                        toReturn.AntiVirusActionData = settings.HighAntiVirusActionData;
                        break;
                    case ASAPVirusThreatLevels.asapThreatLevelVirus:
                        toReturn.AntiVirusLevel = CommtouchAntiVirusLevel.Virus;
                        toReturn.AntiVirusAction = settings.VirusAntiVirusAction;
                        toReturn.AntiVirusActionData = settings.VirusAntiVirusActionData;
                        break;
                    case ASAPVirusThreatLevels.asapThreatLevelClean:
                        toReturn.AntiVirusLevel = CommtouchAntiVirusLevel.NonVirus;
                        toReturn.AntiVirusAction = global::SmarterMail.Config.Spam.CommtouchAntiVirusAction.Accept;
                        break;
                    default:
                        throw new System.ArgumentOutOfRangeException();
                }
            }

            // RefID and Flags are copied whatever the license allows.
            toReturn.RefID = classification.RefID;
            toReturn.Flags = classification.Flags;

            return toReturn;
        }

        /// <summary>
        /// Submits the message as spam the daemon missed, for a single recipient. Unlike
        /// ProcessMessage, it reads the sender IP through GetSendersIP(), it lets exceptions
        /// propagate, and it does not clear RFC822Message afterwards.
        /// </summary>
        public static void ReportFalseNegative(string messagePath, string recipient)
        {
            ASAPMain commtouchDaemonAccess = CommtouchDaemon.Instance.CommtouchInterface;
            MimeReader mr = new MimeReader(messagePath);
            ASAPMessage message = commtouchDaemonAccess.CreateMessage();
            message.Envelope.SenderAddress = mr.Header.ReturnPath == string.Empty ? mr.Header["From"] : mr.Header.ReturnPath;
            message.Envelope.SenderIP = mr.Header.GetSendersIP();
            message.Envelope.Recipients.AddRecipient(recipient);
            message.RFC822Message = mr.FilePath;

            commtouchDaemonAccess.ReportFN(message, 1);
        }

        /// <summary>
        /// Same envelope construction as ReportFalseNegative, but the message is submitted through
        /// ReportFP as wrongly flagged spam.
        /// </summary>
        public static void ReportFalsePositive(string messagePath, string recipient)
        {
            ASAPMain commtouchDaemonAccess = CommtouchDaemon.Instance.CommtouchInterface;
            MimeReader mr = new MimeReader(messagePath);
            ASAPMessage message = commtouchDaemonAccess.CreateMessage();
            message.Envelope.SenderAddress = mr.Header.ReturnPath == string.Empty ? mr.Header["From"] : mr.Header.ReturnPath;
            message.Envelope.SenderIP = mr.Header.GetSendersIP();
            message.Envelope.Recipients.AddRecipient(recipient);
            message.RFC822Message = mr.FilePath;

            commtouchDaemonAccess.ReportFP(message, 1);
        }
    }
}
