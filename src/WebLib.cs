/*
 * Wraps a CBSkypeLib.Skype object and turns its call and voicemail events into events that carry
 * plain integers. It also finds files in an install folder read from the registry. The constructor
 * settles that folder, and Init must run before SkypeObject or either event is of use.
 * getUserImage and getTranslation build paths by plain concatenation onto InstallDir, so that
 * value has to end in a path separator.
 */
using System;
using System.Collections;
using System.IO;

namespace mcePhone
{
    // The add-in's access to Skype.
    public class WebLib
    {
        public delegate void OnCallStatusChangedHandler(int callID, int Status);
        public delegate void OnVoiceMailStatusChangedHandler(object SkypeVoiceMail, int Status);

        public event OnCallStatusChangedHandler evtOnCallStatusChanged;
        public event OnVoiceMailStatusChangedHandler evtOnVoiceMailStatusChanged;

        public CBSkypeLib.Skype SkypeObject;

        private string InstallDir;
        private Hashtable htTranslations;

        public WebLib()
        {
            // The user's Skype folder with a backslash appended, e.g. "C:\Skype" gives
            // "C:\Skype\"; when the value is absent this is just "\".
            string sSkypePath = Galvira.Utils.RegistryUtil.ReadFromRegistry(Microsoft.Win32.Registry.CurrentUser, @"SOFTWARE\skype\phone", "SkypePath", "") + "\\";
            // The machine-wide InstallDir is used exactly as stored, with no separator added; only
            // when it is absent does the Skype folder stand in.
            InstallDir = Galvira.Utils.RegistryUtil.ReadFromRegistry(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Galvira\mcePhone", "InstallDir", sSkypePath);
        }

        public void Init(bool bListen, bool bReserved)
        {
            // Each call creates a fresh Skype object and replaces the previous one in SkypeObject.
            SkypeObject = new CBSkypeLib.Skype();
            // Without bListen no handlers are attached, so neither evtOnCallStatusChanged nor
            // evtOnVoiceMailStatusChanged ever fires.
            if (bListen)
            {
                SkypeObject.CallStatus += new CBSkypeLib.CallStatusHandler(SkypeObject_CallStatus);
                SkypeObject.VoiceMailStatus += new CBSkypeLib.VoiceMailStatusHandler(SkypeObject_VoiceMailStatus);
            }
        }

        private void SkypeObject_CallStatus(CBSkypeLib.Call pCall, CBSkypeLib.SkypeCallProgress Status)
        {
            // Subscribers get only the call's ID and the progress as its underlying integer; with
            // no subscriber the event is dropped.
            if (evtOnCallStatusChanged != null) evtOnCallStatusChanged(pCall.CallID, (int)Status);
        }

        private void SkypeObject_VoiceMailStatus(CBSkypeLib.VoiceMail pVoiceMail, CBSkypeLib.SkypeVoiceMailStatus Status)
        {
            // Unlike the call event, this passes the VoiceMail object itself, typed as object.
            if (evtOnVoiceMailStatusChanged != null) evtOnVoiceMailStatusChanged(pVoiceMail, (int)Status);
        }

        public string getUserImage(string sHandle)
        {
            // E.g. InstallDir "C:\mce\" and handle "alice" give "C:\mce\alice.png"; the file's
            // existence is not checked.
            return InstallDir + sHandle + ".png";
        }

        // The text in the user's language, from the lines "native text=translation" of
        // translation.txt in the install folder; the native text where none is found.
        public string getTranslation(string sNative)
        {
            // The table is built once, on the first call. Later edits to the file are not seen,
            // and a missing file leaves it empty, so every lookup returns its input.
            if (htTranslations == null)
            {
                htTranslations = new Hashtable();
                if (File.Exists(InstallDir + "translation.txt"))
                {
                    foreach (string sLine in File.ReadAllLines(InstallDir + "translation.txt"))
                    {
                        // The split is at the first '=', so a translation may itself contain '='.
                        // iPos > 0 skips lines with no '=' or with an empty key. For a repeated
                        // key the later line wins, e.g. "Hide=Ausblenden" maps "Hide" to
                        // "Ausblenden".
                        int iPos = sLine.IndexOf('=');
                        if (iPos > 0) htTranslations[sLine.Substring(0, iPos)] = sLine.Substring(iPos + 1);
                    }
                }
            }
            // The lookup is an exact, case-sensitive match on the whole text.
            if (htTranslations.Contains(sNative)) return (string)htTranslations[sNative];
            return sNative;
        }
    }
}
