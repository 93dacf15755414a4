using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;

namespace Chimera
{
    class VistaSecurity
    {
        ///<summary>
        /// Check if the current user has admin privileges.
        ///</summary>
        ///<returns>True if current user is admin, false otherwise.</returns>
        internal static bool isAdmin()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();

            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        ///<summary>
        /// Re-launches the current executable with elevated privileges.
        ///</summary>
        ///<param name="args">Arguments passed to the process. Null for no arguments.</param>
        internal static void restartElevated(string args = null, string exePath = null)
        {
            ProcessStartInfo processInfo = new ProcessStartInfo
            {
                UseShellExecute = true,
                WorkingDirectory = System.Environment.CurrentDirectory,
                FileName = exePath ?? Application.ExecutablePath,
                Verb = "runas"
            };

            if (!string.IsNullOrWhiteSpace(args)) // If there are arguments, pass them.
                processInfo.Arguments = args; 

            try
            {
                // Runas with shell execute raises the UAC prompt, and the new process gets the
                // same arguments and working directory.
                Process.Start(processInfo);
            }
            catch (System.ComponentModel.Win32Exception) // ignore UAC fail
            {
                // Declining the UAC prompt throws Win32Exception; returning keeps the current
                // instance running instead of exiting.
                return;
            }

            // Exit is reached only after the elevated copy has started, so there is never a moment
            // with no instance running.
            Application.Exit();
        }

        //See Pinvoke.net for more info on this part of the code.
        internal const int BCM_FIRST = 0x1600;
        internal const int BCM_SETSHIELD = (BCM_FIRST + 0x000C);

        [DllImport("user32", EntryPoint = "SendMessage")]
        public static extern uint SendMessage(System.IntPtr hWnd, uint msg, uint wParam, uint lParam);

        ///<summary>
        /// Adds the elevation shield to a button
        ///</summary>
        ///<param name="b">Button to be modified.</param>
        internal static void addShieldToButton(Button b)
        {
            // The shield icon only draws on system-styled buttons, so FlatStyle must be set before
            // the message is sent.
            b.FlatStyle = FlatStyle.System;
            // An lParam of 0xFFFFFFFF turns the shield on.
            VistaSecurity.SendMessage(b.Handle, BCM_SETSHIELD, 0, 0xFFFFFFFF);
        }
    }
}
