// Stand-in for Windows Media Center's add-in interface (Microsoft.MediaCenter.AddIn): only the
// members that the add-in calls. Dialogs and page changes go to the console.
using System;
using System.Collections;

namespace Microsoft.MediaCenter.AddIn
{
    public interface IAddInModule
    {
        void Initialize(IDictionary dictAppInfo, IDictionary dictEntryPoint);
        void Uninitialize();
    }

    public interface IAddInEntryPoint
    {
        void Launch(AddInHost host);
    }

    public class AddInHost
    {
        public HostControl HostControl = new HostControl();
    }

    public class HostControl
    {
        // Prints the dialog and reads the chosen button's number from standard input: button n
        // returns 100 + n - 1; any other line, or the end of input, returns 0 (timed out).
        public int Dialog(string text, string caption, object[] buttons, int timeout, bool isModal, string imagePath, object callback)
        {
            Console.WriteLine("Dialog: " + caption);
            Console.WriteLine(text);
            Console.WriteLine("Image: " + imagePath);
            for (int i = 0; i < buttons.Length; i++)
            {
                Console.WriteLine("[" + (i + 1) + "] " + buttons[i]);
            }
            int iButton;
            if (int.TryParse(Console.ReadLine(), out iButton) && iButton >= 1 && iButton <= buttons.Length)
            {
                return 100 + iButton - 1;
            }
            Console.WriteLine("Dialog timed out");
            return 0;
        }

        public void NavigateToPage(Guid page, string url)
        {
            Console.WriteLine("NavigateToPage: " + page + " " + url);
        }
    }
}
