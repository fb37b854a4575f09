/*
 * Loads and saves two user settings as a small XML file under the Personal folder. LoadConfig
 * resets both to false first, so a missing file, or a missing or unparsable element, leaves them
 * false. SaveConfig creates the folder and rewrites the whole file.
 */
using System;
using System.IO;
using System.Xml.Linq;

namespace AlviTraLib
{
    /// <summary>
    /// The settings in Documents\Telrebex\AlviTra\AlviTra.cfg
    /// </summary>
    public class CConfiguration
    {
        public bool Experimental { get; set; }
        public bool UseEUServer { get; set; }
        // set by the program from AlviTra.prv, never saved
        public bool Private { get; set; }

        private static string ConfigFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Telrebex", "AlviTra", "AlviTra.cfg"); }
        }

        public bool LoadConfig()
        {
            Experimental = false;
            UseEUServer = false;
            if (!File.Exists(ConfigFile))
            {
                // A missing file is not an error: the defaults stand and true is returned.
                return true;
            }
            try
            {
                XElement cfg = XElement.Load(ConfigFile);
                Experimental = bool.TryParse((string)cfg.Element("Experimental"), out bool experimental) && experimental;
                UseEUServer = bool.TryParse((string)cfg.Element("UseEUServer"), out bool useEUServer) && useEUServer;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool SaveConfig()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
                // The root element name is not checked on load; only the two child element names
                // must match.
                new XElement("Configuration", new XElement("Experimental", Experimental), new XElement("UseEUServer", UseEUServer)).Save(ConfigFile);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
