/*
 * Provides a modeless find-and-replace tool window that collects the search text, replacement text
 * and options. It then raises FindNext, FindPrevious, ReplaceOne or ReplaceAll, and its owner does
 * the actual work and reports back through ShowResult. Before each event the current texts are
 * recorded in most-recent-first histories of up to 20 entries, which are kept as multi-string
 * registry values and offered in the combo box drop-downs. ShowReplaceRow shows or hides the
 * replace row, relaying out the controls and resizing the window. A user close only hides the
 * window, so one instance and its state can be reused.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MtabEditor
{
    public class FindReplaceForm : Form
    {
        private readonly ComboBox cmbFind;
        private readonly ComboBox cmbReplace;
        private readonly CheckBox chkMatchCase;
        private readonly CheckBox chkAllTabs;
        private readonly Label    lblReplace;

        private readonly Button btnFindNext;
        private readonly Button btnFindPrev;
        private readonly Button btnReplace;
        private readonly Button btnReplaceAll;
        private readonly Button btnClose;
        private readonly Label  lblResult;

        /// <summary>
        /// Backs ShowReplaceRow; UpdateLayout reads it to decide which controls are visible and
        /// where they sit.
        /// </summary>
        private bool _showReplaceRow;

        private const string RegistryKeyPath = @"Software\mTabEditor\FindHistory";

        private const int MaxHistoryCount = 20;

        private List<string> _findHistory = new List<string>();
        private List<string> _replaceHistory = new List<string>();

        /// <summary>
        /// These events carry no data; handlers read SearchText, ReplaceText, MatchCase and
        /// SearchAllTabs from the form.
        /// </summary>
        public event EventHandler FindNext;
        public event EventHandler FindPrevious;
        public event EventHandler ReplaceOne;
        public event EventHandler ReplaceAll;

        /// <summary>
        /// Moves the window vertically when it overlaps the given screen rectangle. It first tries
        /// 10 pixels below the rectangle, and 10 pixels above it if below would run past the
        /// working area. For a rectangle from 580 to 600 on a 768-high working area with a 220-high
        /// form, 610 + 220 exceeds 768, so Top becomes 580 - 220 - 10 = 350. Only Top changes, and
        /// an empty rectangle does nothing.
        /// </summary>
        public void EnsureNotObscuring(Rectangle textScreenRect)
        {
            if (textScreenRect.IsEmpty) return;

            if (this.Bounds.IntersectsWith(textScreenRect))
            {
                var workingArea = Screen.FromControl(this).WorkingArea;

                int newTop = textScreenRect.Bottom + 10;
                if (newTop + this.Height > workingArea.Bottom)
                {
                    newTop = textScreenRect.Top - this.Height - 10;
                }

                // If neither side fits, the window goes 10 pixels below the top of the working
                // area, even if it still overlaps there.
                if (newTop < workingArea.Top)
                    newTop = workingArea.Top + 10;

                this.Top = newTop;
            }
        }

        public string SearchText
        {
            get { return cmbFind.Text; }
            set { cmbFind.Text = value; }
        }

        public string ReplaceText
        {
            get { return cmbReplace.Text; }
            set { cmbReplace.Text = value; }
        }

        public bool MatchCase
        {
            get { return chkMatchCase.Checked; }
        }

        public bool SearchAllTabs
        {
            get { return chkAllTabs.Checked; }
        }

        public bool ShowReplaceRow
        {
            get { return _showReplaceRow; }
            set { _showReplaceRow = value; UpdateLayout(); }
        }

        public FindReplaceForm()
        {
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.Font = new Font("Arial", 10F);
            this.ShowInTaskbar = false;

            // Histories are loaded before the combo boxes are built, so their drop-downs and
            // initial texts can be filled from them.
            _findHistory = LoadHistoryFromRegistry("FindHistory");
            _replaceHistory = LoadHistoryFromRegistry("ReplaceHistory");

            var lblFind = new Label { Text = "Rasti:", Left = 10, Top = 15, Width = 70 };
            cmbFind = new ComboBox { Left = 90, Top = 12, Width = 400, DropDownStyle = ComboBoxStyle.DropDown };
            cmbFind.Items.AddRange(_findHistory.ToArray());
            if (_findHistory.Count > 0)
                cmbFind.Text = _findHistory[0];
            // Enter in the search box starts a search, with Shift meaning backwards. The key is
            // marked handled and suppressed so it goes no further.
            cmbFind.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    OnFindTriggered(e.Shift);
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            };

            lblReplace = new Label { Text = "Pakeisti į:", Left = 10, Top = 45, Width = 70 };
            cmbReplace = new ComboBox { Left = 90, Top = 42, Width = 400, DropDownStyle = ComboBoxStyle.DropDown };
            cmbReplace.Items.AddRange(_replaceHistory.ToArray());
            if (_replaceHistory.Count > 0)
                cmbReplace.Text = _replaceHistory[0];
            cmbReplace.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    OnReplaceTriggered();
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            };

            // Each time the window becomes visible, the old result message is cleared and the
            // search text is focused and selected, ready to be typed over.
            this.VisibleChanged += (s, e) =>
            {
                if (this.Visible)
                {
                    ClearResult();
                    FocusSearchBox();
                }
            };

            chkMatchCase = new CheckBox { Text = "Skirti raidžių dydį", Left = 90, Top = 72, Width = 200 };
            chkAllTabs = new CheckBox { Text = "Visose kortelėse", Left = 90, Top = 96, Width = 200, Checked = true };

            btnFindNext = new Button { Text = "Ieškoti pirmyn", Width = 110, Height = 30 };
            btnFindNext.Click += (s, e) => OnFindTriggered(false);

            btnFindPrev = new Button { Text = "Ieškoti atgal", Width = 100, Height = 30 };
            btnFindPrev.Click += (s, e) => OnFindTriggered(true);

            btnReplace = new Button { Text = "Pakeisti", Width = 70, Height = 30 };
            btnReplace.Click += (s, e) => OnReplaceTriggered();

            btnReplaceAll = new Button { Text = "Pakeisti visus", Width = 100, Height = 30 };
            btnReplaceAll.Click += (s, e) => OnReplaceAllTriggered();

            btnClose = new Button { Text = "Uždaryti", Width = 105, Height = 30 };
            btnClose.Click += (s, e) => Hide();

            lblResult = new Label
            {
                Text = "",
                Left = 10,
                Top = 158,
                Width = 480,
                Height = 20,
                TextAlign = ContentAlignment.MiddleLeft
            };

            Controls.AddRange(new Control[]
            {
                lblFind, cmbFind,
                lblReplace, cmbReplace,
                chkMatchCase, chkAllTabs,
                btnFindNext, btnFindPrev, btnReplace, btnReplaceAll, btnClose,
                lblResult
            });

            AcceptButton = btnFindNext;
            CancelButton = btnClose;

            cmbFind.TextChanged += CmbFind_TextChanged;

            Shown += (s, e) =>
            {
                CmbFind_TextChanged(this, EventArgs.Empty);
            };

            // The search text was set from history before this handler was attached, so the
            // handler is called directly to set the buttons' initial enabled state. The Shown
            // handler repeats this once the form first appears.
            CmbFind_TextChanged(this, EventArgs.Empty);

            FormClosing += (s, e) =>
            {
                // Only a user close is turned into Hide; closes for other reasons, such as the
                // owner closing or the application exiting, go ahead normally.
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    Hide();
                }
            };

            UpdateLayout();
        }

        /// <summary>
        /// The search text is recorded in history before the event is raised, so a search that
        /// finds nothing is still remembered.
        /// </summary>
        private void OnFindTriggered(bool isPrevious)
        {
            SaveSearchTextToHistory();

            if (isPrevious)
                FindPrevious?.Invoke(this, EventArgs.Empty);
            else
                FindNext?.Invoke(this, EventArgs.Empty);
        }

        private void OnReplaceTriggered()
        {
            SaveSearchTextToHistory();
            SaveReplaceTextToHistory();
            ReplaceOne?.Invoke(this, EventArgs.Empty);
        }

        private void OnReplaceAllTriggered()
        {
            SaveSearchTextToHistory();
            SaveReplaceTextToHistory();
            ReplaceAll?.Invoke(this, EventArgs.Empty);
        }

        private void SaveSearchTextToHistory()
        {
            var text = cmbFind.Text;
            // Blank or whitespace-only search text is not recorded, while SaveReplaceTextToHistory
            // rejects only empty text, so a replacement made of spaces is kept.
            if (string.IsNullOrWhiteSpace(text)) return;

            _findHistory = AddAndSaveHistory("FindHistory", text, _findHistory);

            // The drop-down is rebuilt from the reordered history, and the typed text is set again
            // so it stays in the edit box after the items are replaced.
            cmbFind.Items.Clear();
            cmbFind.Items.AddRange(_findHistory.ToArray());
            cmbFind.Text = text;
        }

        private void SaveReplaceTextToHistory()
        {
            var text = cmbReplace.Text;
            if (string.IsNullOrEmpty(text)) return;

            _replaceHistory = AddAndSaveHistory("ReplaceHistory", text, _replaceHistory);

            cmbReplace.Items.Clear();
            cmbReplace.Items.AddRange(_replaceHistory.ToArray());
            cmbReplace.Text = text;
        }

        /// <summary>
        /// Clears the previous result and enables the four action buttons only while the search
        /// text has at least one non-whitespace character.
        /// </summary>
        private void CmbFind_TextChanged(object sender, EventArgs e)
        {
            ClearResult();

            bool hasText = !string.IsNullOrWhiteSpace(cmbFind.Text);
            if (btnFindNext  != null) btnFindNext.Enabled  = hasText;
            if (btnFindPrev  != null) btnFindPrev.Enabled  = hasText;
            if (btnReplace   != null) btnReplace.Enabled   = hasText;
            if (btnReplaceAll != null) btnReplaceAll.Enabled = hasText;
        }

        /// <summary>
        /// In find-only mode the replace controls are hidden, not moved. The remaining controls
        /// shift up 30 pixels, so the window is 27 pixels shorter (158 instead of 185).
        /// </summary>
        private void UpdateLayout()
        {
            lblReplace.Visible = _showReplaceRow;
            cmbReplace.Visible = _showReplaceRow;
            btnReplace.Visible = _showReplaceRow;
            btnReplaceAll.Visible = _showReplaceRow;
            Text = _showReplaceRow ? "Rasti ir pakeisti" : "Rasti";
            if (_showReplaceRow)
            {
                chkMatchCase.Top = 72;
                chkAllTabs.Top = 96;

                btnFindNext.Left = 5;
                btnFindNext.Top = 124;

                btnFindPrev.Left = 120;
                btnFindPrev.Top = 124;

                btnReplace.Left = 225;
                btnReplace.Top = 124;

                btnReplaceAll.Left = 300;
                btnReplaceAll.Top = 124;

                btnClose.Left = 405;
                btnClose.Top = 124;

                lblResult.Top = 158;

                ClientSize = new Size(520, 185);
            }
            else
            {
                chkMatchCase.Top = 42;
                chkAllTabs.Top = 66;

                btnFindNext.Left = 95;
                btnFindNext.Top = 94;

                btnFindPrev.Left = 210;
                btnFindPrev.Top = 94;

                btnClose.Left = 315;
                btnClose.Top = 94;

                lblResult.Top = 128;

                ClientSize = new Size(520, 158);
            }
        }

        public void ShowResult(string text, bool found)
        {
            lblResult.Text = text;
            // Found results show in dark green and misses in red; ClearResult empties the text but
            // leaves the colour for the next call to set.
            lblResult.ForeColor = found ? Color.DarkGreen : Color.Firebrick;
        }

        public void ClearResult()
        {
            lblResult.Text = "";
        }

        public void FocusSearchBox()
        {
            cmbFind.Focus();
            cmbFind.SelectAll();
        }

        private List<string> LoadHistoryFromRegistry(string valueName)
        {
            var list = new List<string>();
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
                {
                    if (key != null)
                    {
                        // A value stored as anything other than a string array reads as null here
                        // and leaves the history empty. At most 20 stored entries are kept.
                        var history = key.GetValue(valueName) as string[];
                        if (history != null)
                        {
                            list.AddRange(history.Take(MaxHistoryCount));
                        }
                    }
                }
            }
            catch
            {
            }
            return list;
        }

        /// <summary>
        /// Moves newItem to the front of the history, removing exact case-sensitive duplicates,
        /// then trims to 20 and writes the whole list as a multi-string value. The passed list is
        /// changed in place, but a trimmed copy may be returned instead, so callers must keep the
        /// return value. For ["a", "b", "c"] and "b", the result is ["b", "a", "c"].
        /// </summary>
        private List<string> AddAndSaveHistory(string valueName, string newItem, List<string> currentHistory)
        {
            if (string.IsNullOrEmpty(newItem)) return currentHistory;

            currentHistory.RemoveAll(x => string.Equals(x, newItem, StringComparison.Ordinal));

            currentHistory.Insert(0, newItem);

            if (currentHistory.Count > MaxHistoryCount)
                currentHistory = currentHistory.Take(MaxHistoryCount).ToList();

            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
                {
                    if (key != null)
                    {
                        key.SetValue(valueName, currentHistory.ToArray(), RegistryValueKind.MultiString);
                    }
                }
            }
            catch
            {
            }
            return currentHistory;
        }
    }
}
