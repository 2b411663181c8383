/*
 * Holds the editor and tab colours, fonts and behaviour flags as static fields with built-in
 * defaults, and copies them to and from values under one per-user registry key. LoadFromRegistry
 * overwrites only the fields whose values it finds, so anything missing keeps its current value;
 * SaveToRegistry writes every field back. Colours are stored as signed ARGB integers, font sizes
 * as invariant-culture text and flags as 1 or 0. Both methods use the same value names, so a save
 * followed by a load reproduces the same settings, and both swallow every exception.
 */
using System;
using System.Drawing;
using Microsoft.Win32;

namespace MtabEditor
{
    public static class AppSettings
    {
        private const string RegPath = @"Software\mTabEditor";

        /// <summary>
        /// These initial values stay in effect for any setting that LoadFromRegistry does not find
        /// or cannot read.
        /// </summary>
        public static Font  EditorFont           = new Font("Consolas", 13F, FontStyle.Regular);
        public static Color ForeColor             = Color.FromArgb(255, 255, 255);
        public static Color BackColor             = Color.FromArgb( 66,  86, 118);
        public static Color SelectionForeColor    = Color.FromArgb(255, 255,   0);
        public static Color SelectionBackColor    = Color.FromArgb( 31, 125,  57);

        public static Font  TabFont               = new Font("Arial", 10F, FontStyle.Regular);
        public static Color TabActiveForeColor    = Color.Black;
        public static Color TabActiveBackColor    = Color.White;
        public static Color TabInactiveForeColor  = Color.Black;
        public static Color TabInactiveBackColor  = Color.Gainsboro;

        public static int   MaxTabNameLength = 30;
        public static bool  SkipRunConfirmation = false;
        public static bool  AlwaysRunInSeparateWindow = false;

        /// <summary>
        /// All reads sit in one try block, so a value that fails conversion throws partway through.
        /// An example is a non-numeric string passed to Convert.ToInt32. Fields assigned before
        /// that point stay updated, and every later field keeps its previous value.
        /// </summary>
        public static void LoadFromRegistry()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    // A missing key leaves every field as it is.
                    if (key == null)
                        return;

                    string fontName    = key.GetValue("FontName") as string;
                    object fontSizeVal = key.GetValue("FontSize");
                    object fontStyleVal= key.GetValue("FontStyle");
                    object fgVal       = key.GetValue("ForeColor");
                    object bgVal       = key.GetValue("BackColor");
                    object selFgVal    = key.GetValue("SelForeColor");
                    object selBgVal    = key.GetValue("SelBackColor");
                    object tabFgAct    = key.GetValue("TabActiveForeColor");
                    object tabBgAct    = key.GetValue("TabActiveBackColor");
                    object tabFgIna    = key.GetValue("TabInactiveForeColor");
                    object tabBgIna    = key.GetValue("TabInactiveBackColor");
                    object maxTabLen   = key.GetValue("MaxTabNameLength");
                    object skipRunVal  = key.GetValue("SkipRunConfirmation");
                    object alwaysSep   = key.GetValue("AlwaysRunInSeparateWindow");
                    string tabFontName = key.GetValue("TabFontName") as string;
                    object tabSizeVal  = key.GetValue("TabFontSize");
                    object tabStyleVal = key.GetValue("TabFontStyle");

                    if (!string.IsNullOrEmpty(fontName) && fontSizeVal != null)
                    {
                        float size;
                        // The size is stored as invariant text, so "12.5" reads back as 12.5
                        // whatever the user's decimal separator. If parsing fails, TryParse leaves
                        // size at 0 and the next check replaces it with 10.
                        float.TryParse(Convert.ToString(fontSizeVal), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out size);
                        if (size <= 0f)
                            size = 10f;
                        FontStyle style = FontStyle.Regular;
                        if (fontStyleVal != null)
                            style = (FontStyle)Convert.ToInt32(fontStyleVal);
                        EditorFont = new Font(fontName, size, style);
                    }

                    if (fgVal != null)
                        ForeColor = Color.FromArgb(Convert.ToInt32(fgVal));
                    if (bgVal != null)
                        BackColor = Color.FromArgb(Convert.ToInt32(bgVal));
                    if (selFgVal != null)
                        SelectionForeColor = Color.FromArgb(Convert.ToInt32(selFgVal));
                    if (selBgVal != null)
                        SelectionBackColor = Color.FromArgb(Convert.ToInt32(selBgVal));

                    if (tabFgAct != null)
                        TabActiveForeColor = Color.FromArgb(Convert.ToInt32(tabFgAct));
                    if (tabBgAct != null)
                        TabActiveBackColor = Color.FromArgb(Convert.ToInt32(tabBgAct));
                    if (tabFgIna != null)
                        TabInactiveForeColor = Color.FromArgb(Convert.ToInt32(tabFgIna));
                    if (tabBgIna != null)
                        TabInactiveBackColor = Color.FromArgb(Convert.ToInt32(tabBgIna));

                    int tabLen;
                    // A zero, negative or unparsable length is ignored, and the current limit (30
                    // by default) stays.
                    if (maxTabLen != null && int.TryParse(Convert.ToString(maxTabLen), out tabLen) && tabLen > 0)
                        MaxTabNameLength = tabLen;

                    // Any non-zero integer counts as true, matching the 1 or 0 that SaveToRegistry
                    // writes.
                    if (skipRunVal != null)
                        SkipRunConfirmation = Convert.ToInt32(skipRunVal) != 0;

                    if (alwaysSep != null)
                        AlwaysRunInSeparateWindow = Convert.ToInt32(alwaysSep) != 0;

                    if (!string.IsNullOrEmpty(tabFontName) && tabSizeVal != null)
                    {
                        float tsize;
                        float.TryParse(Convert.ToString(tabSizeVal), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out tsize);
                        if (tsize <= 0f) tsize = 10f;
                        FontStyle tstyle = FontStyle.Regular;
                        if (tabStyleVal != null)
                            tstyle = (FontStyle)Convert.ToInt32(tabStyleVal);
                        TabFont = new Font(tabFontName, tsize, tstyle);
                    }
                }
            }
            catch
            {
            }
        }

        public static void SaveToRegistry()
        {
            try
            {
                // CreateSubKey opens the key or creates it, so saving works even when
                // LoadFromRegistry found no key.
                using (var key = Registry.CurrentUser.CreateSubKey(RegPath))
                {
                    if (key == null)
                        return;

                    key.SetValue("FontName",   EditorFont.Name ?? "Consolas");
                    // Written as invariant-culture text so LoadFromRegistry can parse it the same
                    // way under any locale.
                    key.SetValue("FontSize",   EditorFont.Size.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    key.SetValue("FontStyle",  (int)EditorFont.Style);
                    // ToArgb packs alpha, red, green and blue into one signed int, which is stored
                    // as a DWORD and read back by Color.FromArgb(int).
                    key.SetValue("ForeColor",  ForeColor.ToArgb());
                    key.SetValue("BackColor",  BackColor.ToArgb());
                    key.SetValue("SelForeColor", SelectionForeColor.ToArgb());
                    key.SetValue("SelBackColor", SelectionBackColor.ToArgb());

                    key.SetValue("TabActiveForeColor",  TabActiveForeColor.ToArgb());
                    key.SetValue("TabActiveBackColor",  TabActiveBackColor.ToArgb());
                    key.SetValue("TabInactiveForeColor", TabInactiveForeColor.ToArgb());
                    key.SetValue("TabInactiveBackColor", TabInactiveBackColor.ToArgb());
                    key.SetValue("MaxTabNameLength",     MaxTabNameLength);
                    key.SetValue("SkipRunConfirmation",  SkipRunConfirmation ? 1 : 0);
                    key.SetValue("AlwaysRunInSeparateWindow", AlwaysRunInSeparateWindow ? 1 : 0);
                    key.SetValue("TabFontName",            TabFont.Name ?? "Arial");
                    key.SetValue("TabFontSize",            TabFont.Size.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    key.SetValue("TabFontStyle",           (int)TabFont.Style);
                }
            }
            catch
            {
            }
        }
    }
}
