// Stand-in for the FontReg tool that AlviTra runs as "FontReg.exe /copy" in a folder of unpacked fonts:
// copies each .ttf, .otf and .fon of the current folder into the user's font folder
// (LocalApplicationData\Microsoft\Windows\Fonts) and registers it under
// HKCU\Software\Microsoft\Windows NT\CurrentVersion\Fonts.
using System;
using System.IO;
using Microsoft.Win32;

namespace FontReg
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string fontFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
            Directory.CreateDirectory(fontFolder);
            using (RegistryKey fonts = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Fonts"))
            {
                foreach (string file in Directory.GetFiles(Environment.CurrentDirectory))
                {
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext != ".ttf" && ext != ".otf" && ext != ".fon")
                    {
                        continue;
                    }
                    string target = Path.Combine(fontFolder, Path.GetFileName(file));
                    File.Copy(file, target, true);
                    fonts.SetValue(Path.GetFileNameWithoutExtension(file) + (ext == ".fon" ? "" : " (TrueType)"), target);
                    Console.WriteLine("Installed " + Path.GetFileName(file));
                }
            }
            return 0;
        }
    }
}
