/*
 * Runs TAUNT.exe under mono as a separate process against a fresh temporary copy of the sample
 * data, then checks the log text and the files written into the map folder. xUnit builds a new
 * instance for each test, so the constructor copies the data into that test's own folder and
 * points the map and icon folder settings at it, and Dispose deletes the folder. Tests change
 * settings or centers.txt first, then call Run, which saves the edited settings, starts the
 * program and returns the fresh log. Image, Colors and Centers read the generated PNGs and the
 * center coordinates back for the assertions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace TAUNT.Tests
{
    /// <summary>
    /// Runs TAUNT.exe as a user does, on a copy of the sample in tests/data. All tests that read
    /// log.txt (written beside TAUNT.exe) stay in this class, so they never run at the same time.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Trimming a trailing '/' and then adding one leaves exactly one slash at the end, because
        /// every path below is built by plain string concatenation.
        /// </summary>
        private static readonly string exe_folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
        /// <summary>
        /// The GUID gives each test instance its own folder, so one test's output never appears in
        /// another test's checks.
        /// </summary>
        private readonly string work = Path.Combine(Path.GetTempPath(), "taunt-" + Guid.NewGuid());
        private readonly string map;
        private readonly XmlDocument settings = new XmlDocument();

        public ProgramTests()
        {
            map = work + "/map";
            // Copying the whole data tree lets tests delete or rewrite centers.txt freely; the
            // original beside the exe stays intact and is copied back from there later.
            CopyFolder(exe_folder + "data", work);
            settings.Load(work + "/sample.tauntcfg");
            // Both settings become absolute paths into the work folder, so the program reads and
            // writes only the copy.
            Setting("map folder").Value = map;
            Setting("resource icon folder").Value = work + "/icons";
        }

        public void Dispose()
        {
            // The recursive delete also removes everything TAUNT wrote into the map folder.
            Directory.Delete(work, true);
        }

        private static void CopyFolder(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
                File.Copy(file, target + "/" + Path.GetFileName(file));
            foreach (string folder in Directory.GetDirectories(source))
                CopyFolder(folder, target + "/" + Path.GetFileName(folder));
        }

        /// <summary>
        /// The XPath matches the first cfg element anywhere with this key and returns its value
        /// attribute; setting .Value edits the in-memory document that Run saves.
        /// </summary>
        private XmlAttribute Setting(string key)
        {
            return settings.SelectSingleNode("//cfg[@key='" + key + "']").Attributes["value"];
        }

        /// <summary>Saves the settings, runs TAUNT.exe on them and returns log.txt.</summary>
        private string Run()
        {
            // The settings go to a separate file, so sample.tauntcfg stays as it was loaded.
            settings.Save(work + "/test.tauntcfg");
            // The old log is deleted first, so a run that writes no log makes ReadAllText throw
            // instead of returning the previous run's text.
            File.Delete(exe_folder + "log.txt");
            // Both paths are quoted so that folders containing spaces still reach mono as single
            // arguments.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe_folder + "TAUNT.exe\" \"" + work + "/test.tauntcfg\"");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process taunt = Process.Start(start))
            {
                // Standard output is drained before WaitForExit; otherwise a full pipe buffer
                // could block the child while the test waits for it forever.
                taunt.StandardOutput.ReadToEnd();
                taunt.WaitForExit();
            }
            return File.ReadAllText(exe_folder + "log.txt");
        }

        private Bitmap Image(string name)
        {
            // The name may include a subfolder: "territoryNames/Gamma" opens
            // map/territoryNames/Gamma.png.
            return new Bitmap(map + "/" + name + ".png");
        }

        /// <summary>The distinct fully opaque colors of an image.</summary>
        public static HashSet<int> Colors(Bitmap image)
        {
            // Only pixels with alpha 255 count, so transparent background and partly transparent
            // edge pixels are skipped. Colors are stored as ToArgb ints because Color equality
            // also compares names, and Color.Red would not equal a pixel read back from an image.
            HashSet<int> colors = new HashSet<int>();
            for (int x = 0; x < image.Width; x++)
                for (int y = 0; y < image.Height; y++)
                    if (image.GetPixel(x, y).A == 255)
                        colors.Add(image.GetPixel(x, y).ToArgb());
            return colors;
        }

        private static IEnumerable<string[]> Centers(string map_folder)
        {
            // Splitting on "  (", "," and ")" turns "Alpha  (5,5)" into ["Alpha", "5", "5"]: the
            // name, then x, then y.
            return File.ReadAllLines(map_folder + "/centers.txt").Select(line => line.Split(new string[] { "  (", ",", ")" }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void TerritoryNameImagesUseTheirFontDisplayNameAndIconRow()
        {
            Assert.EndsWith("Completed Successfully." + Environment.NewLine, Run());

            // Each territory listed in centers.txt must get an image named after it.
            foreach (string[] center in Centers(map))
                Assert.True(File.Exists(map + "/territoryNames/" + center[0] + ".png"), center[0]);
            // The colors checked here come from the fonts the sample config gives these
            // territories; Alpha is expected to show black where Gamma must not.
            Assert.Contains(Color.Red.ToArgb(), Colors(Image("territoryNames/Gamma")));
            Assert.DoesNotContain(Color.Black.ToArgb(), Colors(Image("territoryNames/Gamma")));
            Assert.Contains(Color.Blue.ToArgb(), Colors(Image("territoryNames/Sea Zone")));
            // An apostrophe in a territory's name is matched like any other character.
            Assert.Contains(Color.Gray.ToArgb(), Colors(Image("territoryNames/Giant's Mountain")));
            Assert.Contains(Color.Black.ToArgb(), Colors(Image("territoryNames/Alpha")));

            // Beta is shown by its replacement name, far wider than "Beta".
            using (Graphics graphics = Graphics.FromImage(new Bitmap(1, 1)))
                Assert.True(Image("territoryNames/Beta").Width >= (int)graphics.MeasureString("Beta Long Replaced Name", new Font("Arial", 12)).Width);
            // Alpha has PUs and Delta has Oil, Beta neither: all three use the normal font.
            Assert.True(Image("territoryNames/Alpha").Height > Image("territoryNames/Beta").Height);
            Assert.True(Image("territoryNames/Delta").Height > Image("territoryNames/Beta").Height);
        }

        [Fact]
        public void NamePlacementCentresEachImageAndClampsItIntoTheMap()
        {
            // Centers are read before the Delta line is removed, so the expected list is built
            // from the full list minus Delta.
            List<string[]> centers = Centers(map).ToList();
            File.WriteAllLines(map + "/centers.txt", File.ReadAllLines(map + "/centers.txt").Where(line => !line.StartsWith("Delta")));

            // A missing center is logged without stopping the run: name_place.txt is still written
            // for the other territories.
            Assert.Contains("Missing center for territory >Delta<.", Run());

            List<string> expected = new List<string>();
            foreach (string[] center in centers.Where(c => c[0] != "Delta"))
            {
                Bitmap image = Image("territoryNames/" + center[0]);
                // Each label is centred on its point, then clamped into [0, 400 − width]. For
                // example, center x 5 with width 40 gives 5 − 20 = −15, which is raised to 0.
                int x = Math.Min(Math.Max(Convert.ToInt32(center[1]) - image.Width / 2, 0), 400 - image.Width);
                int y = Math.Min(Math.Max(Convert.ToInt32(center[2]) - image.Height / 2, 0), 300 - image.Height);
                expected.Add(center[0] + " (" + x + "," + y + ")");
            }
            // Lines must follow the order of centers.txt, in the form "Name (x,y)".
            Assert.Equal(expected, File.ReadAllLines(map + "/name_place.txt"));
        }

        [Fact]
        public void PuPlacementNeedsNamePlacementAndLiesBelowTheLabel()
        {
            // With name placement off, the program warns and writes no pu_place.txt.
            Setting("generate name placement file").Value = "no";
            Assert.Contains("WARNING: pu placement can only be generated if name placement is generated as well.", Run());
            Assert.False(File.Exists(map + "/pu_place.txt"));

            Setting("generate name placement file").Value = "yes";
            Run();
            List<string> expected = new List<string>();
            foreach (string[] center in Centers(map))
            {
                int height = Image("territoryNames/" + center[0]).Height;
                // The PU point is 10 left of the center and half the label height plus 8 below it;
                // center (100,50) with height 21 gives (90, 68), because 21 / 2 truncates to 10.
                expected.Add(center[0] + " (" + (Convert.ToInt32(center[1]) - 10) + "," + (Convert.ToInt32(center[2]) + height / 2 + 8) + ")");
            }
            Assert.Equal(expected, File.ReadAllLines(map + "/pu_place.txt"));
        }

        [Fact]
        public void PuImagesAreWrittenUpToTheMaximumOrNotAtAll()
        {
            // A maximum of -1 turns PU strings off, and no PUs folder is created.
            Setting("maximum pu string").Value = "-1";
            Assert.Contains("PU strings will not be generated.", Run());
            Assert.False(Directory.Exists(map + "/PUs"));

            Setting("maximum pu string").Value = "3";
            Run();
            // A maximum of 3 writes 0 through 3 inclusive; the names are sorted because GetFiles
            // gives no fixed order.
            Assert.Equal(new[] { "0.png", "1.png", "2.png", "3.png" }, Directory.GetFiles(map + "/PUs").Select(Path.GetFileName).OrderBy(f => f));
            Assert.Contains(Color.White.ToArgb(), Colors(Image("PUs/3")));
        }

        [Fact]
        public void LogHoldsTheErrorThatStopsARunAndTheWarningForADefault()
        {
            // Without centers.txt the run stops before any territory name image is drawn.
            File.Delete(map + "/centers.txt");
            Assert.Contains("ERROR: no centers.txt found in the map folder.", Run());
            Assert.False(Directory.Exists(map + "/territoryNames"));

            // The blank middle line cannot be read as a center, and the error quotes it between >
            // and <.
            File.WriteAllLines(map + "/centers.txt", new[] { "Alpha  (5,5)", "", "Beta  (200,150)" });
            Assert.Contains("ERROR: could not interpret line >< in centers.txt.", Run());

            File.Copy(exe_folder + "data/map/centers.txt", map + "/centers.txt", true);
            // Removing the whole cfg element makes the lookup fail, so the program warns, falls
            // back to -1, skips PU strings and still completes.
            XmlNode maximum = Setting("maximum pu string").OwnerElement;
            maximum.ParentNode.RemoveChild(maximum);
            string log = Run();
            Assert.Contains("WARNING: could not interpret value at attribute >value< at //cfg[@key='maximum pu string']. Default value >-1< will be used.", log);
            Assert.Contains("PU strings will not be generated.", log);
            Assert.EndsWith("Completed Successfully." + Environment.NewLine, log);
        }
    }
}
