/*
 * Fails when XAML or code-behind under src uses a string key that a resource dictionary lacks, or
 * when a translation's {n} placeholders differ from those in the English text.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace AlviTra.Tests
{
    public class ResourceTests
    {
        /// <summary>
        /// CallerFilePath gives this source file's build-time path; going two folders up from its
        /// directory reaches the level that holds src.
        /// </summary>
        private static string Src([System.Runtime.CompilerServices.CallerFilePath] string here = "")
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "..", "..", "src"));
        }

        // a key missing from a dictionary shows a message box at run time
        [Theory]
        [InlineData("StringResources.xaml")]
        [InlineData("StringResources.de-DE.xaml")]
        [InlineData("StringResources.fr-FR.xaml")]
        [InlineData("StringResources.es-ES.xaml")]
        public void EveryKeyIsInTheDictionary(string dictionary)
        {
            // The '*.xaml*' pattern also matches .xaml.cs code-behind, which is where the
            // _res("Key") calls appear.
            string code = string.Join("\n", Directory.GetFiles(Src(), "*.xaml*").Select(File.ReadAllText));
            // Only one of the two groups matches per hit and the other is empty, so concatenating
            // them yields the key.
            var used = Regex.Matches(code, @"_res\(""(\w+)""\)|DynamicResource (\w+)").Select(m => m.Groups[1].Value + m.Groups[2].Value).Distinct();
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            var texts = XDocument.Load(Path.Combine(Src(), "Resources", dictionary)).Root.Elements()
                                 .ToDictionary(e => (string)e.Attribute(x + "Key"), e => e.Value);
            var english = XDocument.Load(Path.Combine(Src(), "Resources", "StringResources.xaml")).Root.Elements()
                                   .ToDictionary(e => (string)e.Attribute(x + "Key"), e => e.Value);

            Assert.Empty(used.Where(k => !texts.ContainsKey(k)));
            foreach (var text in texts)
            {
                // Placeholders are sorted, so a translation may reorder them: '{1} of {0}' and
                // '{0} ... {1}' both give {0},{1}; a key that is absent from English throws here.
                Assert.Equal(Regex.Matches(english[text.Key], @"\{\d\}").Select(m => m.Value).OrderBy(p => p),
                             Regex.Matches(text.Value, @"\{\d\}").Select(m => m.Value).OrderBy(p => p));
            }
        }
    }
}
