/*
 * Unit tests that build TauntFont directly from a single XML font element and draw ResourceIcon in
 * memory, without running the program. Warnings from font parsing go into the shared log list,
 * which the assertions search.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using Xunit;

namespace TAUNT.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// The trailing space lets outline attributes be appended directly; this string alone has
        /// no outline strength or sharpness.
        /// </summary>
        private const string red_arial = "type='Arial' size='12' style='Regular' color='#FF0000' outlinecolor='#FFFFFF' antialias='Pixel+' ";
        private readonly List<string> log = new List<string>();

        private TauntFont Font(string attributes, TauntFont def = null)
        {
            XmlDocument document = new XmlDocument();
            // The attribute text is spliced in raw, so it must be well-formed XML attribute
            // syntax.
            document.LoadXml("<font " + attributes + "/>");
            return new TauntFont(document.DocumentElement, log, "test", def);
        }

        [Fact]
        public void OutlineGrowsTheImageByStrengthOverSharpnessRoundedUp()
        {
            Size bare = Font(red_arial + "outlinestrength='0' outlinesharpness='50'").OutlinedText("12").Size;
            Size outlined = Font(red_arial + "outlinestrength='120' outlinesharpness='50'").OutlinedText("12").Size;
            // 120 / 50 = 2.4 is rounded up to 3 pixels a side, so both width and height grow by 6.
            Assert.Equal(new Size(bare.Width + 6, bare.Height + 6), outlined);

            // A sharpness of 10 is raised to 50: 100 / 50 gives 2 a side, not 10.
            Size raised = Font(red_arial + "outlinestrength='100' outlinesharpness='10'").OutlinedText("12").Size;
            Assert.Equal(new Size(bare.Width + 4, bare.Height + 4), raised);
            Assert.Contains("Font 'test': outline sharpness can't be lower than 50. Minimum value 50 will be used.", log);
        }

        [Fact]
        public void UnreadableFontFallsBackToTheGivenFontOrTheBuiltInDefault()
        {
            TauntFont given = Font(red_arial.Replace("size='12'", "size='20'") + "outlinestrength='120' outlinesharpness='50'");
            // "type='Arial'" alone cannot be interpreted, so the given font is used instead: same
            // size and the same red.
            Bitmap from_given = Font("type='Arial'", given).OutlinedText("12");
            Assert.Equal(given.OutlinedText("12").Size, from_given.Size);
            Assert.Contains(Color.Red.ToArgb(), ProgramTests.Colors(from_given));
            Assert.Contains("WARNING: Font 'test': failed to interpret definition.", log);

            Bitmap built_in = Font("type='Arial'").OutlinedText("12");
            // The built-in default matches unoutlined Arial 12 in size but is not red.
            Assert.Equal(Font(red_arial + "outlinestrength='0' outlinesharpness='50'").OutlinedText("12").Size, built_in.Size);
            Assert.DoesNotContain(Color.Red.ToArgb(), ProgramTests.Colors(built_in));
        }

        [Fact]
        public void IconRowIsDrawnAcrossItsWidth()
        {
            Bitmap icon = new Bitmap(10, 10);
            using (Graphics graphics = Graphics.FromImage(icon))
                graphics.Clear(Color.Red);
            ResourceIcon row = new ResourceIcon(icon, 3, -2);
            Bitmap result = new Bitmap(40, 10);
            using (Graphics graphics = Graphics.FromImage(result))
                row.Draw(graphics, 0, 0);
            // Three 10-pixel copies give 26 rather than 30, which agrees with −2 pixels between
            // each pair of neighbours.
            Assert.Equal(26, row.Width());
            // Column 25 is the last one painted and column 26 stays transparent, so drawing ends
            // exactly at Width().
            Assert.Equal(Color.Red.ToArgb(), result.GetPixel(25, 5).ToArgb());
            Assert.Equal(0, result.GetPixel(26, 5).A);
        }
    }
}
