/*
 * Runs a save-and-restore round trip in a temp folder. Three livery sections are saved, then the
 * file is replaced by an update that keeps only the first title. The restore must keep the
 * update's lines first and append the two lost sections as [fltsim.1] and [fltsim.2].
 */
using System.IO;
using System.Linq;
using AircraftCfgLib;

namespace AlviTra.Tests
{
    public class AircraftConfigTests
    {
        [Fact]
        public void LiveriesSurviveAnUpdate()
        {
            string dir = Directory.CreateTempSubdirectory("alvitra").FullName;
            string cfg = Path.Combine(dir, "aircraft.cfg");
            string backup = Path.Combine(dir, "backup.tmp");
            File.WriteAllLines(cfg, new[]
            {
                "[fltsim.0]", "title=Jet House", "texture=house", "",
                "[fltsim.1]", "title=Jet Red", "texture=red", "",
                "[fltsim.2]", "title=Jet Blue", "texture=blue", "",
                "[General]", "atc_type=JET"
            });
            Assert.True(AircraftConfig.SaveLiveries(cfg, backup));

            string[] update = { "[fltsim.0]", "title=Jet House", "texture=house2", "", "[General]", "atc_type=JET2" };
            File.WriteAllLines(cfg, update);
            Assert.True(AircraftConfig.RestoreLiveries(cfg, backup));

            string[] lines = File.ReadAllLines(cfg);
            Assert.Equal(update, lines.Take(update.Length));
            Assert.Equal(new[] { "[fltsim.0]", "[fltsim.1]", "[fltsim.2]" }, lines.Where(l => l.StartsWith("[fltsim.")));
            Assert.Equal(new[] { "title=Jet House", "title=Jet Red", "title=Jet Blue" }, lines.Where(l => l.StartsWith("title=")));
            Assert.Contains("texture=blue", lines);
            // The old [General] line must not come back, since only fltsim sections are saved.
            Assert.DoesNotContain("atc_type=JET", lines);

            // A missing source file makes SaveLiveries return false instead of throwing.
            Assert.False(AircraftConfig.SaveLiveries(Path.Combine(dir, "missing.cfg"), backup));
            Directory.Delete(dir, true);
        }
    }
}
