using Xunit;
using static MtabEditor.Tests.Helpers;

namespace MtabEditor.Tests
{
    public class FindReplaceTests
    {
        [Fact]
        public void FindNextAndPreviousGoOnThroughTheOtherTabs()
        {
            using (var form = Open("##A\nx\n##B\ny term\n##C\nterm z"))
            {
                FindReplaceForm find = form.ShowFindReplace(false);
                find.SearchText = "term";
                Click(find, "Ieškoti pirmyn");
                Assert.Equal(1, form.Tabs.SelectedIndex);
                Assert.Equal(6, form.CurrentEditor.Editor.SelectionStart);
                Assert.Equal("term", form.CurrentEditor.Editor.SelectedText);
                Assert.StartsWith("Rasta: kortelė \"B\", eilutė 2", Result(find));

                // Backwards from tab B: nothing before it in B or A, so round to the end of C.
                Click(find, "Ieškoti atgal");
                Assert.Equal(2, form.Tabs.SelectedIndex);
                Assert.Equal(4, form.CurrentEditor.Editor.SelectionStart);

                find.SearchText = "nėra";
                Click(find, "Ieškoti pirmyn");
                Assert.Equal("Nerasta: \"nėra\"", Result(find));
                Assert.Equal(2, form.Tabs.SelectedIndex);
            }
        }

        [Fact]
        public void ReplaceAllChangesEveryTabAndReportsTheTotal()
        {
            using (var form = Open("##A\nAlfa alfa\n##B\nalfa\n"))
            {
                // The caret at the very end of a tab that ends with a line break.
                var last = ((LineEditorControl)form.Tabs.TabPages[1].Controls[0]).Editor;
                last.Select(last.TextLength, 0);
                FindReplaceForm find = form.ShowFindReplace(true);
                find.SearchText = "alfa";
                find.ReplaceText = "x";
                Check(find, "Skirti raidžių dydį", true);
                Click(find, "Pakeisti visus");
                Assert.Equal("Pakeista: 2", Result(find));
                Assert.Equal("##A\nAlfa x", form.CurrentEditor.Editor.Text);
                Assert.Equal("##B\nx\n", TabText(form, 1));

                Check(find, "Skirti raidžių dydį", false);
                find.SearchText = "ALFA";
                Click(find, "Pakeisti visus");
                Assert.Equal("Pakeista: 1", Result(find));
                Assert.Equal("##A\nx x", form.CurrentEditor.Editor.Text);
            }
        }

        [Fact]
        public void WithAllTabsOffFindAndReplaceStayInTheCurrentTab()
        {
            using (var form = Open("##A\nterm 1 term\n##B\nterm"))
            {
                FindReplaceForm find = form.ShowFindReplace(true);
                Check(find, "Visose kortelėse", false);
                find.SearchText = "term";
                find.ReplaceText = "T";
                form.CurrentEditor.Editor.Select(11, 4);
                // Replacing the last match of the tab wraps to its first one, not to tab B.
                Click(find, "Pakeisti");
                Assert.Equal(0, form.Tabs.SelectedIndex);
                Assert.Equal("##A\nterm 1 T", form.CurrentEditor.Editor.Text);
                Assert.Equal(4, form.CurrentEditor.Editor.SelectionStart);

                Click(find, "Pakeisti visus");
                Assert.Equal("Pakeista: 1", Result(find));
                Assert.Equal("##B\nterm", TabText(form, 1));
            }
        }

        [Fact]
        public void FindPreviousWrapsWithinTheTabOnlyWhenAsked()
        {
            var editor = new LineEditorControl("a x A");
            Assert.False(editor.FindPrevious("a", false, false));
            Assert.True(editor.FindPrevious("a", false));
            Assert.Equal(4, editor.Editor.SelectionStart);
            Assert.True(editor.FindPrevious("a", true));
            Assert.Equal(0, editor.Editor.SelectionStart);
        }
    }
}
