using System;
using System.Collections.Generic;

namespace AlviTraLib
{
    public enum EPlatform { Unknown, MSFS, P3D5, P3D4, P3D3, FSXSE, FSX, XP11, XP10 }

    public enum EFileAction { Add, Remove, RemoveFolder, Execute }

    public enum EFontsAction { Install }

    /// <summary>
    /// One version that the update server offers for a product
    /// </summary>
    public class CVersionInfo
    {
        public Version Release { get; set; }
        public Version MinVersion { get; set; }
        public string DescText { get; set; } = "";
        public string DispText { get; set; } = "";
        public bool Experimental { get; set; }
        public bool Private { get; set; }
        public bool Obsolete { get; set; }
        public bool RequireReboot { get; set; }
        public bool NewInstaller { get; set; }
        public List<CFileInfo> Files { get; } = new List<CFileInfo>();
        public List<CFontsInfo> Fonts { get; } = new List<CFontsInfo>();
    }

    /// <summary>
    /// One file action of a version
    /// </summary>
    public class CFileInfo
    {
        public EFileAction Action { get; set; }
        public string Source { get; set; } = "";
        public string Dest { get; set; } = "";
        public bool CustomDest { get; set; }
        public bool CancelOnFail { get; set; }
        public string ActionParams { get; set; } = "";
        public int WaitCompletion { get; set; }
    }

    /// <summary>
    /// One fonts archive of a version
    /// </summary>
    public class CFontsInfo
    {
        public EFontsAction Action { get; set; }
        public string Source { get; set; } = "";
    }

    /// <summary>
    /// A livery folder whose aircraft.cfg entries are kept across an update
    /// </summary>
    public class CLiveryInfo
    {
        public string Path { get; set; } = "";
        public string TempFile { get; set; } = "";
    }
}
