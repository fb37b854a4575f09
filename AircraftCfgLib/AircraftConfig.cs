/*
 * Carries the [fltsim.N] livery sections of a config file across an update that overwrites it.
 * SaveLiveries copies each such section, header included, to a backup file. After the new file is
 * in place, RestoreLiveries appends only the backed-up sections whose title the new file lacks,
 * renumbered after its highest index. Both read and write Latin1, so non-ASCII bytes pass through
 * unchanged, and both report I/O or parse failures as false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace AircraftCfgLib
{
    /// <summary>
    /// Keeps the livery sections [fltsim.N] of an aircraft.cfg across an update that replaces the file
    /// </summary>
    public static class AircraftConfig
    {
        /// <summary>
        /// Group 1 holds the digits of N, which RestoreLiveries parses to find the highest index.
        /// </summary>
        private static readonly Regex FltsimHeader = new Regex(@"^\s*\[fltsim\.(\d+)\]", RegexOptions.IgnoreCase);
        private static readonly Regex Title = new Regex(@"^\s*title\s*=(.*)$", RegexOptions.IgnoreCase);

        // writes every [fltsim.N] section of cfgFile to backupFile
        public static bool SaveLiveries(string cfgFile, string backupFile)
        {
            try
            {
                List<string> lines = ReadSections(File.ReadAllLines(cfgFile, Encoding.Latin1)).SelectMany(s => s).ToList();
                File.WriteAllLines(backupFile, lines, Encoding.Latin1);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // appends each saved section whose title is not in cfgFile any more, numbered on from its highest index
        public static bool RestoreLiveries(string cfgFile, string backupFile)
        {
            try
            {
                List<string> cfg = File.ReadAllLines(cfgFile, Encoding.Latin1).ToList();
                List<List<string>> current = ReadSections(cfg);
                HashSet<string> titles = new HashSet<string>(current.Select(GetTitle), StringComparer.OrdinalIgnoreCase);
                // This is the highest N in the new file, or -1 when it has none, so the first
                // restored section becomes [fltsim.0]. For example, with only [fltsim.0] present,
                // two restored sections become [fltsim.1] and [fltsim.2].
                int index = current.Select(s => int.Parse(FltsimHeader.Match(s[0]).Groups[1].Value)).DefaultIfEmpty(-1).Max();

                foreach (List<string> section in ReadSections(File.ReadAllLines(backupFile, Encoding.Latin1)))
                {
                    if (titles.Contains(GetTitle(section)))
                    {
                        continue;
                    }
                    index++;
                    cfg.Add("[fltsim." + index + "]");
                    // The old header is dropped in favour of the one added above, and the body
                    // lines are copied as saved.
                    cfg.AddRange(section.Skip(1));
                }
                File.WriteAllLines(cfgFile, cfg, Encoding.Latin1);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // each [fltsim.N] section: its header and the lines up to the next section
        private static List<List<string>> ReadSections(IEnumerable<string> lines)
        {
            List<List<string>> sections = new List<List<string>>();
            List<string> section = null;
            foreach (string line in lines)
            {
                // Any bracketed line ends the current section, so a non-fltsim section such as
                // [General] is left out.
                if (line.TrimStart().StartsWith("["))
                {
                    section = FltsimHeader.IsMatch(line) ? new List<string>() : null;
                    if (section != null)
                    {
                        sections.Add(section);
                    }
                }
                section?.Add(line);
            }
            return sections;
        }

        private static string GetTitle(List<string> section)
        {
            // The first title= line wins, trimmed. A section without one gets "", so untitled
            // sections all match one another.
            return section.Select(l => Title.Match(l)).Where(m => m.Success).Select(m => m.Groups[1].Value.Trim()).FirstOrDefault() ?? "";
        }
    }
}
