/*
 * Exercises CConfiguration saving and loading inside a TempHome, the Encrypt and Decrypt string
 * extensions with matching and different keys, and CUpdaterInfo reading an updater version from a
 * file-URI server folder.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using AlviTraLib;

namespace AlviTra.Tests
{
    [Collection("Environment")]
    public class SettingsTests
    {
        [Fact]
        public void SettingsAreSavedAndLoadedBack()
        {
            using (TempHome home = new TempHome())
            {
                CConfiguration config = new CConfiguration();
                // A fresh TempHome has no saved file, and loading still succeeds with both flags
                // off.
                Assert.True(config.LoadConfig());
                Assert.False(config.Experimental);
                Assert.False(config.UseEUServer);

                config.Experimental = true;
                config.UseEUServer = true;
                config.Private = true;
                Assert.True(config.SaveConfig());

                CConfiguration loaded = new CConfiguration();
                Assert.True(loaded.LoadConfig());
                Assert.True(loaded.Experimental);
                Assert.True(loaded.UseEUServer);
                // Private is set before saving but comes back false, so it is not kept across a
                // save and load.
                Assert.False(loaded.Private);

                // The file sits in AlviTraDir under the temp Documents folder; an unclosed root
                // element makes the load fail.
                File.WriteAllText(Path.Combine(home.AlviTraDir, "AlviTra.cfg"), "<Configuration>");
                Assert.False(loaded.LoadConfig());
            }
        }

        [Fact]
        public void TextIsDecryptedOnlyWithItsKey()
        {
            string cipher = "http://localhost:8080/".Encrypt("URI_KEY_EU_PLACEHOLDER");

            Assert.Equal("http://localhost:8080/", cipher.Decrypt("URI_KEY_EU_PLACEHOLDER"));
            // With the wrong key, Decrypt may either throw CryptographicException or return other
            // text; both pass, but returning the plain text fails.
            Exception e = Record.Exception(() => Assert.NotEqual("http://localhost:8080/", cipher.Decrypt("URI_KEY_WORLD_PLACEHOLDER")));
            Assert.True(e == null || e is CryptographicException);
            // Text that was never encrypted must not decrypt.
            Assert.ThrowsAny<Exception>(() => "-noupdater".Decrypt("ARGS_KEY_PLACEHOLDER"));
        }

        [Fact]
        public void UpdaterReadsTheServersVersion()
        {
            using (TempHome home = new TempHome())
            {
                string server = new Uri(home.Root).AbsoluteUri + "/";
                CUpdaterInfo updater = new CUpdaterInfo();
                Assert.True(updater.GetInstalledVersion(), updater.ErrorText);

                // The server folder has no alvitra.xml yet, and the error text names the missing
                // file.
                Assert.False(updater.GetAvailableVersion(server));
                Assert.Contains("alvitra.xml", updater.ErrorText);

                File.WriteAllText(Path.Combine(home.Root, "alvitra.xml"), "<Updater><Version>0.0.0.1</Version><Setup>AlviTraSetup.exe</Setup></Updater>");
                Assert.True(updater.GetAvailableVersion(server), updater.ErrorText);
                Assert.Equal(new Version(0, 0, 0, 1), updater.AvailableVersion);
                // No AlviTraSetup.exe is placed in the server folder, and the updater update is
                // expected to fail.
                Assert.False(updater.UpdateUpdater(server));
            }
        }
    }
}
