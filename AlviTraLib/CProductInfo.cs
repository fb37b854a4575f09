/*
 * Describes one installed product and the update versions offered for it. LoadInstalledData runs
 * first on the product XML: it fills name, AUID, platform and installed version, and fails with
 * ErrorText set on the first missing required entry. LoadUpdateData then relies on those values
 * (AUID for note URIs, Platform and InstPath for the destination folder) to parse the server's
 * update list. It also picks the newest version the shared CConfiguration allows. UpdateVersion
 * rewrites only the version element of the product file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace AlviTraLib
{
    /// <summary>
    /// An installed product (Products\*.xml) and the versions that the update server offers for it
    /// </summary>
    public class CProductInfo
    {
        /// <summary>
        /// This is the path of the product XML, used in error text and by UpdateVersion; the parsed
        /// document is passed in separately.
        /// </summary>
        private readonly string productFile;
        private readonly CConfiguration config;

        public string ErrorText { get; private set; } = "";
        public string Productname { get; private set; } = "";
        public string AUID { get; private set; } = "";
        public EPlatform Platform { get; private set; }
        public Version CurrentVersion { get; private set; }
        public Version AvailVersion { get; private set; }
        public bool NewInstaller { get; private set; }
        public bool UseAddonXML { get; private set; }
        public string InstPath { get; private set; } = "";
        public string AddonName { get; private set; } = "";
        /// <summary>
        /// This is an index into Versions of the newest allowed release, or -1 when none qualifies.
        /// </summary>
        public int LatestVersionIndex { get; private set; } = -1;
        public List<CLiveryInfo> Liveries { get; } = new List<CLiveryInfo>();
        public List<CVersionInfo> Versions { get; } = new List<CVersionInfo>();

        public CProductInfo(string productFile, CConfiguration config)
        {
            this.productFile = productFile;
            this.config = config;
        }

        public bool LoadInstalledData(XmlDocument doc)
        {
            Productname = Entry(doc, "Name");
            AUID = Entry(doc, "AUID");
            if (Productname == "")
            {
                return Fail("Name");
            }
            if (AUID == "")
            {
                return Fail("AUID");
            }
            // Enum.TryParse is case-sensitive here and also accepts numeric strings, so "2" parses
            // to P3D5.
            if (!Enum.TryParse(Entry(doc, "Platform"), out EPlatform platform))
            {
                return Fail("Platform");
            }
            if (!Version.TryParse(Entry(doc, "Version"), out Version version))
            {
                return Fail("Version");
            }
            Platform = platform;
            CurrentVersion = version;
            // Until update data is read, available equals installed, so no update appears pending.
            AvailVersion = version;
            UseAddonXML = bool.TryParse(Entry(doc, "UseAddonXML"), out bool useAddonXML) && useAddonXML;
            InstPath = Entry(doc, "InstPath");
            Liveries.Clear();
            foreach (XmlNode livery in doc.SelectNodes("/Product/Liveries/Livery"))
            {
                Liveries.Add(new CLiveryInfo { Path = livery.InnerText.Trim() });
            }
            return true;
        }

        public bool LoadUpdateData(XmlDocument doc, string server, int xp10Index, int xp11Index)
        {
            // With UseAddonXML the base is the install path from the product file. Otherwise it is
            // the simulator folder found by SimUtils, where the index picks one of several XP11 or
            // XP10 installations and an out-of-range index gives "".
            AddonName = UseAddonXML ? InstPath : SimPath(xp10Index, xp11Index);
            Versions.Clear();
            // Any bad attribute, such as an unparsable release, an unknown action name or a
            // non-numeric wait, aborts the whole list with ErrorText set. An unreachable notes
            // file does the same. Versions may keep the entries parsed before the failure.
            try
            {
                foreach (XmlElement ve in doc.SelectNodes("/Updates/Version"))
                {
                    CVersionInfo vi = new CVersionInfo
                    {
                        Release = Version.Parse(ve.GetAttribute("release")),
                        MinVersion = ve.HasAttribute("min") ? Version.Parse(ve.GetAttribute("min")) : null,
                        DescText = ve.GetAttribute("desc"),
                        Experimental = Flag(ve, "experimental"),
                        Private = Flag(ve, "private"),
                        Obsolete = Flag(ve, "obsolete"),
                        RequireReboot = Flag(ve, "reboot"),
                        NewInstaller = Flag(ve, "newinstaller")
                    };
                    if (ve.GetAttribute("notes") != "")
                    {
                        // Notes are read from server + AUID + "/" + notes; for example, notes
                        // n.txt for AUID X reads <server>X/n.txt.
                        using (StreamReader sr = new StreamReader(CUpdaterInfo.OpenUri(server + AUID + "/" + ve.GetAttribute("notes"))))
                        {
                            vi.DispText = sr.ReadToEnd();
                        }
                    }
                    foreach (XmlElement fe in ve.SelectNodes("File"))
                    {
                        string dest = fe.GetAttribute("dest");
                        vi.Files.Add(new CFileInfo
                        {
                            Action = Enum.Parse<EFileAction>(fe.GetAttribute("action")),
                            Source = fe.GetAttribute("source"),
                            Dest = dest == "" ? AddonName : Path.Combine(AddonName, dest),
                            CustomDest = dest != "",
                            CancelOnFail = Flag(fe, "cancelonfail"),
                            ActionParams = fe.GetAttribute("params"),
                            WaitCompletion = fe.HasAttribute("wait") ? int.Parse(fe.GetAttribute("wait")) : 0
                        });
                    }
                    foreach (XmlElement fo in ve.SelectNodes("Fonts"))
                    {
                        vi.Fonts.Add(new CFontsInfo { Action = Enum.Parse<EFontsAction>(fo.GetAttribute("action")), Source = fo.GetAttribute("source") });
                    }
                    Versions.Add(vi);
                }
            }
            catch (Exception e)
            {
                ErrorText = "The update file of " + AUID + " can't be read: " + e.Message;
                return false;
            }

            // the latest version that the configuration allows, as InstallUpdate filters them
            LatestVersionIndex = -1;
            for (int i = 0; i < Versions.Count; i++)
            {
                CVersionInfo vi = Versions[i];
                // Obsolete versions are always skipped; experimental and private ones count only
                // when the matching setting is on.
                if (vi.Obsolete || (vi.Experimental && !config.Experimental) || (vi.Private && !config.Private))
                {
                    continue;
                }
                // Versions are compared by Release, not by list order: for example, allowed
                // releases 1.2, 1.5 and 1.3 give index 1.
                if (LatestVersionIndex == -1 || vi.Release > Versions[LatestVersionIndex].Release)
                {
                    LatestVersionIndex = i;
                }
            }
            AvailVersion = LatestVersionIndex == -1 ? CurrentVersion : Versions[LatestVersionIndex].Release;
            // NewInstaller reflects only the chosen version, and is false when none qualifies.
            NewInstaller = LatestVersionIndex != -1 && Versions[LatestVersionIndex].NewInstaller;
            return true;
        }

        public void UpdateVersion(Version version)
        {
            CurrentVersion = version;
            // byte for byte apart from the version: the file may hold a raw & that an XML writer would change
            string text = Encoding.Latin1.GetString(File.ReadAllBytes(productFile));
            // Only the first <Version> element is replaced, because the count of 1 leaves any
            // later match intact.
            text = new Regex("<Version>[^<]*</Version>").Replace(text, "<Version>" + version + "</Version>", 1);
            File.WriteAllBytes(productFile, Encoding.Latin1.GetBytes(text));
        }

        public string PlatformString()
        {
            switch (Platform)
            {
                case EPlatform.MSFS: return "Microsoft Flight Simulator";
                case EPlatform.P3D5: return "Prepar3D v5";
                case EPlatform.P3D4: return "Prepar3D v4";
                case EPlatform.P3D3: return "Prepar3D v3";
                case EPlatform.FSXSE: return "FSX Steam Edition";
                case EPlatform.FSX: return "FSX";
                case EPlatform.XP11: return "X-Plane 11";
                case EPlatform.XP10: return "X-Plane 10";
                default: return "Unknown";
            }
        }

        private string SimPath(int xp10Index, int xp11Index)
        {
            switch (Platform)
            {
                case EPlatform.MSFS: return SimUtils.MSFSPath;
                case EPlatform.P3D5: return SimUtils.P3D5Path;
                case EPlatform.P3D4: return SimUtils.P3D4Path;
                case EPlatform.P3D3: return SimUtils.P3D3Path;
                case EPlatform.FSXSE: return SimUtils.FSXSEPath;
                case EPlatform.FSX: return SimUtils.FSXPath;
                case EPlatform.XP11: return SimUtils.XP11Path.ElementAtOrDefault(xp11Index) ?? "";
                case EPlatform.XP10: return SimUtils.XP10Path.ElementAtOrDefault(xp10Index) ?? "";
                default: return "";
            }
        }

        private bool Fail(string entry)
        {
            ErrorText = string.Format("The product file {0} has no valid <{1}> entry", productFile, entry);
            return false;
        }

        private static string Entry(XmlDocument doc, string name)
        {
            // A missing element gives "", the same as an empty one, and the required-entry checks
            // treat both as absent.
            return doc.SelectSingleNode("/Product/" + name)?.InnerText.Trim() ?? "";
        }

        private static bool Flag(XmlElement e, string name)
        {
            // Absent or unparsable attributes count as false.
            return bool.TryParse(e.GetAttribute(name), out bool b) && b;
        }
    }
}
