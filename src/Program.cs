/*
 * Generates territory name images for a map. Main reads an XML configuration, then the map
 * folder's centers.txt, map.properties and first game XML, and loads resource icons and TauntFont
 * styles. For each territory attachment in the game XML it picks a style, has TauntFont render the
 * name with its resource icons, and saves territoryNames/<territory>.png. It can also collect
 * clamped name positions and PU positions for name_place.txt and pu_place.txt, and render numbered
 * PU images. Messages gather in the static log list, which is written to log.txt at the end and
 * before each ERROR exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Drawing;

namespace TAUNT
{
    class Program
    {
        /// <summary>
        /// Reads one attribute of the first node matching the XPath selector. A missing node or
        /// attribute makes the dereference throw inside the try. Non-critical lookups then log a
        /// WARNING and return def. Critical ones write log.txt and throw, so the caller need not
        /// log again.
        /// </summary>
        private static string ConfigXml(XmlDocument xmlconfig, string nodeselector, string attribute, string def, bool critical = false)
        {
            try
            {
                return xmlconfig.SelectSingleNode(nodeselector).Attributes[attribute].Value;
            }
            catch
            {
                if (critical)
                {
                    log.Add("ERROR: could not interpret value at attribute >" + attribute + "< at " + nodeselector);
                    // Flushed before throwing, since the exception can leave Main without reaching
                    // any later log write.
                    File.WriteAllLines("log.txt", log);
                    throw new Exception("Configuration is in incorrect format. Check log.txt for details.");
                }
                else
                {
                    log.Add("WARNING: could not interpret value at attribute >" + attribute + "< at " + nodeselector + ". Default value >" + def + "< will be used.");
                    return def;
                }
            }
        }
        /// <summary>
        /// Layered on the string overload, with def passed down as text. A missing attribute comes
        /// back as def's digits and converts straight back: def -6 yields "-6", then -6, with only
        /// the string overload's WARNING. Only a present but non-numeric value such as "abc"
        /// reaches the FormatException handler here. A critical missing value throws a plain
        /// Exception, which is not caught here and propagates.
        /// </summary>
        private static int ConfigXml(XmlDocument xmlconfig, string nodeselector, string attribute, int def, bool critical = false)
        {
            try
            {
                return Convert.ToInt32(ConfigXml(xmlconfig, nodeselector, attribute, def.ToString(), critical));
            }
            catch (FormatException)
            {
                if (critical)
                {
                    log.Add("ERROR: value at attribute >" + attribute + "< at " + nodeselector + " is not a number.");
                    File.WriteAllLines("log.txt", log);
                    throw new FormatException("Configuration is in incorrect format. Check log.txt for details.");
                }
                else
                {
                    log.Add("WARNING: value at attribute >" + attribute + "< at " + nodeselector + " is not a number. Default value >" + def + "< will be used.");
                    return def;
                }
            }
        }
        private static Font ConfigXml(XmlDocument xmlconfig, string nodeselector)
        {
            try
            {
                string type = ConfigXml(xmlconfig, nodeselector, "type", "", false);
                string size = ConfigXml(xmlconfig, nodeselector, "size", "", false);
                string style = ConfigXml(xmlconfig, nodeselector, "style", "", false);
                return new Font(type, Convert.ToInt32(size), FontStyleFromString(style));
            }
            catch
            {
                log.Add("WARNING: font at " + nodeselector + " is invalid. Default value Arial, 14, Regular will be used.");
                return new Font("Arial", 14f);
            }
        }
        private static Color ConfigXml(XmlDocument xmlconfig, string nodeselector, string attribute, Color def, bool critical = false)
        {
            string temp = ConfigXml(xmlconfig, nodeselector, attribute, ColorTranslator.ToHtml(def), critical);
            try
            {
                return ColorTranslator.FromHtml(temp);
            }
            catch (Exception)
            {
                if (critical)
                {
                    log.Add("ERROR: value at attribute >" + attribute + "< at " + nodeselector + " is not an HTML color.");
                    File.WriteAllLines("log.txt", log);
                    throw new FormatException("Configuration is in incorrect format. Check log.txt for details.");
                }
                else
                {
                    log.Add("WARNING: value at attribute >" + attribute + "< at " + nodeselector + " is not an HTML color. Default value >" + ColorTranslator.ToHtml(def) + "< will be used.");
                    return def;
                }
            }
        }
        private static FontStyle FontStyleFromString(string s)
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
        private static Bitmap dummy_bmp;
        private static Graphics dummy_graphics;

        /// <summary>
        /// One message list for the whole run; it is also handed to every TauntFont, so font
        /// warnings land in the same log.txt.
        /// </summary>
        private static List<string> log;
        static void Main(string[] args)
        {
            dummy_bmp = new Bitmap(1, 1);
            dummy_graphics = Graphics.FromImage(dummy_bmp);
            log = new List<string>();
            log.Add("This is the log file generated by TAUNT. Base directory: " + AppDomain.CurrentDomain.BaseDirectory);
            //config
            XmlDocument config = null;
            // A first argument naming an existing file is loaded as the configuration. A path that
            // doesn't exist is passed over without a message, and the default file is tried
            // instead.
            if (args != null && args.Length != 0)
            {
                string path = args[0];
                if (File.Exists(path))
                {
                    try
                    {
                        config = new XmlDocument();
                        config.Load(path);
                    }
                    catch (Exception)
                    {
                        log.Add("ERROR: couldn't load configuration file >" + path + "<.");
                        // The current directory has not been changed yet at this point, so this
                        // log.txt goes to the directory the process was started from.
                        File.WriteAllLines("log.txt", log);
                        return;
                    }
                }
            }
            if (config == null)
            {
                try
                {
                    // Relative paths resolve against the executable's directory, including the
                    // default configuration, the map folder, the icons and log.txt. The same
                    // assignment is repeated before later file accesses.
                    Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    config = new XmlDocument();
                    config.Load("TAUNT.tauntcfg");
                }
                catch (Exception)
                {
                    log.Add("ERROR: couldn't load configuration file: TAUNT.tauntcfg");
                    File.WriteAllLines("log.txt", log);
                    return;
                }
            }


            //map folder
            string maphome = ConfigXml(config, "//cfg[@key='map folder']", "value", "", true);

            //get centers
            List<string> centers;
            try
            {
                Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                centers = File.ReadAllLines(maphome + @"/centers.txt").ToList();
            }
            catch (Exception)
            {
                log.Add("ERROR: no centers.txt found in the map folder.");
                File.WriteAllLines("log.txt", log);
                return;
            }
            //get map size
            int map_width, map_height;
            try
            {
                List<string> map_prop = File.ReadAllLines(maphome + @"/map.properties").ToList();
                // Takes the first line containing the key and the text after its first '='. For
                // example, "map.width=1200" gives 1200. A missing key makes First throw and a
                // non-numeric value makes the conversion throw; both end in the ERROR below.
                map_width = Convert.ToInt32(map_prop.First(line => line.Contains("map.width")).Split('=')[1]);
                map_height = Convert.ToInt32(map_prop.First(line => line.Contains("map.height")).Split('=')[1]);
            }
            catch
            {
                log.Add("ERROR: could not get map.width or map.height from map.properties file.");
                File.WriteAllLines("log.txt", log);
                return;
            }
            //centers are territoryname  (x,y)
            Dictionary<string, Point> centers_dictionary = new Dictionary<string, Point>();
            // A duplicate territory name or a malformed line stops the run with an ERROR.
            foreach (string c in centers)
            {
                try
                {
                    // Each line is "name  (x,y)", with two spaces before the parenthesis. The name
                    // is the part before the double space, x is the piece between '(' and the
                    // comma, and y is the piece between the comma and ')'. For "Berlin  (512,340)"
                    // the splits give "Berlin", "512" and "340".
                    centers_dictionary.Add(c.Split(new string[] { "  " }, StringSplitOptions.RemoveEmptyEntries)[0],
                        new Point(Convert.ToInt32(c.Split(new char[] { '(', ',' })[1]), Convert.ToInt32(c.Split(new char[] { ',', ')' })[1])));
                }
                catch
                {
                    log.Add("ERROR: could not interpret line >" + c + "< in centers.txt.");
                    File.WriteAllLines("log.txt", log);
                    return;
                }
            }

            //map & game xml
            XmlDocument game = new XmlDocument();
            string gamefile;
            try
            {
                Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                // Uses the first file whose path contains ".xml" in the games folder.
                gamefile = Path.GetFileName(Directory.GetFiles(maphome + @"/games").First(s => s.Contains(".xml")));
            }
            catch (DirectoryNotFoundException)
            {
                log.Add("ERROR: no games folder found in the map folder.");
                File.WriteAllLines("log.txt", log);
                return;
            }
            catch (InvalidOperationException)
            {
                log.Add("ERROR: no game xml file found in the games folder.");
                File.WriteAllLines("log.txt", log);
                return;
            }
            try
            {
                Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                XmlReaderSettings settings = new XmlReaderSettings();
                // The DOCTYPE is skipped and no resolver is set, so loading the game file does not
                // depend on the referenced DTD being reachable.
                settings.DtdProcessing = DtdProcessing.Ignore;
                settings.XmlResolver = null;
                using (XmlReader map_reader = XmlReader.Create(maphome + @"/games/" + gamefile, settings))
                    game.Load(map_reader);
            }
            catch
            {
                log.Add("ERROR: an exception occured when trying to load game xml file >" + gamefile + "<.");
                File.WriteAllLines("log.txt", log);
                return;
            }

            //resource icons
            string iconhome = ConfigXml(config, "//cfg[@key='resource icon folder']", "value", ".");
            // Colon-separated list; for example, "PUs:Iron" gives two names. Each non-empty name
            // loads <iconhome>/<name>.png. An empty entry, from a doubled or trailing colon, gets
            // a blank 8x8 bitmap instead.
            List<string> resourcenames = ConfigXml(config, "//cfg[@key='displayed resources']", "value", "PUs").Split(':').ToList();
            Dictionary<string, Bitmap> icons = new Dictionary<string, Bitmap>();
            foreach (string resource in resourcenames)
            {
                Bitmap resourceicon;
                try
                {
                    Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    if (resource != "")
                        resourceicon = new Bitmap(iconhome + @"/" + resource + ".png");
                    else
                        resourceicon = new Bitmap(8, 8);
                }
                catch
                {
                    log.Add("ERROR: an exception occured when trying to load resource icon from path >" + iconhome + @"/" + resource + ".png<.");
                    File.WriteAllLines("log.txt", log);
                    return;
                }

                icons.Add(resource, resourceicon);
            }
            // A PUs entry is needed even when PUs is not displayed, because it serves as the
            // zero-count placeholder for territories with no shown resources.
            if (!icons.ContainsKey("PUs"))
                icons.Add("PUs", new Bitmap(8, 8));

            //fonts
            int icon_gap;
            int text_gap;
            int below_text_gap;
            TauntFont font_normal, font_capital, font_water, font_impassable, font_pu;
            bool generate_name_positions, generate_pu_positions;
            int max_pu_displayed;
            int pu_left_shift;
            int pu_above_text;
            try
            {
                icon_gap = ConfigXml(config, "//cfg[@key='gap between icons']", "value", -6);
                text_gap = ConfigXml(config, "//cfg[@key='gap between resources']", "value", 10);
                below_text_gap = ConfigXml(config, "//cfg[@key='gap below text']", "value", 4);
                // Built first because the capital, water and impassable styles copy its settings
                // when their own definitions are missing or invalid. The pu style falls back to
                // the built-in default instead.
                font_normal = new TauntFont(config.SelectSingleNode("//font[@key='normal']"), log, "normal", null);
                font_capital = new TauntFont(config.SelectSingleNode("//font[@key='capital']"), log, "capital", font_normal);
                font_water = new TauntFont(config.SelectSingleNode("//font[@key='water']"), log, "water", font_normal);
                font_impassable = new TauntFont(config.SelectSingleNode("//font[@key='impassable']"), log, "impassable", font_normal);
                font_pu = new TauntFont(config.SelectSingleNode("//font[@key='pu']"), log, "pu", null);

                // Only the exact text "yes" enables placement output; anything else, "Yes"
                // included, leaves it off.
                generate_name_positions = ConfigXml(config, "//cfg[@key='generate name placement file']", "value", "no") == "yes";
                generate_pu_positions = ConfigXml(config, "//cfg[@key='generate pu placement file']", "value", "no") == "yes";
                // A negative value, such as the default -1, turns off the numbered PU images
                // produced at the end.
                max_pu_displayed = ConfigXml(config, "//cfg[@key='maximum pu string']", "value", -1);
                pu_left_shift = ConfigXml(config, "//cfg[@key='pu placement left shift']", "value", 10);
                pu_above_text = ConfigXml(config, "//cfg[@key='gap above pu string']", "value", 8);
            }
            catch
            {
                // None of these lookups is critical, so this exit is reached only on an
                // unexpected exception, e.g. a number too large for an int.
                log.Add("ERROR: could not read the fonts or the gap and PU settings.");
                File.WriteAllLines("log.txt", log);
                return;
            }

            //read name replacements
            Dictionary<string, string> name_replacements = new Dictionary<string, string>();
            try
            {
                // Each replace element maps a territoryname to the displayname drawn in the
                // picture; file names and placement lines still use the territory name. A missing
                // attribute or a repeated territoryname only logs a WARNING for that element. For
                // a repeat, the first mapping stays.
                foreach (XmlNode xn in config.SelectNodes("//names/replace"))
                {
                    try
                    {
                        name_replacements.Add(xn.Attributes["territoryname"].Value, xn.Attributes["displayname"].Value);
                    }
                    catch
                    {
                        log.Add("WARNING: could not interpret a line in name replacement: " + xn.OuterXml);
                    }
                }
            }
            catch
            {
                log.Add("WARNING: exception occured when interpreting name replacements.");
            }

            //generate the files
            List<string> name_placements = new List<string>();
            List<string> pu_placements = new List<string>();

            int territory_count = game.SelectNodes("//attachment[@name='territoryAttachment']").Count;
            int territory_counter = 0;
            Console.WriteLine("Generating territory names...");

            
            foreach (XmlNode territoryAttachment in game.SelectNodes("//attachment[@name='territoryAttachment']"))
            {
                territory_counter++;
                // Prints about fifty progress lines; with 230 territories the step is 4. Below 50
                // territories the integer division gives 0, and Math.Max raises the step to 1 so
                // the modulo never divides by zero.
                if (territory_counter % Math.Max(1, territory_count / 50) == 0)
                    Console.WriteLine("Territory names: " + territory_counter + " out of " + territory_count);

                string territory;
                bool is_water = false;
                List<ResourceIcon> resources;
                Bitmap namepic;
                string name_to_display;

                try
                {
                    territory = territoryAttachment.Attributes["attachTo"].Value;
                    // Compared outside the XPath query, so any character in a name (an apostrophe
                    // too) is matched as it stands.
                    XmlNode territoryPropertyNode = game.SelectNodes("//territory").Cast<XmlNode>().FirstOrDefault(n => n.Attributes["name"] != null && n.Attributes["name"].Value == territory);
                    // If no territory element carries this name, territoryPropertyNode is null and
                    // this line throws. The catch below then reports the game file as invalid.
                    if (territoryPropertyNode.Attributes["water"] != null)
                        if (territoryPropertyNode.Attributes["water"].Value == "true")
                            is_water = true;

                    resources = new List<ResourceIcon>();

                    // Production appears as a PUs icon group only when PUs is in the displayed
                    // list and the value is positive.
                    if (resourcenames.Contains("PUs"))
                    {
                        int pus = 0;
                        if (territoryAttachment.SelectSingleNode("option[@name='production']") != null)
                            pus = Convert.ToInt32(territoryAttachment.SelectSingleNode("option[@name='production']").Attributes["value"].Value);
                        if (pus > 0)
                            resources.Add(new ResourceIcon(icons["PUs"], pus, icon_gap));
                    }

                    foreach (XmlNode resource_node in territoryAttachment.SelectNodes("option[@name='resources']"))
                    {
                        // Resource options hold "count:type"; for example, "2:Iron" gives two Iron
                        // icons. Types without a loaded icon and non-positive counts are left out.
                        string resource_type = resource_node.Attributes["value"].Value.Split(':')[1];
                        int resource_count = Convert.ToInt32(resource_node.Attributes["value"].Value.Split(':')[0]);
                        if (icons.ContainsKey(resource_type) && resource_count > 0)
                            resources.Add(new ResourceIcon(icons[resource_type], resource_count, icon_gap));
                    }
                    // The zero-count placeholder keeps the list non-empty for the icon-row
                    // arithmetic in GenerateBitmap. Its zero count also keeps the icon row out of
                    // the picture's height.
                    if (resources.Count == 0)
                        resources.Add(new ResourceIcon(icons["PUs"], 0, icon_gap));
                }
                catch
                {
                    log.Add("ERROR: game xml file >" + gamefile + "< is invalid or uses an incompatible engine version.");
                    File.WriteAllLines("log.txt", log);
                    return;
                }

                name_to_display = name_replacements.ContainsKey(territory) ? name_replacements[territory] : territory;
                    
                // Style precedence is capital, then water, then impassable, then normal. By
                // OutlinedTerrName's parameter order, "gap between resources" becomes the
                // horizontal gap between icon groups, and "gap below text" becomes the vertical
                // gap between the name and the icons.
                if (territoryAttachment.SelectNodes("option[@name='capital']").Count > 0)
                    namepic = font_capital.OutlinedTerrName(name_to_display, resources, text_gap, below_text_gap);
                else if (is_water)
                    namepic = font_water.OutlinedTerrName(name_to_display, resources, text_gap, below_text_gap);
                else if (territoryAttachment.SelectNodes("option[@name='isImpassable']").Count > 0)
                    namepic = font_impassable.OutlinedTerrName(name_to_display, resources, text_gap, below_text_gap);
                else
                    namepic = font_normal.OutlinedTerrName(name_to_display, resources, text_gap, below_text_gap);
                if (!Directory.Exists(maphome + @"/territoryNames"))
                    Directory.CreateDirectory(maphome + @"/territoryNames");
                try
                {
                    Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    // The file is named after the territory, not the replaced display name.
                    namepic.Save(maphome + @"/territoryNames/" + territory + ".png");
                }
                catch
                {
                    log.Add("ERROR: could not save file >" + territory + ".png<.");
                    File.WriteAllLines("log.txt", log);
                    return;
                }

                if (generate_name_positions)
                {
                    // A territory without a center gets a log line and no placement entry, though
                    // its picture has already been saved.
                    if (centers_dictionary.ContainsKey(territory))
                    {
                        // Centers the picture on the territory's center, then clamps the top-left
                        // corner into 0 to map size minus picture size. With center (30,500), a
                        // 100x40 picture and a 1200x800 map, x is 30-50 = -20, raised to 0, and y
                        // is 480. A center x of 1180 gives 1130, which is lowered to 1100.
                        int clampedx = centers_dictionary[territory].X - namepic.Width / 2;
                        int clampedy = centers_dictionary[territory].Y - namepic.Height / 2;
                        clampedx = clampedx > 0 ? clampedx : 0;
                        clampedy = clampedy > 0 ? clampedy : 0;
                        clampedx = clampedx < map_width - namepic.Width ? clampedx : map_width - namepic.Width;
                        clampedy = clampedy < map_height - namepic.Height ? clampedy : map_height - namepic.Height;
                        name_placements.Add(territory + " (" + clampedx + "," + clampedy + ")");

                        if (generate_pu_positions)
                        {
                            // Unclamped position, pu_left_shift left of the center and
                            // pu_above_text below the centered picture's lower edge. For example,
                            // center (600,300), height 40, shift 10 and gap 8 give (590,328).
                            pu_placements.Add(territory + " (" + (centers_dictionary[territory].X - pu_left_shift) + "," + (centers_dictionary[territory].Y + namepic.Height / 2 + pu_above_text) + ")");
                        }
                    }
                    else
                        log.Add("Missing center for territory >" + territory + "<.");
                }
                namepic.Dispose();
            }

            if (generate_name_positions)
            {
                try
                {
                    Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    File.WriteAllLines(maphome + @"/name_place.txt", name_placements);
                }
                catch
                {
                    log.Add("WARNING: could not save name_place.txt file.");
                }
            }
            if (generate_name_positions & generate_pu_positions)
            {
                try
                {
                    Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    File.WriteAllLines(maphome + @"/pu_place.txt", pu_placements);
                }
                catch
                {
                    log.Add("WARNING: could not save pu_place.txt file.");
                }
            }
            // Requesting PU placement alone only produces this warning, because PU positions are
            // collected inside the name-placement branch.
            if (!generate_name_positions & generate_pu_positions)
            {
                log.Add("WARNING: pu placement can only be generated if name placement is generated as well.");
            }
            try
            {
                if (max_pu_displayed >= 0)
                {
                    if (!Directory.Exists(maphome + @"/PUs"))
                        Directory.CreateDirectory(maphome + @"/PUs");
                    // Inclusive range, so a maximum of 20 writes 21 files, 0.png to 20.png, each
                    // drawn with the pu font.
                    for (int i = 0; i <= max_pu_displayed; i++)
                    {
                        Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                        using (Bitmap pu_image = font_pu.OutlinedText(i.ToString()))
                            pu_image.Save(maphome + @"/PUs/" + i + ".png");
                    }
                }
                else
                {
                    log.Add("PU strings will not be generated.");
                }
            }
            catch
            {
                log.Add("ERROR: could not generate or save PU strings.");
                File.WriteAllLines("log.txt", log);
                return;
            }

            log.Add("Completed Successfully.");
            File.WriteAllLines("log.txt", log);
        }
    }
}
