/*
 * Takes the key file id from the first argument and runs a Windows Forms message loop around the
 * server application context until that context exits the application.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace NationalInstruments.UDC.Engagement
{
    public class Program
    {
        [STAThread]
        static public void Main(string[] args)
        {
            string keyFileId = String.Empty;

            // The first argument is the key file id given by the calling application.
            // The bound port of the server is written to the file <keyFileId>.txt located in the %temp% folder,
            // so that calling applications can find the port to communicate with.
            // example: secretword6 will be persisted as file secretword6.txt located in the %temp% folder, and its value is port 50051
            if (args != null && args.Length > 0)
            {
                keyFileId = args.FirstOrDefault();
            }

            // A blank id ends the process before any server or window is created, since the port
            // could not be published.
            if (string.IsNullOrWhiteSpace(keyFileId))
            {
                Console.WriteLine("keyFileId is not specified");
                return;
            }
            
            // Ready to run the host process, enabling modern operating system features.
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Blocks until Application.Exit; exceptions thrown while building the context or
                // running the loop are written to the console.
                Application.Run(new ServerApplicationContext(keyFileId));
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
    }
}
