// Stand-in for the host program's settings types that part 005 names, in the namespace its
// files name: the weights given to each anti-spam verdict and the action, with its data, taken
// for each virus threat level.
namespace SmarterMail.Config.Spam
{
    public enum CommtouchAntiVirusAction
    {
        None,
        Accept,
        Delete,
        Quarantine
    }

    public class CommtouchSettings
    {
        public int NoneWeight;
        public int UnknownWeight;
        public int SuspectWeight;
        public int BulkWeight;
        public int ConfirmedWeight;
        public CommtouchAntiVirusAction MediumAntiVirusAction;
        public string MediumAntiVirusActionData;
        public CommtouchAntiVirusAction HighAntiVirusAction;
        public string HighAntiVirusActionData;
        public CommtouchAntiVirusAction VirusAntiVirusAction;
        public string VirusAntiVirusActionData;
    }
}
