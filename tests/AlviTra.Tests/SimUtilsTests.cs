/*
 * Builds fake sim installs inside a TempHome and checks that SimUtils.GetFSPaths reads them into
 * its static XP11 and MSFS values.
 */
using System.IO;
using AlviTraLib;

namespace AlviTra.Tests
{
    [Collection("Environment")]
    public class SimUtilsTests
    {
        [Fact]
        public void FindsTheInstalledSims()
        {
            using (TempHome home = new TempHome())
            {
                string xp1 = home.Folder("XP11 one");
                string xp2 = home.Folder("XP11 two");
                // Only the second install has a log, and its expected version 11.55r2 comes from
                // the first line.
                File.WriteAllText(Path.Combine(xp2, "Log.txt"), "Log.txt for X-Plane 11.55r2 (build 115552 64-bit)\nmore");
                // The middle entry names a folder that does not exist and is expected to be
                // dropped, leaving two paths.
                File.WriteAllLines(Path.Combine(home.LocalAppData, "x-plane_install_11.txt"), new[] { xp1, Path.Combine(home.Root, "gone"), xp2 });
                string packages = home.Folder("MSFS Packages");
                home.Folder("MSFS Packages", "Community");
                string cfgDir = home.Folder("config", "Microsoft Flight Simulator");
                // InstalledPackagesPath is quoted, and the expected MSFSPath is its Community
                // subfolder.
                File.WriteAllLines(Path.Combine(cfgDir, "UserCfg.opt"), new[] { "Version 66", "InstalledPackagesPath \"" + packages + "\"" });

                SimUtils.GetFSPaths();

                Assert.Equal(new[] { xp1, xp2 }, SimUtils.XP11Path);
                // An install without Log.txt gets an empty version, which keeps both arrays
                // aligned by index.
                Assert.Equal(new[] { "", "11.55r2" }, SimUtils.XP11Version);
                Assert.Equal(Path.Combine(packages, "Community"), SimUtils.MSFSPath);
                Assert.True(SimUtils.IsPlatformAvailable(EPlatform.XP11));
                Assert.True(SimUtils.IsPlatformAvailable(EPlatform.MSFS));
                // Nothing is set up for XP10 or P3D5, so both report unavailable.
                Assert.False(SimUtils.IsPlatformAvailable(EPlatform.XP10));
                Assert.False(SimUtils.IsPlatformAvailable(EPlatform.P3D5));
            }
        }
    }
}
