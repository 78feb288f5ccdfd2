using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace mceSkypeListener.Tests
{
    // Each test runs the host stand-in with the add-in as a process; one class, so that no two
    // tests change the settings at once.
    public class AddInTests : IDisposable
    {
        /// <summary>
        /// The same key from which WebLib reads InstallDir.
        /// </summary>
        private const string sSettingsKey = @"SOFTWARE\Galvira\mcePhone";
        /// <summary>
        /// Setting name to its value from before the test; null means the value did not exist.
        /// </summary>
        private Hashtable htSaved = new Hashtable();
        private string sHistory = Path.GetTempFileName();
        /// <summary>
        /// Ends in a separator because WebLib appends file names directly to InstallDir.
        /// </summary>
        private string sInstallDir = Path.Combine(Path.GetTempPath(), "mcePhoneTest") + "/";

        public AddInTests()
        {
            Directory.CreateDirectory(sInstallDir);
            Set("InstallDir", sInstallDir);
            Set("InfoOnStart", null);
            Set("ShowIncoming", null);
            Set("ShowVoicemails", null);
        }

        private void Set(string sName, string sValue)
        {
            RegistryKey oKey = Registry.LocalMachine.CreateSubKey(sSettingsKey);
            // Only the first save is kept, so setting a name twice in one test still restores the
            // value from before the test. CreateSubKey creates the key if needed and requires
            // write access to HKLM.
            if (!htSaved.Contains(sName)) htSaved[sName] = oKey.GetValue(sName);
            // Passing false means no exception when the value is already absent, so restoring a
            // saved null simply deletes it.
            if (sValue == null) oKey.DeleteValue(sName, false);
            else oKey.SetValue(sName, sValue);
            oKey.Close();
        }

        public void Dispose()
        {
            foreach (DictionaryEntry oEntry in htSaved)
            {
                // Every name is already in htSaved, so Set does not add to the table while it is
                // being enumerated.
                Set((string)oEntry.Key, (string)oEntry.Value);
            }
            File.Delete(sHistory);
            // Recursive, so a translation.txt written by a test goes too.
            Directory.Delete(sInstallDir, true);
        }

        // Starts the host with the given Skype history and console lines, and returns what it printed.
        private string Run(string sHistoryLines, string sInput)
        {
            File.WriteAllText(sHistory, sHistoryLines);
            ProcessStartInfo oInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mcehost.exe") + "\"");
            oInfo.UseShellExecute = false;
            oInfo.RedirectStandardInput = true;
            oInfo.RedirectStandardOutput = true;
            oInfo.EnvironmentVariables["SKYPE_HISTORY"] = sHistory;
            // Asks Mono to map Windows-style paths, such as the backslashes WebLib and the add-in
            // put into paths.
            oInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process oProcess = Process.Start(oInfo);
            oProcess.StandardInput.Write(sInput);
            // Closing input makes the host's Console.ReadLine return null, and the host then
            // exits.
            oProcess.StandardInput.Close();
            // Output is read to the end before WaitForExit so a full output pipe cannot leave both
            // processes waiting.
            string sOutput = oProcess.StandardOutput.ReadToEnd();
            oProcess.WaitForExit();
            Assert.Equal(0, oProcess.ExitCode);
            return sOutput;
        }

        private static int CountDialogs(string sOutput)
        {
            // n occurrences split the text into n + 1 parts, e.g. two dialogs give 3 parts and a
            // count of 2.
            return sOutput.Split(new string[] { "Dialog: " }, StringSplitOptions.None).Length - 1;
        }

        [Fact]
        public void LoadAndCloseWritesAFreshLog()
        {
            // The stale line would stay first if the log were appended to, so the assertions below
            // show it was started afresh.
            File.WriteAllText(Galvira.Utils.ToolsLib.LogFileName, "old run\n");
            Run("", "");
            string[] sLog = File.ReadAllLines(Galvira.Utils.ToolsLib.LogFileName);
            Assert.EndsWith("mceSkypeListenerAddIn()", sLog[0]);
            Assert.EndsWith("mceSkypeListener.IAddInModule.Uninitialize", sLog[sLog.Length - 1]);
        }

        [Fact]
        public void StartSummaryCountsAndOpensMainPage()
        {
            Set("InfoOnStart", "1");
            // The history has two missed calls, one refused call, one voicemail not downloaded and
            // one downloaded, hence the counts 2 and 1. The input "1" picks the first button.
            string sOutput = Run("call 1 cltIncomingP2P prsMissed a A\ncall 2 cltIncomingP2P prsMissed b B\ncall 3 cltIncomingP2P prsRefused c C\n"
                + "voicemail 4 vmtIncoming vmrNotDownloaded d D\nvoicemail 5 vmtIncoming vmrDownloaded e E\n", "1\n");
            // The two summary sentences are joined by a literal "\r\n", while Console.WriteLine
            // ends the caption with Environment.NewLine.
            Assert.Contains("Dialog: mcePhone for Skype Info" + Environment.NewLine + "You have 2 missed calls.\r\n1 Voicemails are unplayed.", sOutput);
            Assert.Contains("NavigateToPage: 3798c7a7-c31f-46c4-9782-655f64b5920f " + sInstallDir + @"web\main.html", sOutput);
        }

        [Fact]
        public void IncomingCallPicksUpOrRejects()
        {
            string sOutput = Run("", "call 1 cltIncomingP2P prsRinging alice Alice Smith\n1\ncall 2 cltIncomingP2P prsRinging bob Bob\n2\n");
            Assert.Contains("Dialog: Incoming Skype call" + Environment.NewLine + "Alice Smith", sOutput);
            // "call 1 prsInProgress" comes from the stub's Status setter when the call is picked
            // up. The navigation URL carries the call ID URL-encoded inside the subpage parameter.
            Assert.Contains("call 1 prsInProgress" + Environment.NewLine + "NavigateToPage: 3798c7a7-c31f-46c4-9782-655f64b5920f file://" + sInstallDir + @"web\main.html?subpage=call.html%3Fcallid%3D1", sOutput);
            Assert.Contains("call 2 prsRefused", sOutput);
            Assert.Equal(2, CountDialogs(sOutput));
        }

        [Fact]
        public void NewVoicemailPlays()
        {
            string sOutput = Run("", "voicemail 7 vmtIncoming vmrNotDownloaded bob Bob\n1\n");
            Assert.Contains("Dialog: New Skype voicemail" + Environment.NewLine + "Bob", sOutput);
            Assert.Contains("main.html?subpage=calllist.html%3Fcmd%3Dplayvoicemail%26vmid%3D7", sOutput);
        }

        [Fact]
        public void TranslationFileChangesDialogTexts()
        {
            // The key keeps the "$1" placeholder, so the template text is looked up before the
            // count is put in.
            File.WriteAllText(sInstallDir + "translation.txt", "You have $1 missed calls.=Sie haben $1 verpasste Anrufe.\nHide=Ausblenden\n");
            Set("InfoOnStart", "1");
            // With empty input the dialog reads end of input and counts as timed out, so the run
            // still ends.
            string sOutput = Run("call 1 cltIncomingP2P prsMissed a A\ncall 2 cltIncomingP2P prsMissed b B\n", "");
            Assert.Contains("Sie haben 2 verpasste Anrufe.", sOutput);
            Assert.Contains("[2] Ausblenden", sOutput);
        }

        // Each case ends with an event that must not prompt; the lines before it set the scene.
        [Theory]
        [InlineData("ShowIncoming", "0", "call 1 cltIncomingP2P prsRinging a A\n", 0)]
        [InlineData("ShowVoicemails", "0", "voicemail 1 vmtIncoming vmrNotDownloaded a A\n", 0)]
        [InlineData(null, null, "call 1 cltIncomingP2P prsRinging a A\n3\ncall 1 cltIncomingP2P prsRinging a A\n", 1)]
        [InlineData(null, null, "voicemail 1 vmtIncoming vmrNotDownloaded a A\n2\nvoicemail 1 vmtIncoming vmrNotDownloaded a A\n", 1)]
        [InlineData(null, null, "status olsDoNotDisturb\ncall 1 cltIncomingP2P prsRinging a A\n", 0)]
        [InlineData(null, null, "status olsAway\nvoicemail 1 vmtIncoming vmrNotDownloaded a A\n", 0)]
        [InlineData(null, null, "call 1 cltIncomingPSTN prsRinging a A\n", 0)]
        [InlineData(null, null, "voicemail 1 vmtOutgoing vmrNotDownloaded a A\n", 0)]
        [InlineData(null, null, "voicemail 1 vmtIncoming vmrDownloaded a A\n", 0)]
        public void PromptRulesSuppressTheLastEvent(string sSetting, string sValue, string sInput, int iDialogs)
        {
            // A null setting keeps the constructor's state, with the value deleted. Two cases
            // answer the first prompt, with button 3 and button 2, and then repeat the same event,
            // which must not prompt again; so one dialog is expected in all.
            if (sSetting != null) Set(sSetting, sValue);
            string sOutput = Run("", sInput);
            Assert.Equal(iDialogs, CountDialogs(sOutput));
        }
    }
}
