/*
 * Runs as a Media Center add-in that listens to a Skype client and pops up dialogs for ringing
 * calls and new voicemails. Initialize creates the two state tables, and Launch then reads the
 * install folder from the registry, connects the WebLib object, and subscribes its two status
 * events. Launch also hooks the client's main window, can show a one-off summary of missed calls
 * and unplayed voicemails, and then loops forever pumping messages. The handlers record each call
 * or voicemail ID in a table so the same state never produces a second popup. Uninitialize removes
 * the hook.
 */
using System;
using Microsoft.MediaCenter.AddIn;
using System.Windows.Forms;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace MediaCenter.mceSkypeListener.AddIn
{
    public class mceSkypeListenerAddIn : MarshalByRefObject, IAddInModule, IAddInEntryPoint
    {
        /// <summary>
        /// Host handed over in Launch; every dialog and page navigation goes through it, so none of
        /// them can run before Launch.
        /// </summary>
        private AddInHost mHost;

        /// <summary>
        /// Folder prefix for the thumbnail and the web pages; paths are appended straight after it,
        /// so it must end with a separator.
        /// </summary>
        private string InstallDir;
        private mcePhone.WebLib mobjSkypeAccess;
        /// <summary>
        /// Maps "K" plus a voicemail ID to the last status handled for it; created in Initialize.
        /// </summary>
        private System.Collections.Hashtable htVoiceMailStates;
        /// <summary>
        /// Maps "K" plus a call ID to the last status handled for it; only ringing statuses are
        /// ever stored.
        /// </summary>
        private System.Collections.Hashtable htCallStates;

        #region WindowsAPI
        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("SkypeWinHk.dll")]
        private static extern IntPtr StartHook(IntPtr HandleofTarget, IntPtr HandleOfApp);
        [DllImport("SkypeWinHk.dll")]
        private static extern IntPtr StopHook();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int CreateMutex(IntPtr lpMutexAttributes, bool bInitialOwner, string lpName);
        #endregion

        public mceSkypeListenerAddIn()
        {
            // Deleting the old log means each load of the add-in starts a fresh log.
            if (File.Exists(Galvira.Utils.ToolsLib.LogFileName)) File.Delete(Galvira.Utils.ToolsLib.LogFileName);
            Galvira.Utils.ToolsLib.LogStr("mceSkypeListenerAddIn()");
        }

        void IAddInModule.Initialize(IDictionary dictAppInfo, IDictionary dictEntryPoint)
        {
            // One-time initialization of the add-in.
            Galvira.Utils.ToolsLib.LogStr("mceSkypeListener.IAddInModule.Initialize");
            // Claims a named mutex that is owned from the start, so other processes can see the
            // listener is running by looking up this name; the returned handle is not kept.
            CreateMutex(IntPtr.Zero, true, "mcePhoneListenerMUTEX");
            // The handlers index these tables without checking them for null, so they must exist
            // before Launch subscribes to events.
            htVoiceMailStates = new Hashtable();
            htCallStates = new Hashtable();
        }

        void IAddInModule.Uninitialize()
        {
            // One-time uninitialization of the add-in.
            Galvira.Utils.ToolsLib.LogStr("mceSkypeListener.IAddInModule.Uninitialize");
            // Undoes the StartHook call made in Launch.
            StopHook();
        }

        void IAddInEntryPoint.Launch(AddInHost host)
        {
            Galvira.Utils.ToolsLib.LogStr("mceSkypeListener Launch");
            // This method is called when the add-in is intialized for the first time
            // after MCE has launched. It gives you a chance to do any set up required 
            // for the add-in.
            mHost = host;

            // When the SkypePath value is missing, the default "" plus the appended backslash
            // gives "\", which becomes the InstallDir fallback below.
            string sSkypePath = Galvira.Utils.RegistryUtil.ReadFromRegistry(Microsoft.Win32.Registry.CurrentUser, @"SOFTWARE\skype\phone", "SkypePath", "") + "\\";
            InstallDir = Galvira.Utils.RegistryUtil.ReadFromRegistry(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Galvira\mcePhone", "InstallDir", sSkypePath);

            try
            {
                mobjSkypeAccess = new mcePhone.WebLib();
                mobjSkypeAccess.evtOnCallStatusChanged += new mcePhone.WebLib.OnCallStatusChangedHandler(mobjSkypeAccess_OnCallStatusChanged);
                mobjSkypeAccess.evtOnVoiceMailStatusChanged += new mcePhone.WebLib.OnVoiceMailStatusChangedHandler(mobjSkypeAccess_OnVoiceMailStatusChanged);
                // If construction, subscription or Init throws, Launch logs the error and returns
                // early, so no hook, summary or message loop runs.
                mobjSkypeAccess.Init(true, false);
            }
            catch (Exception e)
            {
                Galvira.Utils.ToolsLib.LogStr(e.ToString());
                return;
            }
            Galvira.Utils.ToolsLib.LogStr("mceSkypeListenerAddIn.Launch 2");
            
            // A null window name makes FindWindow match the client's main window by class alone,
            // whatever its title.
            IntPtr hSkypeMain = FindWindow("tSkMainForm.UnicodeClass", null);
            
            // Hands the found window handle, which may be zero if no window was found, to the hook
            // library with no application handle.
            StartHook(hSkypeMain, IntPtr.Zero);

            if (Galvira.Utils.RegistryUtil.ReadFromRegistry(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Galvira\mcePhone", "InfoOnStart", "0") == "1")
            {
                int imissedCalls, ivmails, inewvmails;
                // Counts are read once at startup; later calls and voicemails reach the event
                // handlers instead.
                imissedCalls = mobjSkypeAccess.SkypeObject.MissedCalls.Count;
                ivmails = mobjSkypeAccess.SkypeObject.VoiceMails.Count;
                inewvmails = 0;
                for (int iV = 0; iV < ivmails; iV++)
                {
                    // Only voicemails that have not been downloaded count as unplayed.
                    if (mobjSkypeAccess.SkypeObject.VoiceMails[iV].Status == CBSkypeLib.SkypeVoiceMailStatus.vmrNotDownloaded)
                    {
                        inewvmails++;
                    }
                }
                string sInfo = "";
                if (imissedCalls > 0)
                {
                    // The translated text must keep the "$1" placeholder, because the count is put
                    // in only after translation. For example, 3 missed calls and 2 unplayed
                    // voicemails give two lines, one for each count.
                    sInfo = getTranslation("You have $1 missed calls.", imissedCalls.ToString()) + "\r\n";
                }
                if (inewvmails > 0)
                {
                    // += also works when there are no missed calls, because sInfo then starts as
                    // an empty string.
                    sInfo += getTranslation("$1 Voicemails are unplayed.", inewvmails.ToString()) + "\r\n";
                }

                if (imissedCalls > 0 || inewvmails > 0)
                {
                    object[] oButtons = new object[2];
                    oButtons[0] = getTranslation("Open mcePhone");
                    oButtons[1] = getTranslation("Hide");

                    Galvira.Utils.ToolsLib.LogStr("Startinfo: " + sInfo);

                    // The summary closes itself after 5 seconds; a result of 100 is the "Open
                    // mcePhone" button.
                    int id = mHost.HostControl.Dialog(sInfo, getTranslation("mcePhone for Skype Info"), oButtons, 5, true, InstallDir + "mcePhone Thumbnail.PNG", null);
                    switch (id)
                    {
                        case 100:
                            mHost.HostControl.NavigateToPage(new Guid("{3798c7a7-c31f-46c4-9782-655f64b5920f}"), InstallDir + @"web\main.html");
                            break;
                        case 101:
                        default:
                            break;
                    }
                }
            }

            // Keeps Launch from returning and calls DoEvents about every 100 ms so this thread
            // goes on handling pending window messages.
            while (true) //watch process
            {
                Thread.Sleep(100);
                System.Windows.Forms.Application.DoEvents();
            }
        }

        private void mobjSkypeAccess_OnCallStatusChanged(int callID, int Status)
        {
            CBSkypeLib.Call skypeCall = mobjSkypeAccess.SkypeObject.GetCallByID(callID);
            CBSkypeLib.SkypeCallProgress skypeStatus = (CBSkypeLib.SkypeCallProgress)Status;
            // Only ringing peer-to-peer calls, incoming or outgoing, are handled; every other
            // status or call type is ignored and not recorded.
            if (skypeStatus == CBSkypeLib.SkypeCallProgress.prsRinging && (skypeCall.Type == CBSkypeLib.SkypeCallType.cltIncomingP2P || skypeCall.Type == CBSkypeLib.SkypeCallType.cltOutgoingP2P))
            {

                // With ShowIncoming set to anything but "1", no dialog is shown, but the call is
                // still recorded below.
                if (Galvira.Utils.RegistryUtil.ReadFromRegistry(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Galvira\mcePhone", "ShowIncoming", "1") == "1")
                {
                    //skip if same Ringing state comes up twice
                    if (htCallStates.Contains("K" + skypeCall.CallID.ToString()))
                    {
                        // Only ringing is ever stored, so any second ringing event for a recorded
                        // call returns here. For example, call 42 rings, "K42" is stored, and a
                        // repeated ring for 42 finds "K42" equal to ringing and stops.
                        if ((CBSkypeLib.SkypeCallProgress)htCallStates["K" + skypeCall.CallID.ToString()] == skypeStatus) return;
                    }
                    if (mobjSkypeAccess.SkypeObject.CurrentUserStatus == CBSkypeLib.SkypeOnlineStatus.olsDoNotDisturb)
                    {
                        // Returning here skips the recording step as well, so a ring that arrives
                        // while in do-not-disturb leaves the call unrecorded.
                        return; //do not disturb
                    }
                    object[] oButtons = new object[3];
                    oButtons[0] = getTranslation("Pick up");
                    oButtons[1] = getTranslation("Reject");
                    oButtons[2] = getTranslation("Hide");
                    Galvira.Utils.ToolsLib.LogStr("incoming call " + skypeCall.CallID + ": " + skypeCall.PartnerDisplayname + " img: " + mobjSkypeAccess.getUserImage(skypeCall.PartnerHandle));
                    // The switch reads the result as 100 plus the button's index in oButtons: 100 Pick
                    // up, 101 Reject, 102 Hide. A timeout or any other result changes nothing.
                    int id = mHost.HostControl.Dialog(skypeCall.PartnerDisplayname, getTranslation("Incoming Skype call"), oButtons, 10, true, mobjSkypeAccess.getUserImage(skypeCall.PartnerHandle), null);
                    switch (id)
                    {
                        case 100:
                            // Setting the status to in progress answers the call before the call
                            // page opens.
                            skypeCall.Status = CBSkypeLib.SkypeCallProgress.prsInProgress;
                            // The subpage query is URL-encoded so it stays one parameter. For call
                            // 42 it reads call.html%3Fcallid%3D42, which decodes to
                            // call.html?callid=42.
                            mHost.HostControl.NavigateToPage(new Guid("{3798c7a7-c31f-46c4-9782-655f64b5920f}"), @"file://" + InstallDir + @"web\main.html?subpage=call.html%3Fcallid%3D" + skypeCall.CallID);
                            break;
                        case 101:
                            // Setting the status to refused rejects the call; no page is opened.
                            skypeCall.Status = CBSkypeLib.SkypeCallProgress.prsRefused;
                            break;
                        case 102:
                        default:
                            break;
                    }
                }
                // Runs after the modal dialog has closed, so a duplicate event that arrives while
                // the popup is still open is not yet blocked.
                if (htCallStates.Contains("K" + skypeCall.CallID.ToString()))
                {
                    htCallStates["K" + skypeCall.CallID.ToString()] = skypeStatus;
                }
                else
                {
                    htCallStates.Add("K" + skypeCall.CallID.ToString(), skypeStatus);
                }
            }
        }


        private void mobjSkypeAccess_OnVoiceMailStatusChanged(object SkypeVoiceMail, int Status)
        {
            CBSkypeLib.VoiceMail oVoiceMail = (CBSkypeLib.VoiceMail)SkypeVoiceMail;
            CBSkypeLib.SkypeVoiceMailStatus skypeStatus = (CBSkypeLib.SkypeVoiceMailStatus)Status;
            // Only new incoming voicemails that have not been downloaded are handled; other
            // statuses and types are ignored and not recorded.
            if (skypeStatus == CBSkypeLib.SkypeVoiceMailStatus.vmrNotDownloaded && oVoiceMail.Type == CBSkypeLib.SkypeVoiceMailType.vmtIncoming)
            {
                if (Galvira.Utils.RegistryUtil.ReadFromRegistry(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Galvira\mcePhone", "ShowVoicemails", "1") == "1")
                {
                    //skip if same state comes up twice
                    if (htVoiceMailStates.Contains("K" + oVoiceMail.VoiceMailID.ToString()))
                    {
                        if ((CBSkypeLib.SkypeVoiceMailStatus)htVoiceMailStates["K" + oVoiceMail.VoiceMailID.ToString()] == skypeStatus) return;
                    }
                    // Voicemail popups are held back in more cases than call popups:
                    // do-not-disturb, away, invisible, not available and offline. As with calls,
                    // returning here leaves the voicemail unrecorded.
                    if (mobjSkypeAccess.SkypeObject.CurrentUserStatus == CBSkypeLib.SkypeOnlineStatus.olsDoNotDisturb
                        || mobjSkypeAccess.SkypeObject.CurrentUserStatus == CBSkypeLib.SkypeOnlineStatus.olsAway
                        || mobjSkypeAccess.SkypeObject.CurrentUserStatus == CBSkypeLib.SkypeOnlineStatus.olsInvisible
                        || mobjSkypeAccess.SkypeObject.CurrentUserStatus == CBSkypeLib.SkypeOnlineStatus.olsNotAvailable
                        || mobjSkypeAccess.SkypeObject.CurrentUserStatus == CBSkypeLib.SkypeOnlineStatus.olsOffline)
                    {
                        return; //do not disturb
                    }
                    object[] oButtons = new object[2];
                    oButtons[0] = getTranslation("Play");
                    oButtons[1] = getTranslation("Hide");
                    Galvira.Utils.ToolsLib.LogStr("incoming voicemail " + oVoiceMail.VoiceMailID + ": " + oVoiceMail.PartnerDisplayname);
                    int id = mHost.HostControl.Dialog(oVoiceMail.PartnerDisplayname, getTranslation("New Skype voicemail"), oButtons, 10, true, mobjSkypeAccess.getUserImage(oVoiceMail.PartnerHandle), null);
                    switch (id)
                    {
                        case 100:
                            // The encoded query decodes to calllist.html?cmd=playvoicemail&vmid=
                            // followed by the ID. %26 keeps the & inside the subpage value.
                            mHost.HostControl.NavigateToPage(new Guid("{3798c7a7-c31f-46c4-9782-655f64b5920f}"), @"file://" + InstallDir + @"web\main.html?subpage=calllist.html%3Fcmd%3Dplayvoicemail%26vmid%3D" + oVoiceMail.VoiceMailID);
                            break;
                        case 101:
                        default:
                            break;
                    }
                }
                // Records the status even when ShowVoicemails is off, so turning the setting on
                // later does not show popups for voicemails already seen.
                if (htVoiceMailStates.Contains("K" + oVoiceMail.VoiceMailID.ToString()))
                {
                    htVoiceMailStates["K" + oVoiceMail.VoiceMailID.ToString()] = skypeStatus;
                }
                else
                {
                    htVoiceMailStates.Add("K" + oVoiceMail.VoiceMailID.ToString(), skypeStatus);
                }
            }
        }

        private void ShowMessage(string text, string caption)
        {
            // Uses a 10-second auto-hide by default.
            ShowMessage(text, caption, 10);
        }
        private void ShowMessage(string text, string caption, int ihideAfterSec)
        {
            //show a dialog in media center
            try
            {
                Galvira.Utils.ToolsLib.LogStr("ShowMessage: " + text);
                object[] oButtons = new object[1];
                // The single button entry is an integer rather than a caption string, unlike the
                // other dialogs, which pass translated text.
                oButtons[0] = 1;
                mHost.HostControl.Dialog(text, caption, oButtons, ihideAfterSec, true, null, null);
            }
            catch (Exception e)
            {
                // Dialog failures are only logged, so the caller never sees an exception.
                Galvira.Utils.ToolsLib.LogStr("ShowMessage failed: " + e.Message);
            }
        }

        private string getTranslation(string sNative, string sParam1)
        {
            // Translates first and fills in afterwards, so the parameter value itself is never
            // translated.
            string s = getTranslation(sNative);
            //replace params
            s = s.Replace("$1", sParam1);
            return s;
        }
        private string getTranslation(string sNative)
        {
            // Depends on mobjSkypeAccess, which is created in Launch, so translation is only
            // possible once Launch has created it.
            return mobjSkypeAccess.getTranslation(sNative);
        }
    }
}
