/*
 * Renders outlined text images from per-style font settings. The constructor reads a style from an
 * XML font node; on any failure it takes every setting from a fallback TauntFont or from built-in
 * defaults, logging into the caller's list. Drawing takes two passes. GenerateBitmap or
 * GenerateSimpleText first draws the text, and any icon groups, onto a transparent bitmap sized by
 * MeasureString. Outline then returns a larger bitmap with a soft outline composited under the
 * text, and the public methods dispose the intermediate bitmap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Xml;
using System.Drawing.Text;

namespace TAUNT
{
    class TauntFont
    {
        private string name;
        private Font font;
        private Color fontcolor;
        private Color outlinecolor;
        private int outlinestrength;
        private int c_outlinesharpness;
        /// <summary>
        /// Values under 50 are raised to 50 with a message. This also bounds the outline margin,
        /// ceil(strength / sharpness), to at most ceil(strength / 50) pixels.
        /// </summary>
        private int outlinesharpness {
            get {
                return c_outlinesharpness;
            }
            set
            {
                if (value < 50)
                {
                    log.Add("Font '" + name + "': outline sharpness can't be lower than 50. Minimum value 50 will be used.");
                    c_outlinesharpness = 50;
                }
                else
                    c_outlinesharpness = value;
            }
        }
        private TextRenderingHint antialias;
        private List<string> log;
        private FontStyle FontStyleFromString(string s)
        {
            if (s == "Regular")
                return FontStyle.Regular;
            if (s == "Bold")
                return FontStyle.Bold;
            if (s == "Italic")
                return FontStyle.Italic;
            if (s == "Underline")
                return FontStyle.Underline;
            log.Add("WARNING: Invalid font style >" + s + "<. Regular will be used.");
            return FontStyle.Regular;
        }
        /// <summary>
        /// An unknown name falls back to SingleBitPerPixelGridFit, which differs from the
        /// ClearTypeGridFit used when a whole definition is missing.
        /// </summary>
        private TextRenderingHint TextRenderingHintFromString(string s)
        {
            if (s == "Pixel")
                return TextRenderingHint.SingleBitPerPixel;
            if (s == "Pixel+")
                return TextRenderingHint.SingleBitPerPixelGridFit;
            if (s == "AntiAlias")
                return TextRenderingHint.AntiAlias;
            if (s == "AntiAlias+")
                return TextRenderingHint.AntiAliasGridFit;
            if (s == "Clear")
                return TextRenderingHint.ClearTypeGridFit;
            log.Add("WARNING: Invalid antialiasing style '" + s + "'. 'Pixel+' will be used.");
            return TextRenderingHint.SingleBitPerPixelGridFit;
        }
        public TauntFont(XmlNode node, List<string> i_log, string i_name, TauntFont def = null)
        {
            // Assigned first because the sharpness setter and both string parsers write to log
            // during the steps below.
            log = i_log;
            name = i_name;
            try
            {
                // Every attribute read here is required. A null node, a missing attribute or a
                // failed number or colour conversion jumps to the catch, which replaces all
                // settings, including any already parsed. A bad style or antialias name only logs
                // a warning.
                font = new Font(node.Attributes["type"].Value, Convert.ToInt32(node.Attributes["size"].Value), FontStyleFromString(node.Attributes["style"].Value));
                fontcolor = ColorTranslator.FromHtml(node.Attributes["color"].Value);
                outlinecolor = ColorTranslator.FromHtml(node.Attributes["outlinecolor"].Value);
                outlinestrength = Convert.ToInt32(node.Attributes["outlinestrength"].Value);
                outlinesharpness = Convert.ToInt32(node.Attributes["outlinesharpness"].Value);
                antialias = TextRenderingHintFromString(node.Attributes["antialias"].Value);
            }
            catch
            {
                // A null node means the style was not configured at all, so only the fallback
                // message is logged.
                if (node != null)
                {
                    log.Add("WARNING: Font '" + name + "': failed to interpret definition.");
                }

                if (def == null)
                {
                    log.Add("Font '" + name + "': no (valid) definition found. Default (Arial, 12, Regular, Black, no outline, Clear) will be used.");
                    font = new Font("Arial", 12f);
                    fontcolor = Color.Black;
                    outlinecolor = Color.White;
                    outlinestrength = 0;
                    outlinesharpness = 50;
                    antialias = TextRenderingHint.ClearTypeGridFit;
                }
                else
                {
                    log.Add("Font '" + name + "': no (valid) definition found. Default font '" + def.name + "' will be used.");
                    font = def.font;
                    fontcolor = def.fontcolor;
                    outlinecolor = def.outlinecolor;
                    outlinestrength = def.outlinestrength;
                    outlinesharpness = def.outlinesharpness;
                    antialias = def.antialias;
                }
            }
        }
        //draw territory name with resource icons
        private Bitmap GenerateBitmap(string name, List<ResourceIcon> icons, int icon_gap, int text_gap)
        {
            Bitmap temp = new Bitmap(1, 1);
            Graphics graphics = Graphics.FromImage(temp);
            SizeF namesize = graphics.MeasureString(name, font);
            graphics.Dispose();
            temp.Dispose();

            // Width is the larger of the name width and the icon row, which is the sum of the
            // group widths plus icon_gap between groups. Take a name 80.6 px wide, 3 PUs icons 20
            // px wide with a -6 gap (48 px), one 20 px Iron icon and a group gap of 10: the row is
            // 78 px, so the width is 80.
            int width = Math.Max((int)namesize.Width, icons.Sum(i => i.Width()) + (icons.Count - 1) * icon_gap);
            int height = (int)namesize.Height + (icons.Sum(i => i.Count) == 0 ? 0 : text_gap + icons.Max(i => i.Height()));

            Bitmap result = new Bitmap(width, height);
            graphics = Graphics.FromImage(result);
            graphics.TextRenderingHint = antialias;
            graphics.Clear(Color.Transparent);
            using (SolidBrush brush = new SolidBrush(fontcolor))
                graphics.DrawString(name, font, brush, (int)((result.Width - namesize.Width) / 2), 0);
            // Centers the icon row; with the numbers above, x starts at (80 - 78) / 2 = 1. Each
            // group then advances x by its width plus icon_gap.
            int x = (result.Width - (icons.Sum(i => i.Width()) + (icons.Count - 1) * icon_gap)) / 2;
            for (int i = 0; i < icons.Count; i++)
            {
                icons[i].Draw(graphics, x, (int)namesize.Height + text_gap);
                x = x + icon_gap + icons[i].Width();
            }
            graphics.Dispose();
            return result;
        }
        //draw only outlinedtext
        private Bitmap GenerateSimpleText(string text)
        {
            Bitmap temp = new Bitmap(1, 1);
            Graphics graphics = Graphics.FromImage(temp);
            SizeF namesize = graphics.MeasureString(text, font);
            graphics.Dispose();
            temp.Dispose();
            int width = (int)namesize.Width;
            int height = (int)namesize.Height;
            Bitmap result = new Bitmap(width, height);
            graphics = Graphics.FromImage(result);
            graphics.TextRenderingHint = antialias;
            graphics.Clear(Color.Transparent);
            using (SolidBrush brush = new SolidBrush(fontcolor))
                graphics.DrawString(text, font, brush, (int)((result.Width - namesize.Width) / 2), 0);
            graphics.Dispose();
            return result;
        }
        //apply outline to pic
        private Bitmap Outline(Bitmap bmp)
        {
            float s = outlinestrength;
            float d = outlinesharpness;
            // The margin added on every side. Strength 200 and sharpness 50 give 4 px, so a 100x30
            // picture becomes 108x38; strength 0 adds no margin.
            int outlinesize = (int)Math.Ceiling(s / d);
            Bitmap result = new Bitmap(bmp.Width + 2 * outlinesize, bmp.Height + 2 * outlinesize);
            int[,] outlinevalue = new int[result.Width, result.Height];
            for (int x = 0; x < result.Width; x++)
            {
                for (int y = 0; y < result.Height; y++)
                {
                    outlinevalue[x, y] = 0;
                    // Keeps the strongest neighbour within radius outlinesize: the neighbour's
                    // alpha scaled to strength, minus sharpness times distance, capped at 255 and
                    // never below 0. An opaque neighbour with strength 200 and sharpness 50 gives
                    // 200 at distance 0, 100 at distance 2 and 0 at distance 4.
                    for (int x_ = - outlinesize; x_ <= outlinesize; x_++)
                    {
                        for (int y_ = - outlinesize; y_ <= outlinesize; y_++)
                        {
                            if (x + x_ < 0 || x + x_ >= result.Width || y + y_ < 0 || y + y_ >= result.Height)
                                continue;
                            int px_a = (x + x_ - outlinesize >= 0 && x + x_ - outlinesize < bmp.Width && y + y_ - outlinesize >= 0 && y + y_ - outlinesize < bmp.Height) ? 
                                bmp.GetPixel(x + x_ - outlinesize, y + y_ - outlinesize).A : 0;
                            int affected_px_outlinevalue = (int)(s * px_a / 255f - Math.Sqrt(x_ * x_ + y_ * y_) * d);
                            affected_px_outlinevalue = affected_px_outlinevalue > 255 ? 255 : affected_px_outlinevalue;
                            outlinevalue[x, y] = outlinevalue[x, y] > affected_px_outlinevalue ? outlinevalue[x, y] : affected_px_outlinevalue;
                        }
                    }
                }
            }

            for (int x = 0; x < result.Width; x++)
            {
                for (int y = 0; y < result.Height; y++)
                {

                    Color coloratpx = (x - outlinesize >= 0 && x - outlinesize < bmp.Width && y - outlinesize >= 0 && y - outlinesize < bmp.Height) ?
                        bmp.GetPixel(x - outlinesize, y - outlinesize) : Color.Transparent;

                    // Composites the text over the outline. The product of both layers'
                    // transparencies becomes the result's transparency, and each colour is the
                    // alpha-weighted sum divided by the result's alpha. Text alpha 0 with an
                    // outline value of 255 gives the plain outline colour at full alpha.
                    float transparency = (255 - coloratpx.A) * (255 - outlinevalue[x, y]);
                    transparency = transparency / 65025f;
                    float alphamultiply = 1f / (1f - transparency);

                    float text_alpha = coloratpx.A / 255f;
                    float outline_alpha = outlinevalue[x, y] / 255f;
                    byte newR = (byte)((coloratpx.R * text_alpha + (1f - text_alpha) * outline_alpha * outlinecolor.R) * alphamultiply);
                    byte newG = (byte)((coloratpx.G * text_alpha + (1f - text_alpha) * outline_alpha * outlinecolor.G) * alphamultiply);
                    byte newB = (byte)((coloratpx.B * text_alpha + (1f - text_alpha) * outline_alpha * outlinecolor.B) * alphamultiply);

                    result.SetPixel(x, y, Color.FromArgb((byte)(255f * (1f - transparency)), newR, newG, newB));
                }
            }
            return result;
        }
        //generate outlined text
        public Bitmap OutlinedText(string text)
        {
            // The intermediate bitmap is disposed once Outline has built its own result; the
            // returned bitmap belongs to the caller.
            using (Bitmap text_bitmap = GenerateSimpleText(text))
                return Outline(text_bitmap);
        }
        //generate outlined territory name with resources icons
        public Bitmap OutlinedTerrName(string terrname, List<ResourceIcon> icons, int icon_gap, int text_gap)
        {
            using (Bitmap name_bitmap = GenerateBitmap(terrname, icons, icon_gap, text_gap))
                return Outline(name_bitmap);
        }
    }
}
