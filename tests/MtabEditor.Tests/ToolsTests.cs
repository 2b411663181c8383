/*
 * Tests LineEditorControl's line tools on controls built straight from text, without a form. It
 * covers numbering, indenting, line deletion, going to a line, encoding repair, JSON and XML
 * formatting, brace and tag matching, table detection and gutter copying. Tools that report
 * through the InfoMessage event are checked by capturing the message in a lambda. Private members
 * are reached through CallPrivate.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace MtabEditor.Tests
{
    public class ToolsTests
    {
        /// <summary>
        /// A Type target selects a non-public static method invoked without an instance; any other
        /// target selects an instance method on its runtime type. The name must match exactly one
        /// such method. Out arguments are written back into the args array.
        /// </summary>
        private static object CallPrivate(object target, string name, params object[] args)
        {
            var flags = BindingFlags.NonPublic | (target is Type ? BindingFlags.Static : BindingFlags.Instance);
            Type type = target as Type ?? target.GetType();
            return type.GetMethod(name, flags).Invoke(target is Type ? null : target, args);
        }

        [Fact]
        public void NumberLinesSkipsTheLineWhereTheSelectionEnds()
        {
            var editor = new LineEditorControl("t\na\nb\nc\nz");
            string info = null;
            editor.InfoMessage += (s, m) => info = m;
            // In "t\na\nb\nc\nz", offsets 2..8 cover "a\nb\nc\n" and end at the start of "z", so
            // only the three lines between are numbered. They start at 9, and numbers are
            // zero-padded to the width of 11.
            editor.Editor.Select(2, 6);
            editor.NumberLines(9, 0);
            Assert.Equal("t\n09. a\n10. b\n11. c\nz", editor.Editor.Text);
            Assert.Equal("Sunumeruota eilučių: 3 (nuo 9)", info);
        }

        [Fact]
        public void IndentAndUnindentActOnTheSelectedLinesAndKeepThemSelected()
        {
            var editor = new LineEditorControl("t\na\n b\nz");
            // Offsets 2..6 span "a\n b", the two middle lines. Indenting adds one space to each
            // and reselects the whole lines, including the final newline.
            editor.Editor.Select(2, 4);
            editor.IndentLines(true);
            Assert.Equal("t\n a\n  b\nz", editor.Editor.Text);
            Assert.Equal(" a\n  b\n", editor.Editor.SelectedText);
            editor.IndentLines(false);
            // The second unindent strips the last space from " b" and leaves "a", which has none,
            // unchanged.
            editor.IndentLines(false);
            Assert.Equal("t\na\nb\nz", editor.Editor.Text);
        }

        [Fact]
        public void LineDeletionAndGoToLine()
        {
            var editor = new LineEditorControl("a\nbb\ncde");
            // Offset 3 lies in "bb", so that line and its newline go. In "a\ncde", offset 3 is
            // before "de", and only those two characters are removed.
            editor.Editor.Select(3, 0);
            editor.DeleteCurrentLine();
            Assert.Equal("a\ncde", editor.Editor.Text);
            editor.Editor.Select(3, 0);
            editor.DeleteToEndOfLine();
            Assert.Equal("a\nc", editor.Editor.Text);
            // Line numbers are clamped: 99 lands at the start of the last line, at offset 2, and 0
            // lands at offset 0.
            editor.GoToLine(99);
            Assert.Equal(2, editor.Editor.SelectionStart);
            editor.GoToLine(0);
            Assert.Equal(0, editor.Editor.SelectionStart);
        }

        [Fact]
        public void EncodingRepairOfTheSelectionOrTheWholeTab()
        {
            var editor = new LineEditorControl("Ðiaurë");
            editor.ConvertEncoding(true);
            Assert.Equal("Šiaurė", editor.Editor.Text);

            editor = new LineEditorControl("x Å¡ilas\ny");
            // With false, only the selected six characters are repaired. The shorter result is
            // reselected, with five characters.
            editor.Editor.Select(2, 6);
            editor.ConvertEncoding(false);
            Assert.Equal("x šilas\ny", editor.Editor.Text);
            Assert.Equal("šilas", editor.Editor.SelectedText);
        }

        [Fact]
        public void FormatSelectionAsJsonAndXml()
        {
            var editor = new LineEditorControl("a\n{\"a\":[1,2]}\n<a><b/></a>");
            // The 11 characters are exactly the JSON object. Formatting indents by two spaces and
            // leaves the surrounding lines alone.
            editor.Editor.Select(2, 11);
            editor.FormatSelection(MainForm.FormatJson, "JSON");
            Assert.Equal("a\n{\n  \"a\": [\n    1,\n    2\n  ]\n}\n<a><b/></a>", editor.Editor.Text);
            // The last 11 characters are "<a><b/></a>". The XML output writes "<b />" and uses
            // two-space indents.
            editor.Editor.Select(editor.Editor.TextLength - 11, 11);
            editor.FormatSelection(MainForm.FormatXml, "XML");
            Assert.EndsWith("}\n<a>\n  <b />\n</a>", editor.Editor.Text);
        }

        [Fact]
        public void JumpToMatchingBraceAndTag()
        {
            var editor = new LineEditorControl("f(x (y)) <div><div/><div>t</div></div><br />");
            string info = null;
            editor.InfoMessage += (s, m) => info = m;
            // The caret before "(" at 1 jumps to 8, just past its ")" at 7, passing the inner pair
            // at 4 and 6. Going back from 8 lands at 2, just past the "(".
            editor.Editor.Select(1, 0);
            editor.JumpToMatch(true);
            Assert.Equal(8, editor.Editor.SelectionStart);
            editor.JumpToMatch(false);
            Assert.Equal(2, editor.Editor.SelectionStart);

            // The self-closing <div/> and the nested pair do not end the outer <div>.
            editor.Editor.Select(9, 0);
            editor.JumpToMatch(true);
            Assert.Equal(32, editor.Editor.SelectionStart);
            editor.JumpToMatch(false);
            Assert.Equal(9, editor.Editor.SelectionStart);

            // Offset 40 is inside "<br />". The caret stays put, and the message names the tag in
            // "<br/>" form.
            editor.Editor.Select(40, 0);
            editor.JumpToMatch(true);
            Assert.Equal(40, editor.Editor.SelectionStart);
            Assert.StartsWith("<br/> - savarankiškai", info);
        }

        [Fact]
        public void TableDetectionNeedsTwoColumnsInEveryRow()
        {
            // Slots 1 to 3 are out parameters filled by the call. Slot 2 gets the column count, 2
            // here. CRLF is accepted and trailing empty lines are ignored.
            var args = new object[] { "a\tbb\r\nccc\td\n\n", null, 0, 0 };
            Assert.True((bool)CallPrivate(typeof(LineEditorControl), "TryDetectTable", args));
            Assert.Equal(2, args[2]);
            // Column one is padded to its widest cell, "ccc", plus two spaces, giving five
            // characters. The last column is only padded to "bb"'s width, with no gap after it.
            Assert.Equal("a    bb\nccc  d ", CallPrivate(typeof(LineEditorControl), "FormatAsTable", args[1]));
            // A row with a single cell rejects the whole text, and text without tabs is rejected
            // as well.
            Assert.False((bool)CallPrivate(typeof(LineEditorControl), "TryDetectTable", "a\tb\nc", null, 0, 0));
            Assert.False((bool)CallPrivate(typeof(LineEditorControl), "TryDetectTable", "a\nb", null, 0, 0));
        }

        [Fact]
        public void GutterCopiesTheLineOrTheParagraphBelowTheTitle()
        {
            var editor = new LineEditorControl("##T\nl1\nl2\n\nl3");
            // Line indices start at 0, so 2 is "l2".
            CallPrivate(editor, "CopySingleLine", 2);
            Assert.Equal("l2", Clipboard.GetText());
            // A paragraph ends at the blank line and does not take in the "##" title line above.
            // Clicking the title itself copies the title with its paragraph. Lines are joined with
            // Environment.NewLine, not "\n".
            CallPrivate(editor, "CopyParagraph", 2);
            Assert.Equal("l1" + Environment.NewLine + "l2", Clipboard.GetText());
            CallPrivate(editor, "CopyParagraph", 0);
            Assert.Equal(string.Join(Environment.NewLine, "##T", "l1", "l2"), Clipboard.GetText());
        }
    }
}
