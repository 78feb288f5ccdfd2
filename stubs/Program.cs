// Stand-in for the host program, Windows Media Center: loads the add-in as Media Center loads a
// registered one, and hands each line of standard input to the Skype stand-in.
using System;
using System.Collections;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.MediaCenter.AddIn;

namespace mcehost
{
    public class Program
    {
        private static IAddInModule mAddIn;
        private static Timer mTimer;

        public static int Main()
        {
            mAddIn = (IAddInModule)Assembly.Load("mceSkypeListener").CreateInstance("MediaCenter.mceSkypeListener.AddIn.mceSkypeListenerAddIn");
            mAddIn.Initialize(new Hashtable(), new Hashtable());
            // Ticks inside the add-in's DoEvents loop, so all console reading stays on this thread.
            mTimer = new Timer();
            mTimer.Interval = 50;
            mTimer.Tick += new EventHandler(mTimer_Tick);
            mTimer.Start();
            ((IAddInEntryPoint)mAddIn).Launch(new AddInHost());
            mAddIn.Uninitialize();
            return 0;
        }

        private static void mTimer_Tick(object sender, EventArgs e)
        {
            mTimer.Stop();
            string sLine = Console.ReadLine();
            if (sLine == null)
            {
                mAddIn.Uninitialize();
                Environment.Exit(0);
            }
            CBSkypeLib.Skype.HandleLine(sLine);
            mTimer.Start();
        }
    }
}
