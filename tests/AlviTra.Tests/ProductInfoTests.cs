/*
 * Checks CProductInfo against a product file written into a TempHome and an update list served
 * from a file URI. Load reads the installed product first and then that product's alvitra.xml from
 * the server. The tests assert which release is offered, how file targets resolve against the
 * chosen sim folder, how bad input is reported and how UpdateVersion rewrites the product file.
 * Each test works inside a TempHome, so the environment variables and the written files are undone
 * at the end.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using AlviTraLib;

namespace AlviTra.Tests
{
    /// <summary>
    /// Joins the Environment collection, which runs apart from other collections, because TempHome
    /// and SimUtils.GetFSPaths act on process-wide environment variables and static SimUtils state.
    /// </summary>
    [Collection("Environment")]
    public class ProductInfoTests
    {
        /// <summary>
        /// Starts with U+FEFF, which File.WriteAllText stores as the UTF-8 byte order mark, and
        /// holds a bare '&amp;' that is not well-formed XML, so reading it needs both handled.
        /// </summary>
        private const string Product =
            "\uFEFF<Product><Name>Sample Jet</Name><AUID>SAMPLEJET_XP11</AUID><Platform>XP11</Platform><Version>1.0.0.0</Version>" +
            "<Private>Tom & Jerry</Private></Product>";

        private const string Updates =
            "<Updates>" +
            "<Version release='1.0.1.0' min='1.0.0.0' desc='SP1' notes='sp1.txt'>" +
            "<File action='Add' source='sp1.zip' dest='Aircraft' cancelonfail='true'/>" +
            "<File action='Execute' source='Tools\\fix.exe' params='/silent' wait='30'/>" +
            "<Fonts action='Install' source='fonts.zip'/></Version>" +
            "<Version release='1.0.4.0' obsolete='true'/>" +
            "<Version release='1.0.2.0' experimental='true' newinstaller='true'/>" +
            "<Version release='1.0.3.0' private='true'/>" +
            "</Updates>";

        // as GetProductList reads a product file and its update file
        private static CProductInfo Load(string productFile, string server, CConfiguration config, int xp11Index = 0)
        {
            XmlDocument doc = new XmlDocument();
            // ReadAllText drops the leading byte order mark, and '&' is escaped so that LoadXml
            // accepts the bare ampersand in the product file.
            doc.LoadXml(File.ReadAllText(productFile).Replace("&", "&amp;"));
            CProductInfo pi = new CProductInfo(productFile, config);
            Assert.True(pi.LoadInstalledData(doc), pi.ErrorText);
            // The server URI ends in '/', so appending the AUID and file name gives the product's
            // list, e.g. .../server/SAMPLEJET_XP11/alvitra.xml.
            doc.Load(server + pi.AUID + "/alvitra.xml");
            // LoadInstalledData has to run first because AUID comes from it; xp11Index picks which
            // detected XP11 install the file targets resolve against.
            Assert.True(pi.LoadUpdateData(doc, server, 0, xp11Index), pi.ErrorText);
            return pi;
        }

        /// <summary>
        /// Writes the update list and its notes file sp1.txt into server/SAMPLEJET_XP11, the folder
        /// Load fetches from, and returns the server folder as a file URI with a trailing slash.
        /// </summary>
        private static string MakeServer(TempHome home, string updates)
        {
            string dir = home.Folder("server", "SAMPLEJET_XP11");
            File.WriteAllText(Path.Combine(dir, "alvitra.xml"), updates);
            File.WriteAllText(Path.Combine(dir, "sp1.txt"), "Service pack 1");
            return new Uri(home.Folder("server")).AbsoluteUri + "/";
        }

        [Theory]
        [InlineData(false, false, "1.0.1.0", false)]
        [InlineData(true, false, "1.0.2.0", true)]
        [InlineData(true, true, "1.0.3.0", false)]
        public void SettingsDecideTheLatestVersion(bool experimental, bool privateUpdates, string latest, bool newInstaller)
        {
            using (TempHome home = new TempHome())
            {
                string productFile = Path.Combine(home.Root, "product.xml");
                File.WriteAllText(productFile, Product);
                CConfiguration config = new CConfiguration { Experimental = experimental, Private = privateUpdates };

                CProductInfo pi = Load(productFile, MakeServer(home, Updates), config);

                Assert.Equal(new Version(latest), pi.Versions[pi.LatestVersionIndex].Release);
                Assert.Equal(new Version(latest), pi.AvailVersion);
                Assert.Equal(newInstaller, pi.NewInstaller);
                Assert.Equal("X-Plane 11", pi.PlatformString());
            }
        }

        [Fact]
        public void NothingAllowedLeavesTheInstalledVersion()
        {
            using (TempHome home = new TempHome())
            {
                string productFile = Path.Combine(home.Root, "product.xml");
                File.WriteAllText(productFile, Product);

                // The only release is private, and a default configuration does not allow private
                // releases.
                CProductInfo pi = Load(productFile, MakeServer(home, "<Updates><Version release='2.0.0.0' private='true'/></Updates>"), new CConfiguration());

                // -1 means no release qualifies, and AvailVersion then falls back to the installed
                // version.
                Assert.Equal(-1, pi.LatestVersionIndex);
                Assert.Equal(pi.CurrentVersion, pi.AvailVersion);
            }
        }

        [Fact]
        public void FilesResolveFromTheSimFolder()
        {
            using (TempHome home = new TempHome())
            {
                string xp1 = home.Folder("X-Plane 11 A");
                string xp2 = home.Folder("X-Plane 11 B");
                // Two install folders go into the install list under LocalApplicationData;
                // GetFSPaths has to run after this write to pick them up.
                File.WriteAllLines(Path.Combine(home.LocalAppData, "x-plane_install_11.txt"), new[] { xp1, xp2 });
                SimUtils.GetFSPaths();
                string productFile = Path.Combine(home.Root, "product.xml");
                File.WriteAllText(productFile, Product);

                // Index 1 selects the second listed folder, xp2.
                CProductInfo pi = Load(productFile, MakeServer(home, Updates), new CConfiguration(), 1);

                CVersionInfo vi = pi.Versions[0];
                Assert.Equal(xp2, pi.AddonName);
                Assert.Equal(new Version(1, 0, 0, 0), vi.MinVersion);
                Assert.Equal("Service pack 1", vi.DispText);
                Assert.Equal(EFileAction.Add, vi.Files[0].Action);
                // A dest attribute is combined with the sim folder and marks the file CustomDest;
                // without dest, as in Files[1], the sim folder itself is the target.
                Assert.Equal(Path.Combine(xp2, "Aircraft"), vi.Files[0].Dest);
                Assert.True(vi.Files[0].CustomDest);
                Assert.True(vi.Files[0].CancelOnFail);
                Assert.Equal(xp2, vi.Files[1].Dest);
                Assert.False(vi.Files[1].CustomDest);
                Assert.Equal("/silent", vi.Files[1].ActionParams);
                Assert.Equal(30, vi.Files[1].WaitCompletion);
                Assert.Equal("fonts.zip", vi.Fonts[0].Source);
                // A Version element without a min attribute leaves MinVersion null rather than a
                // default version.
                Assert.Null(pi.Versions[1].MinVersion);
            }
        }

        [Fact]
        public void UnreadableFilesGiveFalseAndErrorText()
        {
            using (TempHome home = new TempHome())
            {
                XmlDocument doc = new XmlDocument();
                // There is no Version element, so LoadInstalledData fails, yet the name read
                // before the failure is kept.
                doc.LoadXml("<Product><Name>Sample Jet</Name><AUID>SAMPLEJET_XP11</AUID><Platform>XP11</Platform></Product>");
                CProductInfo pi = new CProductInfo("product.xml", new CConfiguration());
                Assert.False(pi.LoadInstalledData(doc));
                Assert.Equal("Sample Jet", pi.Productname);
                Assert.Contains("Version", pi.ErrorText);

                string server = MakeServer(home, "<Updates><Version release='one'/></Updates>");
                // Substring(1) drops the leading U+FEFF so that the string handed to LoadXml
                // starts at the root element.
                doc.LoadXml(Product.Substring(1).Replace("&", "&amp;"));
                pi = new CProductInfo("product.xml", new CConfiguration());
                Assert.True(pi.LoadInstalledData(doc));
                doc.Load(server + "SAMPLEJET_XP11/alvitra.xml");
                // 'one' is not a parsable release number, so loading the update list fails with a
                // non-empty ErrorText.
                Assert.False(pi.LoadUpdateData(doc, server, 0, 0));
                Assert.NotEqual("", pi.ErrorText);
            }
        }

        [Fact]
        public void UpdateVersionRewritesOnlyTheVersion()
        {
            using (TempHome home = new TempHome())
            {
                string productFile = Path.Combine(home.Root, "product.xml");
                // The é puts a multibyte UTF-8 character in the file, so a rewrite in another
                // encoding would change bytes beyond the version.
                File.WriteAllText(productFile, Product.Replace("Sample Jet", "Sample Jet é"));
                byte[] before = File.ReadAllBytes(productFile);
                CProductInfo pi = Load(productFile, MakeServer(home, Updates), new CConfiguration());

                pi.UpdateVersion(new Version(1, 0, 1, 0));

                Assert.Equal(new Version(1, 0, 1, 0), pi.CurrentVersion);
                // Latin1 maps each byte to exactly one char, so this compares the files byte for
                // byte: the mark, the bare '&' and the é must survive, and only the version text
                // may change.
                Assert.Equal(Encoding.Latin1.GetString(before).Replace("<Version>1.0.0.0<", "<Version>1.0.1.0<"),
                             Encoding.Latin1.GetString(File.ReadAllBytes(productFile)));
            }
        }
    }
}
