/*
 * Checks for and starts an update of the program itself. GetInstalledVersion reads the entry
 * assembly's version, and GetAvailableVersion reads the version and setup name from the server's
 * alvitra.xml. UpdateUpdater needs both; it downloads the setup to a fresh temp folder and
 * launches it only when the available version is strictly newer. OpenUri is also used by
 * CProductInfo to read release notes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml;

namespace AlviTraLib
{
    /// <summary>
    /// The program's own update: server + "alvitra.xml" names the available version and its setup
    /// </summary>
    public class CUpdaterInfo
    {
        public Version InstalledVersion { get; private set; }
        public Version AvailableVersion { get; private set; }
        public string SetupFile { get; private set; } = "";
        public string ErrorText { get; private set; } = "";

        public bool GetInstalledVersion()
        {
            InstalledVersion = Assembly.GetEntryAssembly()?.GetName().Version;
            if (InstalledVersion == null)
            {
                ErrorText = "The installed version of AlviTra can't be read";
                return false;
            }
            return true;
        }

        public bool GetAvailableVersion(string server)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(server + "alvitra.xml");
                // A missing Version or Setup node makes SelectSingleNode return null, and the
                // resulting exception lands in the catch with ErrorText set.
                AvailableVersion = Version.Parse(doc.SelectSingleNode("/Updater/Version").InnerText);
                SetupFile = doc.SelectSingleNode("/Updater/Setup").InnerText.Trim();
                return true;
            }
            catch (Exception e)
            {
                ErrorText = "The available version of AlviTra can't be read from " + server + "alvitra.xml: " + e.Message;
                return false;
            }
        }

        // true when a newer setup was started and the program is to exit
        public bool UpdateUpdater(string server)
        {
            // A null AvailableVersion compares as not greater, so an unread server version also
            // returns false.
            if (InstalledVersion == null || !(AvailableVersion > InstalledVersion))
            {
                return false;
            }
            try
            {
                // A random subfolder lets the setup keep its own file name without clashing with
                // earlier downloads.
                string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                Directory.CreateDirectory(folder);
                string setup = Path.Combine(folder, Path.GetFileName(SetupFile));
                using (Stream source = OpenUri(server + SetupFile))
                using (FileStream target = File.Create(setup))
                {
                    source.CopyTo(target);
                }
                Process.Start(new ProcessStartInfo(setup) { UseShellExecute = true });
                return true;
            }
            catch (Exception e)
            {
                ErrorText = "The update of AlviTra failed: " + e.Message;
                return false;
            }
        }

        // reads an http:// or file:// URI
        internal static Stream OpenUri(string uri)
        {
            // XmlUrlResolver serves both the http and file schemes and returns a Stream that the
            // caller must dispose.
            return (Stream)new XmlUrlResolver().GetEntity(new Uri(uri), null, typeof(Stream));
        }
    }
}
