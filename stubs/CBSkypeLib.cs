// Stand-in for CBSkypeLib, the Skype client's library: it keeps the client's calls, voicemails
// and online status and raises its events. The other end of Skype is the host's console (HandleLine).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace CBSkypeLib
{
    public enum SkypeCallProgress { prsRinging, prsInProgress, prsRefused, prsMissed }
    public enum SkypeCallType { cltIncomingP2P, cltOutgoingP2P, cltIncomingPSTN }
    public enum SkypeVoiceMailStatus { vmrNotDownloaded, vmrDownloaded }
    public enum SkypeVoiceMailType { vmtIncoming, vmtOutgoing }
    public enum SkypeOnlineStatus { olsOnline, olsAway, olsDoNotDisturb, olsInvisible, olsNotAvailable, olsOffline }

    public delegate void CallStatusHandler(Call pCall, SkypeCallProgress Status);
    public delegate void VoiceMailStatusHandler(VoiceMail pVoiceMail, SkypeVoiceMailStatus Status);

    public class Call
    {
        public int CallID;
        public SkypeCallType Type;
        public string PartnerHandle;
        public string PartnerDisplayname;
        private SkypeCallProgress mStatus;

        // Setting the status, as the user does to pick up or refuse, changes the call on Skype's side.
        public SkypeCallProgress Status
        {
            get { return mStatus; }
            set
            {
                mStatus = value;
                Console.WriteLine("call " + CallID + " " + value);
                Skype.RaiseCallStatus(this);
            }
        }

        internal void SetStatus(SkypeCallProgress Status)
        {
            mStatus = Status;
        }
    }

    public class VoiceMail
    {
        public int VoiceMailID;
        public SkypeVoiceMailType Type;
        public SkypeVoiceMailStatus Status;
        public string PartnerHandle;
        public string PartnerDisplayname;
    }

    // There is one Skype client on a machine, so all Skype objects share its state and events.
    public class Skype
    {
        private static Hashtable htCalls = new Hashtable();
        private static List<VoiceMail> lVoiceMails = new List<VoiceMail>();
        private static SkypeOnlineStatus mStatus = SkypeOnlineStatus.olsOnline;
        private static CallStatusHandler mCallStatus;
        private static VoiceMailStatusHandler mVoiceMailStatus;

        static Skype()
        {
            // The client's history is there before anyone listens.
            string sHistory = Environment.GetEnvironmentVariable("SKYPE_HISTORY");
            if (sHistory != null && sHistory != "")
            {
                foreach (string sLine in File.ReadAllLines(sHistory))
                {
                    HandleLine(sLine);
                }
            }
        }

        public event CallStatusHandler CallStatus
        {
            add { mCallStatus += value; }
            remove { mCallStatus -= value; }
        }

        public event VoiceMailStatusHandler VoiceMailStatus
        {
            add { mVoiceMailStatus += value; }
            remove { mVoiceMailStatus -= value; }
        }

        public SkypeOnlineStatus CurrentUserStatus
        {
            get { return mStatus; }
        }

        public List<Call> MissedCalls
        {
            get
            {
                List<Call> lMissed = new List<Call>();
                foreach (Call oCall in htCalls.Values)
                {
                    if (oCall.Status == SkypeCallProgress.prsMissed) lMissed.Add(oCall);
                }
                return lMissed;
            }
        }

        public List<VoiceMail> VoiceMails
        {
            get { return lVoiceMails; }
        }

        public Call GetCallByID(int id)
        {
            return (Call)htCalls[id];
        }

        internal static void RaiseCallStatus(Call oCall)
        {
            if (mCallStatus != null) mCallStatus(oCall, oCall.Status);
        }

        // One event on Skype's side: "call <id> <type> <progress> <handle> <display name>",
        // "voicemail <id> <type> <status> <handle> <display name>" or "status <online status>".
        public static void HandleLine(string sLine)
        {
            string[] sParts = sLine.Split(new char[] { ' ' }, 6);
            Call oCall = null;
            VoiceMail oVoiceMail = null;
            try
            {
                if (sParts[0] == "status" && sParts.Length == 2)
                {
                    mStatus = (SkypeOnlineStatus)Enum.Parse(typeof(SkypeOnlineStatus), sParts[1]);
                    return;
                }
                if (sParts[0] == "call" && sParts.Length == 6)
                {
                    int iID = int.Parse(sParts[1]);
                    SkypeCallType oType = (SkypeCallType)Enum.Parse(typeof(SkypeCallType), sParts[2]);
                    SkypeCallProgress oProgress = (SkypeCallProgress)Enum.Parse(typeof(SkypeCallProgress), sParts[3]);
                    oCall = (Call)htCalls[iID];
                    if (oCall == null) oCall = new Call();
                    oCall.CallID = iID;
                    oCall.Type = oType;
                    oCall.SetStatus(oProgress);
                    oCall.PartnerHandle = sParts[4];
                    oCall.PartnerDisplayname = sParts[5];
                    htCalls[iID] = oCall;
                }
                else if (sParts[0] == "voicemail" && sParts.Length == 6)
                {
                    int iID = int.Parse(sParts[1]);
                    SkypeVoiceMailType oType = (SkypeVoiceMailType)Enum.Parse(typeof(SkypeVoiceMailType), sParts[2]);
                    SkypeVoiceMailStatus oStatus = (SkypeVoiceMailStatus)Enum.Parse(typeof(SkypeVoiceMailStatus), sParts[3]);
                    oVoiceMail = lVoiceMails.Find(delegate(VoiceMail o) { return o.VoiceMailID == iID; });
                    if (oVoiceMail == null)
                    {
                        oVoiceMail = new VoiceMail();
                        lVoiceMails.Add(oVoiceMail);
                    }
                    oVoiceMail.VoiceMailID = iID;
                    oVoiceMail.Type = oType;
                    oVoiceMail.Status = oStatus;
                    oVoiceMail.PartnerHandle = sParts[4];
                    oVoiceMail.PartnerDisplayname = sParts[5];
                }
            }
            catch (Exception)
            {
                // A number or a name that is no member of its enum.
            }
            if (oCall != null)
            {
                RaiseCallStatus(oCall);
            }
            else if (oVoiceMail != null)
            {
                if (mVoiceMailStatus != null) mVoiceMailStatus(oVoiceMail, oVoiceMail.Status);
            }
            else
            {
                Console.WriteLine("Skipped: " + sLine);
            }
        }
    }
}
