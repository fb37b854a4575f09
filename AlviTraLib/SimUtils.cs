/*
 * Locates each supported simulator and keeps the results in static properties that other code
 * reads later, so GetFSPaths must run before IsPlatformAvailable or any path is used. Registry
 * platforms get a folder, an exists flag and the exe's file version. MSFS gets its Community
 * folder from the InstalledPackagesPath line of UserCfg.opt. XP11 and XP10 each get parallel lists
 * of install folders and versions from a list file in LocalApplicationData. Missing keys or files
 * yield "" or empty lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace AlviTraLib
{
    /// <summary>
    /// Finds the installed simulators: Prepar3D and FSX in the registry, MSFS from UserCfg.opt,
    /// X-Plane from the x-plane_install_NN.txt lists
    /// </summary>
    public static class SimUtils
    {
        public static bool MSFSAvail { get; private set; }
        public static string MSFSPath { get; private set; } = "";
        public static bool P3D5Avail { get; private set; }
        public static string P3D5Path { get; private set; } = "";
        public static string P3D5Version { get; private set; } = "";
        public static bool P3D4Avail { get; private set; }
        public static string P3D4Path { get; private set; } = "";
        public static string P3D4Version { get; private set; } = "";
        public static bool P3D3Avail { get; private set; }
        public static string P3D3Path { get; private set; } = "";
        public static string P3D3Version { get; private set; } = "";
        public static bool FSXSEAvail { get; private set; }
        public static string FSXSEPath { get; private set; } = "";
        public static string FSXSEVersion { get; private set; } = "";
        public static bool FSXAvail { get; private set; }
        public static string FSXPath { get; private set; } = "";
        public static string FSXVersion { get; private set; } = "";
        public static bool XP11Avail { get; private set; }
        public static List<string> XP11Path { get; private set; } = new List<string>();
        public static List<string> XP11Version { get; private set; } = new List<string>();
        public static bool XP10Avail { get; private set; }
        public static List<string> XP10Path { get; private set; } = new List<string>();
        public static List<string> XP10Version { get; private set; } = new List<string>();

        public static void GetFSPaths()
        {
            MSFSPath = FindMSFS();
            // Availability means the Community folder exists, not merely that the config file was
            // found.
            MSFSAvail = Directory.Exists(MSFSPath);

            (P3D5Path, P3D5Avail, P3D5Version) = FindRegistrySim(false, false, @"SOFTWARE\Lockheed Martin\Prepar3D v5", "SetupPath", "Prepar3D.exe");
            (P3D4Path, P3D4Avail, P3D4Version) = FindRegistrySim(false, false, @"SOFTWARE\Lockheed Martin\Prepar3D v4", "SetupPath", "Prepar3D.exe");
            (P3D3Path, P3D3Avail, P3D3Version) = FindRegistrySim(false, false, @"SOFTWARE\Lockheed Martin\Prepar3D v3", "SetupPath", "Prepar3D.exe");
            (FSXSEPath, FSXSEAvail, FSXSEVersion) = FindRegistrySim(true, false, @"SOFTWARE\Microsoft\Microsoft Games\Flight Simulator - Steam Edition\10.0", "AppPath", "fsx.exe");
            (FSXPath, FSXAvail, FSXVersion) = FindRegistrySim(false, true, @"SOFTWARE\Microsoft\Microsoft Games\Flight Simulator\10.0", "SetupPath", "fsx.exe");

            (XP11Path, XP11Version) = FindXPlane("x-plane_install_11.txt");
            // The XP lists are parallel: XP11Path[i] and XP11Version[i] describe the same folder.
            XP11Avail = XP11Path.Count > 0;
            (XP10Path, XP10Version) = FindXPlane("x-plane_install_10.txt");
            XP10Avail = XP10Path.Count > 0;
        }

        /// <summary>
        /// Unknown, and any value not listed, counts as unavailable.
        /// </summary>
        public static bool IsPlatformAvailable(EPlatform platform)
        {
            switch (platform)
            {
                case EPlatform.MSFS: return MSFSAvail;
                case EPlatform.P3D5: return P3D5Avail;
                case EPlatform.P3D4: return P3D4Avail;
                case EPlatform.P3D3: return P3D3Avail;
                case EPlatform.FSXSE: return FSXSEAvail;
                case EPlatform.FSX: return FSXAvail;
                case EPlatform.XP11: return XP11Avail;
                case EPlatform.XP10: return XP10Avail;
                default: return false;
            }
        }

        // the sim's folder from the registry, whether it exists, and the file version of its exe
        private static (string, bool, string) FindRegistrySim(bool currentUser, bool view32, string key, string value, string exe)
        {
            string folder = RegistryPath(currentUser, view32, key, value);
            string file = Path.Combine(folder, exe);
            // With no registry entry the folder is "", so Path.Combine gives only the exe name;
            // the "" check stops a lookup relative to the working directory. A file without
            // version info yields "".
            return (folder, Directory.Exists(folder), folder != "" && File.Exists(file) ? FileVersionInfo.GetVersionInfo(file).FileVersion ?? "" : "");
        }

        private static string RegistryPath(bool currentUser, bool view32, string key, string value)
        {
            // There is no registry off Windows, and returning "" marks the sim as absent.
            if (!OperatingSystem.IsWindows())
            {
                return "";
            }
            try
            {
                // With view32 set the 32-bit view is opened, so a key written by a 32-bit
                // installer on 64-bit Windows is found under WOW6432Node.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(currentUser ? RegistryHive.CurrentUser : RegistryHive.LocalMachine, view32 ? RegistryView.Registry32 : RegistryView.Default))
                using (RegistryKey simKey = baseKey.OpenSubKey(key))
                {
                    // A missing key and a non-string value both give "".
                    return simKey?.GetValue(value) as string ?? "";
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static string FindMSFS()
        {
            string[] cfgFiles =
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator", "UserCfg.opt")
            };
            // The first of the two candidate locations that exists wins.
            string cfgFile = cfgFiles.FirstOrDefault(File.Exists);
            if (cfgFile == null)
            {
                return "";
            }
            string line = File.ReadLines(cfgFile).Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("InstalledPackagesPath"));
            // For example, the line InstalledPackagesPath "D:\MSFS" gives D:\MSFS\Community: the
            // key name is cut off, then spaces and quotes are trimmed.
            return line == null ? "" : Path.Combine(line.Substring("InstalledPackagesPath".Length).Trim().Trim('"'), "Community");
        }

        // the install folders that exist, and the version that each one's Log.txt names
        private static (List<string>, List<string>) FindXPlane(string listFile)
        {
            List<string> paths = new List<string>();
            List<string> versions = new List<string>();
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), listFile);
            if (!File.Exists(file))
            {
                return (paths, versions);
            }
            // Blank lines and folders that no longer exist are dropped, so only existing installs
            // get an index.
            foreach (string folder in File.ReadAllLines(file).Select(l => l.Trim()).Where(Directory.Exists))
            {
                paths.Add(folder);
                // "Log.txt for X-Plane 11.55r2 ..."
                string log = Path.Combine(folder, "Log.txt");
                string[] words = File.Exists(log) ? (File.ReadLines(log).FirstOrDefault() ?? "").Split(' ') : new string[0];
                // The version is the word after the first "X-Plane", such as 11.55r2 above. A
                // missing log, an empty first line or no such word gives "".
                int at = Array.IndexOf(words, "X-Plane");
                versions.Add(at >= 0 && at + 1 < words.Length ? words[at + 1] : "");
            }
            return (paths, versions);
        }
    }
}
