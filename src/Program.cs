/*
 * Starts the launcher by clearing a leftover ".old" executable, then runs the main form only when
 * no other instance holds the named mutex; it also declares a plain four-string record.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Rac1Launcher
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // An update leaves the previous exe behind with an ".old" suffix;
            // remove it on startup.
            try { System.IO.File.Delete(Application.ExecutablePath + ".old"); }
            catch (Exception) { }

            bool created;
            // Passing true requests initial ownership, and created comes back false when another
            // process already made this name. The using block keeps the mutex held until Run
            // returns.
            using (var mutex = new Mutex(true, "rac1-native-launcher", out created))
            {
                if (!created)
                {
                    MessageBox.Show("The launcher is already open.", "Ratchet & Clank",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
        }
    }

    internal sealed class DiscEntry
    {
        public string Role;
        public string Path;
        public string What;
        public string Why;
    }
}
