/*
 * Builds a fixed-size modal About dialog with the program title, a short description, a version
 * label, a build date, a button that opens the readme and a closing button. The build date is read
 * once, at construction, from the file timestamp of the running assembly. The readme button looks
 * for readme.txt beside the program and hands it to the operating system to open, reporting any
 * problem in a message box.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace MtabEditor
{
    public class AboutForm : Form
    {
        public AboutForm()
        {
            Text = "Apie mTab Editor";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Arial", 10F);
            ClientSize = new Size(360, 190);

            var lblTitle = new Label { Text = "mTab Editor", Left = 15, Top = 15, Width = 330, Font = new Font(Font, FontStyle.Bold) };
            var lblDesc = new Label { Text = "Paprastas tekstų redaktorius su Tab'ais pagal \"##\" žymes tekste.", Left = 15, Top = 42, Width = 330, Height = 40 };
            var lblVersion = new Label { Text = "Versija: v.59i", Left = 15, Top = 88, Width = 330 };
            var lblBuild = new Label { Text = "Build data: " + GetBuildDate(), Left = 15, Top = 112, Width = 330 };

            var btnReadme = new Button { Text = "Atverti README...", Left = 15, Top = 145, Width = 150, Height = 28 };
            btnReadme.Click += (s, e) => OpenReadme();

            var btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 255, Top = 145, Width = 90, Height = 28 };
            // Both Enter and Escape press OK, so either key closes the dialog with
            // DialogResult.OK.
            AcceptButton = btnOk;
            CancelButton = btnOk;

            Controls.AddRange(new Control[] { lblTitle, lblDesc, lblVersion, lblBuild, btnReadme, btnOk });

            // Focus moves to OK once the form is on screen, so the first keystroke does not land
            // on the README button.
            Shown += (s, e) => this.ActiveControl = btnOk;
        }

        /// <summary>
        /// Uses the last-write time of the assembly file rather than anything recorded at compile
        /// time, so copying or touching the file changes the shown date; any exception falls back
        /// to a fixed text.
        /// </summary>
        private static string GetBuildDate()
        {
            try
            {
                var path = Assembly.GetExecutingAssembly().Location;
                var date = File.GetLastWriteTime(path);
                return date.ToString("yyyy-MM-dd");
            }
            catch { return "nežinoma"; }
        }

        private void OpenReadme()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "readme.txt");
            // A missing readme gets a warning that shows the full path searched, and nothing is
            // started.
            if (!File.Exists(path))
            {
                MessageBox.Show(this, "readme.txt nerastas šalia programos failo:\n" + path,
                                "mTab Editor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try { System.Diagnostics.Process.Start(path); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Nepavyko atverti readme.txt:\n" + ex.Message,
                                "Klaida", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
