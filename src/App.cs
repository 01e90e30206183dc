/*
 * Starts the program: sets WinForms rendering defaults, limits web requests to TLS 1.2 and 1.3,
 * then runs the main window.
 */
using System;
using System.Windows.Forms;
using System.Net;

static class App
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
        Application.Run(new MainForm());
    }
}
