/*
 * Small helpers shared by the windows: error message boxes, a platform test and a temp file name.
 */
using System;
using System.IO;
using System.Windows;

using AlviTraLib;

namespace AlviTra
{
    public static class UpdaterUtils
    {
        public static void ShowError(string text)
        {
            MessageBox.Show(text, "AlviTra", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void ShowError(string text, Exception e)
        {
            ShowError(text + Environment.NewLine + Environment.NewLine + e.Message);
        }

        public static bool IsP3DorFSX(EPlatform platform)
        {
            // MSFS, XP11, XP10 and Unknown all give false.
            return platform == EPlatform.P3D5 || platform == EPlatform.P3D4 || platform == EPlatform.P3D3 ||
                   platform == EPlatform.FSXSE || platform == EPlatform.FSX;
        }

        public static string GetTempFile()
        {
            // Path.GetTempFileName creates an empty file on disk, so the caller must delete it.
            return Path.GetTempFileName();
        }
    }
}
