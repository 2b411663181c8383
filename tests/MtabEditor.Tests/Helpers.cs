/*
 * Test helpers for opening a MainForm on a temporary file with given text and for reaching into
 * form controls. They read a tab's editor text, click buttons or set check boxes found by their
 * caption, and read a FindReplaceForm's result label.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// The program keeps its settings in static fields and the registry, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MtabEditor.Tests
{
    internal static class Helpers
    {
        /// <summary>
        /// Each call writes to a fresh temp file, and the form's title begins with that path, which
        /// tests take from the title.
        /// </summary>
        public static MainForm Open(string text)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return new MainForm(path);
        }

        public static string TabText(MainForm form, int index)
        {
            return ((LineEditorControl)form.Tabs.TabPages[index].Controls[0]).Editor.Text;
        }

        public static void Click(Control parent, string text)
        {
            // Only direct children are searched, and Single throws unless exactly one button has
            // this caption.
            parent.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();
        }

        public static void Check(Control parent, string text, bool value)
        {
            parent.Controls.OfType<CheckBox>().Single(c => c.Text == text).Checked = value;
        }

        public static string Result(FindReplaceForm form)
        {
            // The last Label in Controls order is taken as the result line.
            return form.Controls.OfType<Label>().Last().Text;
        }
    }
}
