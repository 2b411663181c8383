/*
 * Tests settings held both in static AppSettings properties and under a current-user registry key.
 * It also covers the favourites list, reapplying settings to open tabs and running an editor line
 * as a command. The constructor deletes the key, and Dispose restores the static values captured
 * at construction and deletes the key again. Each test therefore starts with no stored settings
 * and leaves the statics as it found them.
 */
using System;
using System.Drawing;
using System.IO;
using Microsoft.Win32;
using Xunit;
using static MtabEditor.Tests.Helpers;

namespace MtabEditor.Tests
{
    public class SettingsTests : IDisposable
    {
        private const string Key = @"Software\mTabEditor";
        /// <summary>
        /// Captured before any test changes them, so Dispose can restore them.
        /// </summary>
        private readonly Font editorFont = AppSettings.EditorFont;
        private readonly Color backColor = AppSettings.BackColor;
        private readonly int maxTabNameLength = AppSettings.MaxTabNameLength;

        public SettingsTests()
        {
            // With false, a missing key is not an error.
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        }

        public void Dispose()
        {
            AppSettings.EditorFont = editorFont;
            AppSettings.BackColor = backColor;
            AppSettings.MaxTabNameLength = maxTabNameLength;
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        }

        [Fact]
        public void AFavouriteAddedInTheWindowReopensFromIt()
        {
            string other = Path.GetTempFileName();
            File.WriteAllText(other, "##Kitas");
            using (var form = Open("##Mėgstamas\ntekstas"))
            {
                // The form title starts with the opened file's path.
                string path = form.Text.Split(' ')[0];
                form.AddToFavorites();
                string favourite = FavoriteFiles.Load()[0];
                Assert.EndsWith(path, favourite);
                form.OpenFile(other);
                Assert.Equal("Kitas", form.Tabs.TabPages[0].Text);
                // Reopening the favourite must replace the other file's tabs and put its path back
                // at the start of the title.
                form.OpenFavorite(favourite);
                Assert.Equal("Mėgstamas", form.Tabs.TabPages[0].Text);
                Assert.StartsWith(path, form.Text);
            }
        }

        [Fact]
        public void ASettingIsAppliedToEveryTabSavedAndLoadedBack()
        {
            using (var form = Open("##Pirmas skyrius\na\n##Antras"))
            {
                AppSettings.BackColor = Color.FromArgb(10, 20, 30);
                AppSettings.MaxTabNameLength = 3;
                // ApplySettings reaches every tab: tab 1's editor gets the new colour, and tab 0's
                // caption "Pirmas skyrius" is recut to 3 characters as "Pir".
                form.ApplySettings();
                Assert.Equal(Color.FromArgb(10, 20, 30), ((LineEditorControl)form.Tabs.TabPages[1].Controls[0]).Editor.BackColor);
                Assert.Equal("Pir", form.Tabs.TabPages[0].Text);
            }
            // The in-memory values are overwritten, so only values stored in the registry can
            // bring back the earlier ones.
            AppSettings.BackColor = Color.Black;
            AppSettings.MaxTabNameLength = 30;
            AppSettings.LoadFromRegistry();
            // ToArgb compares only the colour value, not how the Color struct was created.
            Assert.Equal(Color.FromArgb(10, 20, 30).ToArgb(), AppSettings.BackColor.ToArgb());
            Assert.Equal(3, AppSettings.MaxTabNameLength);
        }

        [Fact]
        public void RunningTheCurrentLineReturnsItsOutputAndErrors()
        {
            using (var form = Open("##Komandos\necho labas; echo klaida >&2"))
            {
                form.CurrentEditor.GoToLine(2);
                Assert.Equal("labas\nklaida\n", form.RunCommand(form.CurrentEditor.GetSelectedOrCurrentLineText()));
            }
        }

        [Fact]
        public void FavouritesMoveToTheTopIgnoringCaseAndKeepTwentyFive()
        {
            FavoriteFiles.Add(@"C:\A.txt");
            FavoriteFiles.Add(@"C:\B.txt");
            FavoriteFiles.Add(@"c:\a.txt");
            // The case-insensitive repeat moves to the top and keeps the newest spelling instead
            // of adding a third entry.
            Assert.Equal(new[] { @"c:\a.txt", @"C:\B.txt" }, FavoriteFiles.Load());
            Assert.True(FavoriteFiles.Contains(@"C:\b.TXT"));
            // With two earlier entries plus 30 more, the list is capped at 25, newest first: f29
            // down to f5. The two first paths and f0 to f4 fall off.
            for (int i = 0; i < 30; i++)
                FavoriteFiles.Add("f" + i);
            var list = FavoriteFiles.Load();
            Assert.Equal(25, list.Count);
            Assert.Equal("f29", list[0]);
            Assert.Equal("f5", list[24]);
        }

        [Fact]
        public void LoadFromRegistryKeepsValuesThatAreMissingZeroOrUnparsable()
        {
            // The key was deleted in the constructor, so a missing value leaves 7 in place.
            AppSettings.MaxTabNameLength = 7;
            AppSettings.LoadFromRegistry();
            Assert.Equal(7, AppSettings.MaxTabNameLength);
            using (var key = Registry.CurrentUser.CreateSubKey(Key))
            {
                // A zero length is ignored. With only a font name stored, the test expects the
                // very same Font instance to stay.
                key.SetValue("MaxTabNameLength", 0);
                key.SetValue("FontName", "DejaVu Sans Mono");
            }
            AppSettings.LoadFromRegistry();
            Assert.Equal(7, AppSettings.MaxTabNameLength);
            Assert.Same(editorFont, AppSettings.EditorFont);
            using (var key = Registry.CurrentUser.CreateSubKey(Key))
            {
                key.SetValue("MaxTabNameLength", "abc");
                // Text that is not a number is ignored for both values, and the test expects the
                // font size to remain 10.
                key.SetValue("FontSize", "x");
            }
            AppSettings.LoadFromRegistry();
            Assert.Equal(7, AppSettings.MaxTabNameLength);
            Assert.Equal(10f, AppSettings.EditorFont.Size);
        }
    }
}
