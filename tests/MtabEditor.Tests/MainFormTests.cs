/*
 * Tests MainForm's file round trip and its section helpers. A file is split into tabs at lines
 * starting with "##", and tab captions come from those lines. Saving joins the tab texts back into
 * the file and clears the modified star from the title.
 */
using System.IO;
using Xunit;

namespace MtabEditor.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void OpensFileAsTabsAndSavesTheEditBack()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "##Pirmas\na\n##Antras\nb\n##Trečias\nc\n");
            using (var form = new MainForm(path))
            {
                Assert.Equal(3, form.Tabs.TabCount);
                Assert.Equal(new[] { "Pirmas", "Antras", "Trečias" }, new[] { form.Tabs.TabPages[0].Text, form.Tabs.TabPages[1].Text, form.Tabs.TabPages[2].Text });
                form.Tabs.SelectedIndex = 1;
                form.CurrentEditor.Editor.Select(form.CurrentEditor.Editor.TextLength, 0);
                form.CurrentEditor.Editor.SelectedText = "x";
                // The title's first space-separated word is the path, marked with a trailing star
                // once an editor changes.
                Assert.EndsWith("*", form.Text.Split(' ')[0]);
                Assert.True(form.SaveFile(path));
                Assert.DoesNotContain("*", form.Text);
            }
            Assert.Equal("##Pirmas\na\n##Antras\nbx\n##Trečias\nc\n", File.ReadAllText(path));
        }

        [Fact]
        public void TextBeforeTheFirstMarkIsATabOfItsOwnAndCrLfBecomesLf()
        {
            // CRLF becomes LF first, so "įžanga\r\n\r\n" gives "įžanga\n". The line break before
            // each mark separates sections and belongs to neither, while a lone "\r" stays in
            // "##A\r". Empty input still yields one empty section.
            Assert.Equal(new[] { "įžanga\n", "##A\r", "##B" }, MainForm.SplitSections("įžanga\r\n\r\n##A\r\r\n##B"));
            Assert.Equal(new[] { "" }, MainForm.SplitSections(""));
        }

        [Fact]
        public void TabLabelDropsTheMarkTrimsAndIsCutToTheLongestName()
        {
            // MaxTabNameLength is static and shared, so the old value is restored in finally.
            int old = AppSettings.MaxTabNameLength;
            AppSettings.MaxTabNameLength = 5;
            try
            {
                // "##  Antras skyrius " loses the mark, is trimmed to "Antras skyrius" and cut to
                // 5 characters; a line without a mark is only trimmed and cut.
                Assert.Equal("Antra", MainForm.TabLabel("##  Antras skyrius "));
                Assert.Equal("be ma", MainForm.TabLabel(" be mark"));
            }
            finally
            {
                AppSettings.MaxTabNameLength = old;
            }
        }
    }
}
