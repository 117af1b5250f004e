// The Outlook stand-in program: Outlook does not exist here, so this small window plays the host. It reads a
// folder of .eml files into the stand-in object model (stubs/Office), loads the real add-in through the runtime
// stand-in, shows its ribbon tab and raises the mail events. Usage: Outlook.exe <folder of .eml files> [address]
using System;
using System.Windows.Forms;

namespace OutlookStandIn
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Outlook.exe <folder of .eml files> [current user's address]");
                return 2;
            }
            Application.EnableVisualStyles();
            var window = new OutlookWindow(MailFolder.Read(args[0]), args.Length > 1 ? args[1] : "");
            window.Shown += (s, e) => window.LoadAddIn();
            Application.Run(window);
            return 0;
        }
    }
}
