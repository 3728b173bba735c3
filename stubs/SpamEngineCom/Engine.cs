// Stand-in for the anti-spam and anti-virus engine's COM library, with the members that part
// 005 calls. Its verdict is computed from the message file it is handed (MessageVerdict). The
// real engine checks its licence key with the vendor; no key exists here, so this one refuses
// every key, and refuses to classify or report until initialised. Only a test may switch it
// to accept keys (AcceptLicenceKeysForTests).
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ASAPCOMLib
{
    public enum ASAPClassifications
    {
        asapUnknown,
        asapNeutral,
        asapSuspected,
        asapProbable,
        asapConfirmed
    }

    public enum ASAPVirusThreatLevels
    {
        asapThreatLevelNone,
        asapThreatLevelClean,
        asapThreatLevelMedium,
        asapThreatLevelHigh,
        asapThreatLevelVirus
    }

    public interface ASAPMain
    {
        void Initialize(string initString);
        void SynchronizePatterns();
        ASAPMessage CreateMessage();
        ASAPClass ClassifyMessage(ASAPMessage message, int options);
        void ReportFN(ASAPMessage message, int options);
        void ReportFP(ASAPMessage message, int options);
    }

    public class ASAPRecipients
    {
        public readonly List<string> Addresses = new List<string>();

        public void AddRecipient(string address)
        {
            Addresses.Add(address);
        }
    }

    public class ASAPEnvelope
    {
        public string SenderAddress;
        public string SenderIP;
        public readonly ASAPRecipients Recipients = new ASAPRecipients();
    }

    public class ASAPMessage
    {
        public readonly ASAPEnvelope Envelope = new ASAPEnvelope();
        /// <summary>The path of the message file</summary>
        public string RFC822Message;
    }

    public class ASAPClass
    {
        public ASAPClassifications Class;
        public ASAPVirusThreatLevels VirusThreatLevel;
        public string RefID;
        public int Flags;
    }

    public class ASAPMainClass : ASAPMain
    {
        private static bool acceptLicenceKeys;
        private bool initialized;

        /// <summary>What the engine was sent as false negatives and positives: kind, sender, IP, recipients</summary>
        public static readonly List<string> Reports = new List<string>();

        /// <summary>Lets the engine take any licence key; for tests only</summary>
        public static void AcceptLicenceKeysForTests(bool accept)
        {
            acceptLicenceKeys = accept;
        }

        public void Initialize(string initString)
        {
            if (initString.IndexOf("LicenseKey=", StringComparison.Ordinal) == -1)
                throw new ArgumentException("The initialisation string names no licence key");
            if (!acceptLicenceKeys)
                throw new UnauthorizedAccessException("The licence key was refused by the vendor");
            initialized = true;
        }

        public void SynchronizePatterns()
        {
            RequireInitialized();
        }

        public ASAPMessage CreateMessage()
        {
            return new ASAPMessage();
        }

        public ASAPClass ClassifyMessage(ASAPMessage message, int options)
        {
            RequireInitialized();
            string text = File.ReadAllText(message.RFC822Message);
            int score;
            ASAPClass verdict = new ASAPClass();
            verdict.Class = MessageVerdict.Classify(text, out score);
            verdict.VirusThreatLevel = MessageVerdict.ThreatLevel(text);
            verdict.RefID = MessageVerdict.RefID(text, score);
            verdict.Flags = score;
            return verdict;
        }

        public void ReportFN(ASAPMessage message, int options)
        {
            Report("FN", message);
        }

        public void ReportFP(ASAPMessage message, int options)
        {
            Report("FP", message);
        }

        private void Report(string kind, ASAPMessage message)
        {
            RequireInitialized();
            File.ReadAllText(message.RFC822Message);
            lock (Reports)
                Reports.Add(kind + " " + message.Envelope.SenderAddress + " " + message.Envelope.SenderIP + " " + string.Join(",", message.Envelope.Recipients.Addresses));
        }

        private void RequireInitialized()
        {
            if (!initialized)
                throw new InvalidOperationException("The engine is not initialised");
        }
    }

    /// <summary>
    /// The stand-in's verdict on a message's text: spam phrases make it spam, a bulk header
    /// makes it bulk, and attachments decide the virus threat level.
    /// </summary>
    public static class MessageVerdict
    {
        private static readonly string[] SpamPhrases = { "viagra", "lottery winner", "free money", "act now", "click here", "100% guaranteed" };
        private const string EicarMark = "EICAR-STANDARD-ANTIVIRUS-TEST-FILE";

        /// <summary>Three or more spam phrases: confirmed; two: suspected; one: neutral</summary>
        public static ASAPClassifications Classify(string text, out int score)
        {
            string lower = text.ToLowerInvariant();
            score = 0;
            foreach (string phrase in SpamPhrases)
                if (lower.Contains(phrase))
                    score++;
            if (score >= 3)
                return ASAPClassifications.asapConfirmed;
            if (score == 2)
                return ASAPClassifications.asapSuspected;
            if (score == 1)
                return ASAPClassifications.asapNeutral;
            if (lower.Contains("\nprecedence: bulk") || lower.Contains("\nlist-unsubscribe:"))
                return ASAPClassifications.asapProbable;
            return ASAPClassifications.asapUnknown;
        }

        /// <summary>
        /// The EICAR test mark: virus; an .exe attachment: high; a .zip: medium; other
        /// attachments: clean; no attachment: none
        /// </summary>
        public static ASAPVirusThreatLevels ThreatLevel(string text)
        {
            string lower = text.ToLowerInvariant();
            if (text.Contains(EicarMark))
                return ASAPVirusThreatLevels.asapThreatLevelVirus;
            if (lower.Contains(".exe\""))
                return ASAPVirusThreatLevels.asapThreatLevelHigh;
            if (lower.Contains(".zip\""))
                return ASAPVirusThreatLevels.asapThreatLevelMedium;
            if (lower.Contains("content-disposition: attachment"))
                return ASAPVirusThreatLevels.asapThreatLevelClean;
            return ASAPVirusThreatLevels.asapThreatLevelNone;
        }

        /// <summary>A reference to the verdict: the message's digest and its score</summary>
        public static string RefID(string text, int score)
        {
            byte[] digest = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(text));
            return string.Format("str=0001.{0}:{1}:{2}", BitConverter.ToString(digest, 0, 4).Replace("-", ""), BitConverter.ToString(digest, 4, 4).Replace("-", ""), score);
        }
    }
}
