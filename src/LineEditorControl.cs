/*
 * Implements a text editor control: a RichTextBox with a painted line-number gutter, search and
 * replace, line commands, brace and tag matching, encoding re-interpretation and clipboard
 * helpers. The constructor wires the editor's events so that text changes, key and mouse releases
 * and clicks clear the temporary copy highlight and raise CursorOrTextChanged. Text changes also
 * resize and repaint the gutter and raise Changed unless ApplyStyle is running. Bulk commands
 * build the new text as a string and swap it in through ReplaceEntireText, which keeps the scroll
 * offset and reapplies tab stops. Clicking the gutter copies a line, or its paragraph on a quick
 * second click of the same line, and SetMark colours the copied range until a 500 ms timer or the
 * next interaction removes it through ClearMarkIfAny; _markStart and _markLength are the state
 * those two share.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MtabEditor
{
    /// <summary>
    /// Hosts the editor and the gutter side by side. Public methods act on the editor's current
    /// caret or selection, read its Text and Lines fresh on each call instead of caching them, and
    /// report outcomes to the host through InfoMessage.
    /// </summary>
    public class LineEditorControl : UserControl
    {
        /// <summary>
        /// The single text box every method works on; exposed through Editor so the host can reach
        /// it directly.
        /// </summary>
        private readonly RichTextBox _editor;
        private readonly GutterPanel _gutter;
        /// <summary>
        /// Repaints the gutter every 100 ms while the control is visible, so the line numbers
        /// follow scrolling, for which no handler is attached here.
        /// </summary>
        private readonly Timer _syncTimer;
        /// <summary>
        /// True only while ApplyStyle changes font and colours, so a TextChanged raised by those
        /// changes does not fire Changed.
        /// </summary>
        private bool _suppressChangeNotification;

        /// <summary>
        /// Opening brace to its closer; JumpToMatch uses the key set to decide whether a char is an
        /// opening brace and the value as the char to count against.
        /// </summary>
        private static readonly Dictionary<char, char> OpenToClose = new Dictionary<char, char>
        {
            { '{', '}' }, { '(', ')' }, { '[', ']' }
        };

        /// <summary>
        /// Inverse of OpenToClose, used when the caret sits next to a closing brace.
        /// </summary>
        private static readonly Dictionary<char, char> CloseToOpen = new Dictionary<char, char>
        {
            { '}', '{' }, { ')', '(' }, { ']', '[' }
        };

        /// <summary>
        /// Length of the highlighted range that begins at _markStart; only meaningful while
        /// _markStart is 0 or more.
        /// </summary>
        private int _markLength;

        /// <summary>
        /// Raw SendMessage for the Win32 messages below: redraw on and off, hiding the selection,
        /// and line scrolling.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Same SendMessage entry point with a by-reference POINT, needed for EM_GETSCROLLPOS and
        /// EM_SETSCROLLPOS, which read or write a point through lParam.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessagePoint(IntPtr hWnd, int msg, IntPtr wParam, ref POINT lParam);

        /// <summary>
        /// Layout matches the Win32 POINT passed by reference to the scroll-position messages: two
        /// 32-bit ints, X then Y.
        /// </summary>
        private struct POINT
        {
            public int X;
            public int Y;
        }
        /// <summary>
        /// One-shot timer started by SetMark; its tick stops itself first, then removes the copy
        /// highlight.
        /// </summary>
        private readonly Timer _markAutoClearTimer;
        /// <summary>
        /// WM_SETREDRAW is sent with wParam 0 to stop a window repainting and with 1 to let it
        /// repaint again.
        /// </summary>
        private const int WM_SETREDRAW = 0x000B;
        private const int EM_HIDESELECTION = 0x043F;
        private const int EM_LINESCROLL = 0x00B6;
        private const int EM_GETSCROLLPOS = 0x04DD;
        private const int EM_SETSCROLLPOS = 0x04DE;

        /// <summary>
        /// Filled by SaveCaretPosition and applied by RestoreCaretPosition; the host may also set
        /// them directly before restoring.
        /// </summary>
        public int SavedSelectionStart { get; set; }
        public int SavedSelectionLength { get; set; }

        /// <summary>
        /// Stops a control from repainting until ResumeDrawing; it does nothing before the window
        /// handle exists, because reading Handle would create it.
        /// </summary>
        private void SuspendDrawing(Control control)
        {
            if (control != null && control.IsHandleCreated)
            {
                SendMessage(control.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Turns repainting back on, then invalidates and updates at once, because whatever changed
        /// while redraw was off was never painted.
        /// </summary>
        private void ResumeDrawing(Control control)
        {
            if (control != null && control.IsHandleCreated)
            {
                SendMessage(control.Handle, WM_SETREDRAW, (IntPtr)1, IntPtr.Zero);
                control.Invalidate();
                control.Update();
            }
        }

        /// <summary>
        /// With hide true the rich edit control stops showing its selection highlight; SetMark and
        /// ClearMarkIfAny wrap their temporary selections in this so the moves don't flash.
        /// </summary>
        private void HideRichTextSelection(RichTextBox rtb, bool hide)
        {
            if (rtb != null && rtb.IsHandleCreated)
            {
                SendMessage(rtb.Handle, EM_HIDESELECTION, (IntPtr)(hide ? 1 : 0), IntPtr.Zero);
            }
        }

        // Selection lengths are read as SelectedText.Length throughout: Mono's RichTextBox counts
        // every line break in SelectionLength twice, while Select takes real character counts.
        public void SaveCaretPosition()
        {
            // Stores the start and the real character length, so RestoreCaretPosition can pass
            // them straight back to Select.
            SavedSelectionStart = _editor.SelectionStart;
            SavedSelectionLength = _editor.SelectedText.Length;
        }

        public void RestoreCaretPosition()
        {
            // Reselects the saved range, then focuses the editor and scrolls the caret into view.
            _editor.Select(SavedSelectionStart, SavedSelectionLength);
            _editor.Focus();
            _editor.ScrollToCaret();
        }

        // Click bookkeeping for gutter single vs. double click.
        private int _lastClickLine = -1;
        /// <summary>
        /// Time of the last single gutter click, compared with SystemInformation.DoubleClickTime;
        /// DateTime.MinValue makes the very first click never count as a double click.
        /// </summary>
        private DateTime _lastClickTime = DateTime.MinValue;

        /// <summary>Character index where the last mark (copy highlight) was drawn, or -1 if no mark.</summary>
        private int _markStart = -1;

        /// <summary>
        /// Carries status text for the host to show; most editing commands raise it with a short
        /// result message.
        /// </summary>
        public event EventHandler<string> InfoMessage;
        /// <summary>
        /// Raised on every text edit, except edits made while ApplyStyle runs.
        /// </summary>
        public event EventHandler Changed;
        /// <summary>
        /// Raised after each text change and each key-up, mouse-up or click in the editor, once the
        /// copy highlight has been cleared.
        /// </summary>
        public event EventHandler CursorOrTextChanged;

        public RichTextBox Editor { get { return _editor; } }

        /// <summary>
        /// Builds the editor with wrapping off, both scroll bars, Tab accepted as input and URL
        /// detection off; a null initialText gives an empty editor.
        /// </summary>
        public LineEditorControl(string initialText)
        {
            Dock = DockStyle.Fill;

            // HideSelection false keeps the selection visible while focus is on another control.
            _editor = new RichTextBox
            {
                Dock = DockStyle.Fill,
                WordWrap = false,
                ScrollBars = RichTextBoxScrollBars.Both,
                AcceptsTab = true,
                BorderStyle = BorderStyle.None,
                DetectUrls = false,
                Text = initialText ?? string.Empty,
                HideSelection = false
            };

            // Width 26 is only a starting value; UpdateGutterWidth at the end of the constructor
            // sets the width from the line count.
            _gutter = new GutterPanel
            {
                Dock = DockStyle.Left,
                Width = 26,
                BackColor = SystemColors.Control,
                Cursor = Cursors.Hand
            };
            _gutter.Paint += Gutter_Paint;

            _gutter.MouseDown += Gutter_MouseDown;

            // The order matters here: the highlight range is widened first so the ClearMarkIfAny
            // inside HandleInteraction repaints the whole text, then the gutter is resized for a
            // possibly different digit count and repainted.
            _editor.TextChanged += (s, e) =>
            {
                // An edit may have moved the copy highlight away from its saved range, so the whole
                // text is repainted in the editor colours: the highlight is its only formatting.
                if (_markStart >= 0)
                {
                    // Example: a mark at 40 with length 10 in a 500-char text becomes start 0,
                    // length 500, so the whole text gets the editor colours back.
                    _markStart = 0;
                    _markLength = _editor.TextLength;
                }
                HandleInteraction();
                UpdateGutterWidth();
                _gutter.Invalidate();
                // The highlight, CursorOrTextChanged and gutter steps above still run while
                // ApplyStyle suppresses Changed.
                if (!_suppressChangeNotification)
                {
                    Changed?.Invoke(this, EventArgs.Empty);
                }
            };

            // Key and mouse releases also end the highlight and tell the host the caret may have
            // moved.
            _editor.KeyUp += (s, e) => HandleInteraction();
            _editor.MouseUp += (s, e) => HandleInteraction();
            _editor.Click += (s, e) => HandleInteraction();

            // A right-click moves the caret to the clicked char as a left click would, unless it
            // lands inside the current selection, which then stays selected. The end test uses <=,
            // so a click just after the last selected char still counts as inside.
            _editor.MouseDown += (s, e) =>
            {
                if (e.Button != MouseButtons.Right)
                {
                    return;
                }
                int clicked = _editor.GetCharIndexFromPosition(e.Location);
                bool insideSelection = _editor.SelectionLength > 0 &&
                                       clicked >= _editor.SelectionStart &&
                                       clicked <= _editor.SelectionStart + _editor.SelectedText.Length;
                if (!insideSelection)
                {
                    _editor.Select(clicked, 0);
                }
            };

            _editor.Resize += (s, e) => _gutter.Invalidate();
            _editor.SelectionChanged += (s, e) => _gutter.Invalidate();

            // Ctrl+V goes to SmartPaste, and SuppressKeyPress stops the box's own paste so text is
            // not inserted twice; Shift is not checked, so Ctrl+Shift+V is caught too. Alt+X is
            // swallowed entirely.
            _editor.KeyDown += (s, e) =>
            {
                if (e.Control && e.KeyCode == Keys.V)
                {
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                    SmartPaste();
                }
                else if (e.Alt && e.KeyCode == Keys.X)
                {
                    // Swallow Alt+X.
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                }
            };

            _syncTimer = new Timer { Interval = 100 };
            _syncTimer.Tick += (s, e) =>
            {
                // Skipped while the control is hidden, so no repaint is queued for a gutter that
                // isn't shown.
                if (Visible)
                {
                    _gutter.Invalidate();
                }
            };
            _syncTimer.Start();

            // A copy highlight stays for about half a second after SetMark unless an interaction
            // clears it sooner.
            _markAutoClearTimer = new Timer { Interval = 500 };
            _markAutoClearTimer.Tick += (s, e) =>
            {
                _markAutoClearTimer.Stop();
                ClearMarkIfAny();
            };

            // Add editor before gutter (so it fills the remaining space).
            Controls.Add(_editor);
            Controls.Add(_gutter);

            // Sizes the gutter for the initial text's line count; the font is still the default
            // here, and ApplyStyle recomputes it later.
            UpdateGutterWidth();
        }

        /// <summary>
        /// Both timers are disposed with the control, which stops their ticks from reaching the
        /// editor after disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_syncTimer != null)
                {
                    _syncTimer.Dispose();
                }
                _markAutoClearTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Shared by TextChanged and the key and mouse handlers: any interaction ends the copy
        /// highlight before the host is told.
        /// </summary>
        private void HandleInteraction()
        {
            ClearMarkIfAny();
            CursorOrTextChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Apply font, foreground and background colors to the editor.
        /// </summary>
        public void ApplyStyle(Font font, Color foreColor, Color backColor)
        {
            // Tab stops depend on the font, so they are recomputed inside the suppressed block;
            // the gutter width depends on the font size and is updated afterwards.
            _suppressChangeNotification = true;
            try
            {
                _editor.Font = font;
                _editor.ForeColor = foreColor;
                _editor.BackColor = backColor;
                UpdateTabStopWidth();
            }
            finally
            {
                _suppressChangeNotification = false;
            }

            UpdateGutterWidth();
            _gutter.Invalidate();
        }

        private void UpdateTabStopWidth()
        {
            // Averages the width of ten 'M's to get one character width. Example: if the string
            // measures 90 px, charWidth is 9, tabWidth 72, and the 32 stops fall at 72, 144, …
            // 2304 px. The Max keeps a tab at least 8 px for very small fonts.
            int charWidth = TextRenderer.MeasureText("MMMMMMMMMM", _editor.Font).Width / 10;
            int tabWidth = Math.Max(8, charWidth * 8);
            var tabs = new int[32];
            for (int i = 0; i < tabs.Length; i++)
            {
                tabs[i] = tabWidth * (i + 1);
            }

            // SelectionTabs applies only to the selected text, so the whole text is selected
            // briefly and the previous selection restored afterwards.
            int start = _editor.SelectionStart;
            int length = _editor.SelectedText.Length;
            _editor.SelectAll();
            _editor.SelectionTabs = tabs;
            _editor.Select(start, length);
        }

        /// <summary>
        /// Measures the line count's digits in the gutter font (one point smaller than the
        /// editor's, at least 7) and adds 14 px of padding. Example: going from 999 to 1000 lines
        /// measures "1000" instead of "999" and widens the gutter. Gutter_Paint builds the same
        /// font, so the numbers fit.
        /// </summary>
        private void UpdateGutterWidth()
        {
            // Math.Max keeps an empty editor at the width needed for "1".
            int lineCount = Math.Max(1, _editor.Lines.Length);
            string maxText = lineCount.ToString();
            using (Font gutterFont = new Font(_editor.Font.FontFamily, Math.Max(7f, _editor.Font.Size - 1f)))
            {
                int w = TextRenderer.MeasureText(maxText, gutterFont).Width;
                _gutter.Width = w + 14;
            }
        }

        /// <summary>
        /// Returns the editor's Lines array, the text split at its line breaks.
        /// </summary>
        public string[] GetLines() => _editor.Lines;

        public string GetSelectedOrCurrentLineText()
        {
            var lines = _editor.Lines;
            if (lines.Length == 0)
            {
                return string.Empty;
            }

            GetAffectedLineRange(out int a, out int b);
            if (a < 0)
            {
                return string.Empty;
            }

            // Clamps the last line in case the selection end maps past the final entry of Lines.
            b = Math.Min(b, lines.Length - 1);
            if (a == b)
            {
                return lines[a];
            }

            var sb = new StringBuilder();
            for (int i = a; i <= b; i++)
            {
                sb.Append(lines[i]);
                if (i < b)
                {
                    sb.Append(Environment.NewLine);
                }
            }
            return sb.ToString();
        }

        public void GetCursorPos(out int line, out int col)
        {
            int pos = _editor.SelectionStart;
            line = _editor.Lines.Length == 0 ? 0 : _editor.GetLineFromCharIndex(pos);
            int lineStart = _editor.GetFirstCharIndexFromLine(line);
            col = (pos - lineStart) + 1;
        }

        /// <summary>
        /// Takes a 1-based number and clamps it into range, so 0 or a negative number goes to the
        /// first line and a number that is too large goes to the last; the caret lands at that
        /// line's start.
        /// </summary>
        public void GoToLine(int lineNumber1Based)
        {
            var lines = _editor.Lines;
            if (lines.Length == 0)
            {
                return;
            }

            int idx = Math.Min(Math.Max(lineNumber1Based - 1, 0), lines.Length - 1);
            int start = _editor.GetFirstCharIndexFromLine(idx);
            _editor.Select(start, 0);
            _editor.ScrollToCaret();
            _editor.Focus();
        }

        /// <summary>
        /// Returns the UTF-16 code of the char just after the caret, or -1 when the caret is at the
        /// end of the text. A char outside the Basic Multilingual Plane yields only its first
        /// surrogate.
        /// </summary>
        public int GetCharCodeUnderCursor()
        {
            int pos = _editor.SelectionStart;
            string text = _editor.Text;
            if (pos < 0 || pos >= text.Length)
            {
                return -1;
            }
            return text[pos];
        }

        /// <summary>
        /// Moves the caret to the very start, focuses the editor and scrolls there; FocusAtEnd
        /// below does the same at TextLength.
        /// </summary>
        public void FocusAtStart()
        {
            _editor.Select(0, 0);
            _editor.Focus();
            _editor.ScrollToCaret();
        }
        public void FocusAtEnd()
        {
            _editor.Select(_editor.TextLength, 0);
            _editor.Focus();
            _editor.ScrollToCaret();
        }

        /// <summary>
        /// Returns false for an empty term or when nothing is found, leaving the selection as it
        /// was. A hit becomes the new selection, so repeated calls walk forward through the text.
        /// </summary>
        public bool FindNext(string term, bool matchCase, bool wrapWithinTab = true)
        {
            if (string.IsNullOrEmpty(term))
            {
                return false;
            }

            RichTextBoxFinds opts = matchCase ? RichTextBoxFinds.MatchCase : RichTextBoxFinds.None;
            // The search starts at the end of the current selection. Example: with "ab" selected
            // at 10..12, the next search begins at 12, so the same hit is not found again.
            int searchStart = _editor.SelectionStart + _editor.SelectedText.Length;
            int found = _editor.Find(term, searchStart, opts);
            if (found < 0 && wrapWithinTab)
            {
                // The wrapped pass covers only 0 up to searchStart, the part the first pass
                // skipped.
                found = _editor.Find(term, 0, searchStart, opts);
            }

            return SelectFound(found, term.Length);
        }

        public bool FindPrevious(string term, bool matchCase, bool wrapWithinTab = true)
        {
            if (string.IsNullOrEmpty(term))
            {
                return false;
            }

            RichTextBoxFinds opts = RichTextBoxFinds.Reverse | (matchCase ? RichTextBoxFinds.MatchCase : RichTextBoxFinds.None);
            // Mirror of FindNext: searches the text before the current selection, so repeated
            // calls move back past the last hit. Wrapping covers only the text from searchEnd on.
            int searchEnd = _editor.SelectionStart;
            // With the caret at 0 there is no text before it, so the first pass is skipped and the
            // search goes straight to wrapping.
            int found = searchEnd > 0 ? _editor.Find(term, 0, searchEnd, opts) : -1;
            if (found < 0 && wrapWithinTab)
            {
                // A reverse search from searchEnd to the end of the text returns the last
                // occurrence in that range.
                found = _editor.Find(term, searchEnd, _editor.TextLength, opts);
            }

            return SelectFound(found, term.Length);
        }

        /// <summary>
        /// Selects a match of FindNext or FindPrevious and brings it into view; false when found
        /// is -1.
        /// </summary>
        private bool SelectFound(int found, int length)
        {
            // Any copy highlight is removed first, then the match is selected, scrolled into view
            // and focused.
            if (found >= 0)
            {
                ClearMarkIfAny();
                _editor.Select(found, length);
                _editor.ScrollToCaret();
                _editor.Focus();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces only when the current selection equals the term under the same case rule;
        /// otherwise it just moves to the next hit, so the first call on a fresh selection only
        /// locates. Returns FindNext's result, and didReplace tells whether a replacement happened.
        /// </summary>
        public bool ReplaceCurrentAndFindNext(string term, string replacement, bool matchCase, out bool didReplace)
        {
            didReplace = false;
            if (string.IsNullOrEmpty(term))
            {
                return false;
            }

            // Ordinal comparison, so only case differs between the two modes; no culture rules
            // apply.
            StringComparison cmp = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            bool selectionMatches = _editor.SelectionLength > 0 &&
                                    string.Equals(_editor.SelectedText, term, cmp);
            if (selectionMatches)
            {
                // Select the replacement, so FindNext continues searching right after it.
                int start = _editor.SelectionStart;
                string rep = replacement ?? string.Empty;
                ReplaceSelection(rep);
                // Example: "foo" selected and replaced by "barbaz": the 6-char "barbaz" is
                // selected and FindNext starts after it, so a replacement that contains the term
                // is not matched again at once.
                _editor.Select(start, rep.Length);
                didReplace = true;
            }

            return FindNext(term, matchCase, wrapWithinTab: true);
        }

        /// <summary>
        /// Does nothing when the target's top edge is already inside the client area. Otherwise a
        /// jump to an opening brace or tag uses ScrollToCaret, while a jump to a closing one
        /// scrolls so the target line sits at the bottom of the view, keeping the text above it on
        /// screen.
        /// </summary>
        private void ScrollToTarget(int targetCharIndex, bool toClosing)
        {
            Point pos = _editor.GetPositionFromCharIndex(targetCharIndex);
            int h = _editor.ClientSize.Height;
            if (pos.Y >= 0 && pos.Y < h)
            {
                return;
            }

            if (!toClosing)
            {
                _editor.ScrollToCaret();
                return;
            }

            // LineHeight measures "Ag" in the editor font; the 14 px fallback only keeps the
            // division below from dividing by zero.
            int lineHeight = LineHeight();
            if (lineHeight <= 0)
            {
                lineHeight = 14;
            }
            int visibleLines = Math.Max(1, h / lineHeight);
            int targetLine = _editor.GetLineFromCharIndex(targetCharIndex);
            // The char at (1,1) is the first one visible, so its line is the current top line.
            int topChar = _editor.GetCharIndexFromPosition(new Point(1, 1));
            int topLine = _editor.GetLineFromCharIndex(topChar);
            int newTopLine = Math.Max(0, targetLine - visibleLines + 1);
            int delta = newTopLine - topLine;
            if (delta != 0)
            {
                // EM_LINESCROLL takes the number of lines in lParam; a negative delta scrolls up.
                SendMessage(_editor.Handle, EM_LINESCROLL, IntPtr.Zero, (IntPtr)delta);
            }
        }

        /// <summary>
        /// Replaces the selection with text. The selection is deleted first: Mono's RichTextBox
        /// otherwise keeps its caret at the old selection end, past the end of a shorter last
        /// line, and throws. It also repaints only the changed lines, so the whole box is
        /// invalidated for the lines that moved.
        /// </summary>
        private void ReplaceSelection(string text)
        {
            _editor.SelectedText = string.Empty;
            _editor.SelectedText = text;
            _editor.Invalidate();
        }

        private void ReplaceEntireText(string newText)
        {
            // EM_GETSCROLLPOS fills scrollPos with the current scroll offset, which
            // EM_SETSCROLLPOS writes back after the swap so a bulk edit doesn't jump the view.
            POINT scrollPos = new POINT();
            SendMessagePoint(_editor.Handle, EM_GETSCROLLPOS, IntPtr.Zero, ref scrollPos);

            // Redraw stays off during the swap so the intermediate states are not painted; the
            // finally turns it on even if the swap throws. Callers that care about the selection
            // set it afterwards.
            SendMessage(_editor.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);

            try
            {
                // Selects the whole text and replaces the selection instead of setting Text, so
                // the swap goes through the normal edit path. Select(0, TextLength), not SelectAll:
                // Mono's SelectAll selects nothing when the caret is at the end after a final line
                // break. The tab stops are then reapplied to the new content, because the new text
                // can lose the SelectionTabs set on the old text.
                _editor.Select(0, _editor.TextLength);
                ReplaceSelection(newText ?? string.Empty);
                UpdateTabStopWidth();
                SendMessagePoint(_editor.Handle, EM_SETSCROLLPOS, IntPtr.Zero, ref scrollPos);
            }
            finally
            {
                SendMessage(_editor.Handle, WM_SETREDRAW, (IntPtr)1, IntPtr.Zero);
            }

            _editor.Invalidate();
        }

        /// <summary>
        /// Builds the result in one left-to-right pass over a snapshot of Text: after a hit the
        /// scan resumes past it, so hits never overlap and replacements are never rescanned.
        /// Example: "aaaa" with "aa" replaced by "b" gives "bb" and a count of 2.
        /// </summary>
        public int ReplaceAll(string term, string replacement, bool matchCase)
        {
            if (string.IsNullOrEmpty(term))
            {
                return 0;
            }

            StringComparison cmp = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            string original = _editor.Text;
            var sb = new StringBuilder();
            int pos = 0;
            int count = 0;
            while (pos < original.Length)
            {
                int found = original.IndexOf(term, pos, cmp);
                if (found < 0)
                {
                    sb.Append(original, pos, original.Length - pos);
                    break;
                }
                sb.Append(original, pos, found - pos);
                sb.Append(replacement ?? string.Empty);
                pos = found + term.Length;
                count++;
            }
            // With no hits the editor is left untouched, so no TextChanged or Changed is raised.
            if (count > 0)
            {
                ClearMarkIfAny();
                ReplaceEntireText(sb.ToString());
            }
            return count;
        }

        /// <summary>
        /// Removes the caret's line together with its trailing line break, from its first char to
        /// the next line's first char. On the last line only its text goes, so the break before it
        /// stays and an empty last line remains; the caret goes to where the line began, clamped to
        /// the new length.
        /// </summary>
        public void DeleteCurrentLine()
        {
            var lines = _editor.Lines;
            if (lines.Length == 0)
            {
                return;
            }
            ClearMarkIfAny();
            int idx = _editor.GetLineFromCharIndex(_editor.SelectionStart);
            int start = _editor.GetFirstCharIndexFromLine(idx);
            int end = idx + 1 < lines.Length ? _editor.GetFirstCharIndexFromLine(idx + 1) : _editor.TextLength;
            _editor.Select(start, end - start);
            _editor.SelectedText = string.Empty;
            _editor.SelectionStart = Math.Min(start, _editor.TextLength);
            _editor.SelectionLength = 0;
        }

        /// <summary>
        /// Deletes everything from the caret to the end of the current line, leaving
        /// the newline itself in place. Leaves the caret where it was.
        /// </summary>
        public void DeleteToEndOfLine()
        {
            var lines = _editor.Lines;
            if (lines.Length == 0)
            {
                return;
            }
            int caret = _editor.SelectionStart;
            int lineIndex = _editor.GetLineFromCharIndex(caret);
            if (lineIndex < 0 || lineIndex >= lines.Length)
            {
                return;
            }

            int lineStart = _editor.GetFirstCharIndexFromLine(lineIndex);
            // lineTextEnd stops before the line break. Example: line "hello" starting at 20 with
            // the caret at 22 removes "llo", chars 22 to 24.
            int lineTextEnd = lineStart + lines[lineIndex].Length;

            if (caret >= lineTextEnd)
            {
                // Caret is at (or past) the end of the line - nothing to cut
                return;
            }

            ClearMarkIfAny();
            _editor.Select(caret, lineTextEnd - caret);
            _editor.SelectedText = string.Empty;
            _editor.Select(caret, 0);
        }

        public void ConvertEncoding(bool ansiToUtf8)
        {
            // Works on the selection if there is one, else on the whole text; an empty source only
            // produces an info message.
            bool hasSelection = _editor.SelectionLength > 0;
            string source = hasSelection ? _editor.SelectedText : _editor.Text;

            if (string.IsNullOrEmpty(source))
            {
                InfoMessage?.Invoke(this, "Nėra teksto konvertavimui");
                return;
            }

            string converted = ansiToUtf8 ? ConvertAnsiToUtf8(source) : ConvertUtf8ToAnsi(source);

            ClearMarkIfAny();
            // A selection is replaced and reselected at its new length; the whole-text case goes
            // through ReplaceEntireText to keep the scroll position.
            if (hasSelection)
            {
                int selStart = _editor.SelectionStart;
                ReplaceSelection(converted);
                _editor.Select(selStart, converted.Length);
            }
            else
            {
                ReplaceEntireText(converted);
            }

            string assumption = ansiToUtf8 ? "interpretuota kaip ANSI-1257" : "interpretuota kaip UTF8";
            string scope = hasSelection ? "pažymėtas tekstas" : "visas Tab'as";
            InfoMessage?.Invoke(this, "Konvertuota (" + assumption + ", " + scope + ")");
        }

        /// <summary>
        /// Maps each char back to a single byte via Latin-1 (code page 28591), then re-decodes
        /// that byte buffer as Windows-1257.
        /// </summary>
        private static string ConvertAnsiToUtf8(string s)
        {
            Encoding latin1 = Encoding.GetEncoding(28591);
            // Re-decodes the Latin-1 bytes as Windows-1257. Each char below U+0100 becomes the
            // byte with the same value, so text that was Windows-1257 bytes misread as Latin-1
            // gets its Baltic letters back. Chars above U+00FF have no Latin-1 byte and come back
            // as the encoder's replacement byte.
            Encoding windows1257 = Encoding.GetEncoding(1257);
            byte[] raw = latin1.GetBytes(s);
            return windows1257.GetString(raw);
        }

        /// <summary>
        /// Maps each char back to a single byte via Latin-1 (code page 28591), then re-decodes
        /// that byte buffer as UTF-8.
        /// </summary>
        private static string ConvertUtf8ToAnsi(string s)
        {
            // A run of chars that held the bytes of one UTF-8 sequence collapses into a single
            // char, so the result is usually shorter than the input; byte runs that are not valid
            // UTF-8 come back as U+FFFD.
            byte[] raw = Encoding.GetEncoding(28591).GetBytes(s);
            return Encoding.UTF8.GetString(raw);
        }

        /// <summary>
        /// Needs a non-empty selection, else it shows a warning box and stops. The formatter runs
        /// before any edit, so if it throws, an error box shows its message and the text is left
        /// unchanged; on success the result replaces the selection and stays selected.
        /// </summary>
        public void FormatSelection(Func<string, string> formatter, string formatName)
        {
            if (_editor.SelectionLength <= 0)
            {
                MessageBox.Show(this, "Reikia pažymėti tekstą!", "mTab Editor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string src = _editor.SelectedText;
            string formatted;
            try
            {
                formatted = formatter(src);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Nepavyko suformatuoti kaip " + formatName + ":\n" + ex.Message,
                    "Klaida", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            ClearMarkIfAny();
            int start = _editor.SelectionStart;
            ReplaceSelection(formatted);
            _editor.Select(start, formatted.Length);

            InfoMessage?.Invoke(this, "Tekstas suformatuotas kaip " + formatName);
        }

        /// <summary>
        /// Prefixes each affected line with a zero-padded number, a dot and a space, then rebuilds
        /// the text with Environment.NewLine between lines. A digitWidth of 0 or less pads to the
        /// digit count of the last number. Example: startNumber 8 over three lines gives a width of
        /// 2 and "08. ", "09. ", "10. ".
        /// </summary>
        public void NumberLines(int startNumber, int digitWidth)
        {
            int a, b;
            GetAffectedLineRange(out a, out b);

            var cur = new List<string>(_editor.Lines);
            int count = b - a + 1;
            // On an empty editor GetAffectedLineRange gives -1 for both ends, so count is 1 and
            // the a < 0 test is what stops it.
            if (count <= 0 || a < 0)
            {
                return;
            }

            int maxNum = digitWidth > 0 ? digitWidth : NumberOfDigits(startNumber + count - 1);
            int num = startNumber;
            for (int i = a; i <= b && i < cur.Count; i++)
            {
                string prefix = num.ToString().PadLeft(maxNum, '0') + ". ";
                cur[i] = prefix + cur[i];
                num++;
            }

            ClearMarkIfAny();
            ReplaceEntireText(string.Join(Environment.NewLine, cur));
            InfoMessage?.Invoke(this, string.Format("Sunumeruota eilučių: {0} (nuo {1})", count, startNumber));
        }

        /// <summary>
        /// Zero and negative numbers count as one digit; otherwise it is the decimal length, so 10
        /// gives 2.
        /// </summary>
        private static int NumberOfDigits(int n)
        {
            if (n <= 0)
            {
                return 1;
            }
            return n.ToString().Length;
        }

        /// <summary>
        /// Adds one leading space to each affected line, or removes one where present; lines with
        /// no leading space are left alone on unindent.
        /// </summary>
        public void IndentLines(bool indent)
        {
            bool hasSelection = _editor.SelectionLength > 0;

            int a, b;
            GetAffectedLineRange(out a, out b);

            if (a < 0)
            {
                return;
            }

            var cur = new List<string>(_editor.Lines);
            for (int i = a; i <= b && i < cur.Count; i++)
            {
                if (indent)
                {
                    cur[i] = " " + cur[i];
                }
                else if (cur[i].StartsWith(" "))
                {
                    cur[i] = cur[i].Substring(1);
                }
            }

            ClearMarkIfAny();
            // The rebuild neither adds nor removes lines, so the indexes a and b still point at
            // the same lines, which the reselection below relies on.
            ReplaceEntireText(string.Join(Environment.NewLine, cur));
            if (hasSelection)
            {
                // A prior selection is widened to cover the affected lines in full, up to the next
                // line's first char, so a repeated indent acts on the same lines.
                int selA = Math.Min(a, _editor.Lines.Length - 1);
                int selB = Math.Min(b, _editor.Lines.Length - 1);
                int startIdx = _editor.GetFirstCharIndexFromLine(selA);
                int endIdx = selB + 1 < _editor.Lines.Length
                    ? _editor.GetFirstCharIndexFromLine(selB + 1)
                    : _editor.TextLength;
                _editor.Select(startIdx, Math.Max(0, endIdx - startIdx));
            }
            else
            {
                // Without a selection the caret goes to the start of the first affected line.
                int j = Math.Min(a, _editor.Lines.Length - 1);
                if (j >= 0)
                {
                    _editor.Select(_editor.GetFirstCharIndexFromLine(j), 0);
                }
            }

            InfoMessage?.Invoke(this, indent ? "Eilutės pastumtos" : "Eilutės įtrauktos atgal");
        }

        /// <summary>
        /// Gives -1 for both ends on an empty editor, and the caret's line for both ends when
        /// nothing is selected.
        /// </summary>
        private void GetAffectedLineRange(out int startLine, out int endLine)
        {
            if (_editor.Lines.Length == 0)
            {
                startLine = endLine = -1;
                return;
            }

            if (_editor.SelectionLength > 0)
            {
                int selStart = _editor.SelectionStart;
                int selEnd = _editor.SelectionStart + _editor.SelectedText.Length;
                startLine = _editor.GetLineFromCharIndex(selStart);
                endLine = _editor.GetLineFromCharIndex(selEnd);
                // A multi-line selection ending at the very start of a line doesn't
                // really include that line - don't count it.
                if (endLine > startLine && _editor.GetFirstCharIndexFromLine(endLine) == selEnd)
                {
                    endLine--;
                }
                return;
            }

            startLine = endLine = _editor.GetLineFromCharIndex(_editor.SelectionStart);
        }

        /// <summary>
        /// Checks the char at the caret first, then the one before it, for a brace from the two
        /// tables. An opening brace is matched forward and a closing one backward, counting nesting
        /// of that kind only, and the caret lands just after the chosen brace. Without a brace it
        /// tries the tag around the caret and puts the caret at the start of the opening or closing
        /// tag; toClosing picks which end.
        /// </summary>
        public void JumpToMatch(bool toClosing)
        {
            string text = _editor.Text;
            int pos = _editor.SelectionStart;

            char? charAtCaret = pos < text.Length ? (char?)text[pos] : null;
            char? charBeforeCaret = pos > 0 ? (char?)text[pos - 1] : null;

            char brace = '\0';
            int bracePos = -1;
            if (charAtCaret.HasValue && (OpenToClose.ContainsKey(charAtCaret.Value) || CloseToOpen.ContainsKey(charAtCaret.Value)))
            {
                brace = charAtCaret.Value;
                bracePos = pos;
            }
            else if (charBeforeCaret.HasValue && (OpenToClose.ContainsKey(charBeforeCaret.Value) || CloseToOpen.ContainsKey(charBeforeCaret.Value)))
            {
                brace = charBeforeCaret.Value;
                bracePos = pos - 1;
            }

            if (bracePos >= 0)
            {
                int openPos, closePos;

                if (OpenToClose.ContainsKey(brace))
                {
                    openPos = bracePos;
                    closePos = FindMatchingForward(text, bracePos, brace, OpenToClose[brace]);
                }
                else
                {
                    closePos = bracePos;
                    openPos = FindMatchingBackward(text, bracePos, brace, CloseToOpen[brace]);
                }

                if (openPos < 0 || closePos < 0)
                {
                    InfoMessage?.Invoke(this, "Poros nerasta");
                    return;
                }

                // Example: in "{a}" with the caret at 0 and toClosing, openPos is 0 and closePos
                // 2, so the caret goes to 3.
                int target = (toClosing ? closePos : openPos) + 1;
                _editor.Select(target, 0);
                ScrollToTarget(target, toClosing);
                _editor.Focus();
                InfoMessage?.Invoke(this, toClosing ? "Peršokta prie uždarančio skliaustelio" : "Peršokta prie atidarančio skliaustelio");
                return;
            }

            int tagStart;
            int tagEnd;
            string tagName;
            bool isClosing;
            bool isSelfClosing;
            if (TryGetEnclosingTag(text, pos, out tagStart, out tagEnd, out tagName, out isClosing, out isSelfClosing))
            {
                if (isSelfClosing)
                {
                    InfoMessage?.Invoke(this, "<" + tagName + "/> - savarankiškai užsidarantis tag'as, poros nėra");
                    return;
                }

                int matchStart;
                int matchEnd;
                int openTagPos;
                int closeTagPos;
                bool found;
                // From a closing tag the search runs backward from its start; from an opening tag
                // it runs forward from its end.
                if (isClosing)
                {
                    found = FindMatchingOpenTag(text, tagStart, tagName, out matchStart, out matchEnd);
                    openTagPos = matchStart;
                    closeTagPos = tagStart;
                }
                else
                {
                    found = FindMatchingCloseTag(text, tagEnd, tagName, out matchStart, out matchEnd);
                    openTagPos = tagStart;
                    closeTagPos = matchStart;
                }

                if (!found)
                {
                    InfoMessage?.Invoke(this, "Poros tag'ui <" + tagName + "> nerasta");
                    return;
                }

                int tagTarget = toClosing ? closeTagPos : openTagPos;
                _editor.Select(tagTarget, 0);
                ScrollToTarget(tagTarget, toClosing);
                _editor.Focus();
                InfoMessage?.Invoke(this, toClosing ? "Peršokta prie </" + tagName + ">" : "Peršokta prie <" + tagName + ">");
                return;
            }

            InfoMessage?.Invoke(this, "Kursorius nestovi ant atpažįstamo skliaustelio ar tag'o");
        }

        /// <summary>
        /// Starts on the opening brace so it counts as depth 1; each further opener of the same
        /// kind adds one, each closer removes one, and the closer that returns depth to 0 is the
        /// match, or -1 if none does. Other brace kinds and quotes are not considered: in "({)}"
        /// the '(' at 0 matches the ')' at 2.
        /// </summary>
        private static int FindMatchingForward(string text, int openPos, char openChar, char closeChar)
        {
            int depth = 0;
            for (int i = openPos; i < text.Length; i++)
            {
                if (text[i] == openChar)
                {
                    depth++;
                }
                else if (text[i] == closeChar)
                {
                    depth--;
                    if (depth == 0)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Mirror of FindMatchingForward: starts on the closer at depth 1 and scans left for the
        /// opener that brings the depth back to 0.
        /// </summary>
        private static int FindMatchingBackward(string text, int closePos, char closeChar, char openChar)
        {
            int depth = 0;
            for (int i = closePos; i >= 0; i--)
            {
                if (text[i] == closeChar)
                {
                    depth++;
                }
                else if (text[i] == openChar)
                {
                    depth--;
                    if (depth == 0)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// One tag found by FindAllTagOccurrences: Start is its '&lt;' and End its '&gt;', both
        /// inclusive.
        /// </summary>
        private struct TagOcc
        {
            public int Start;
            public int End;
            public bool IsClosing;
            public bool IsSelfClosing;
        }

        /// <summary>
        /// Finds the last '&lt;' at or before the caret and the first '&gt;' after it, and accepts
        /// them only when the caret lies between them or right after the '&gt;'. The text between
        /// must begin with a letter or '/', which rules out forms such as "&lt;!--" and "&lt;?".
        /// Returns the bracket positions, the name up to whitespace or '/', and the closing and
        /// self-closing flags; "&lt;div class='x'&gt;" gives "div", "&lt;/p&gt;" gives "p" as
        /// closing.
        /// </summary>
        private static bool TryGetEnclosingTag(string text, int caretPos, out int start, out int end, out string tagName, out bool isClosing, out bool isSelfClosing)
        {
            start = end = -1;
            tagName = null;
            isClosing = false;
            isSelfClosing = false;

            // Clamping lets a caret at the very end search from the last char; empty text gives -1
            // and returns false.
            int searchFrom = Math.Min(caretPos, text.Length - 1);
            if (searchFrom < 0)
            {
                return false;
            }

            int lt = text.LastIndexOf('<', searchFrom);
            if (lt < 0)
            {
                return false;
            }

            int gt = text.IndexOf('>', lt);
            if (gt < 0)
            {
                return false;
            }

            if (caretPos < lt || caretPos > gt + 1)
            {
                return false;
            }

            string inner = text.Substring(lt + 1, gt - lt - 1);
            if (inner.Length == 0 || (!char.IsLetter(inner[0]) && inner[0] != '/'))
            {
                return false;
            }

            string content = inner;
            isClosing = content.StartsWith("/");
            if (isClosing)
            {
                content = content.Substring(1);
            }

            // Trailing whitespace is trimmed first, so "<br />" is detected as self-closing.
            string trimmed = content.TrimEnd();
            isSelfClosing = trimmed.EndsWith("/");
            if (isSelfClosing)
            {
                content = trimmed.Substring(0, trimmed.Length - 1);
            }

            content = content.TrimStart();

            int nameEnd = 0;
            while (nameEnd < content.Length && !char.IsWhiteSpace(content[nameEnd]) && content[nameEnd] != '/')
            {
                nameEnd++;
            }
            if (nameEnd == 0)
            {
                return false;
            }

            tagName = content.Substring(0, nameEnd);
            start = lt;
            end = gt;
            return true;
        }

        private static List<TagOcc> FindAllTagOccurrences(string text, string tagName)
        {
            var result = new List<TagOcc>();
            // Matches '<', an optional '/', the escaped name, then a word boundary so searching
            // "b" does not match "<br>", any chars up to the first '>', and an optional '/' just
            // before it. Groups 1 and 2 capture those two slashes. The match is case-sensitive,
            // and the results come in text order, which both matching searches rely on.
            string pattern = @"<(/?)" + Regex.Escape(tagName) + @"\b[^>]*?(/?)>";
            var matches = Regex.Matches(text, pattern);
            foreach (Match m in matches)
            {
                result.Add(new TagOcc
                {
                    Start = m.Index,
                    End = m.Index + m.Length - 1,
                    IsClosing = m.Groups[1].Value == "/",
                    IsSelfClosing = m.Groups[2].Value == "/"
                });
            }
            return result;
        }

        /// <summary>
        /// Walks the occurrences in order, skipping those that start at or before the opening tag's
        /// end and all self-closing ones; same-name openers add to the depth and closers reduce it.
        /// Example: in "&lt;a&gt;&lt;a&gt;&lt;/a&gt;&lt;/a&gt;" from the first tag, the inner
        /// opener makes depth 2, the closer at 6 makes 1, and the closer at 10 makes 0 and is
        /// returned.
        /// </summary>
        private static bool FindMatchingCloseTag(string text, int openTagEnd, string tagName, out int matchStart, out int matchEnd)
        {
            matchStart = matchEnd = -1;
            var occ = FindAllTagOccurrences(text, tagName);
            int depth = 1;
            foreach (var t in occ)
            {
                if (t.Start <= openTagEnd || t.IsSelfClosing)
                {
                    continue;
                }
                if (!t.IsClosing)
                {
                    depth++;
                }
                else
                {
                    depth--;
                    if (depth == 0)
                    {
                        matchStart = t.Start;
                        matchEnd = t.End;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same depth count walked backward from the closing tag, skipping tags at or after its
        /// start and all self-closing ones.
        /// </summary>
        private static bool FindMatchingOpenTag(string text, int closeTagStart, string tagName, out int matchStart, out int matchEnd)
        {
            matchStart = matchEnd = -1;
            var occ = FindAllTagOccurrences(text, tagName);
            int depth = 1;
            for (int i = occ.Count - 1; i >= 0; i--)
            {
                var t = occ[i];
                if (t.Start >= closeTagStart || t.IsSelfClosing)
                {
                    continue;
                }
                if (t.IsClosing)
                {
                    depth++;
                }
                else
                {
                    depth--;
                    if (depth == 0)
                    {
                        matchStart = t.Start;
                        matchEnd = t.End;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Colours a char range with the AppSettings selection colours to show what was copied,
        /// records it in _markStart and _markLength, and starts the auto-clear timer. An earlier
        /// mark is cleared first, and a zero length leaves no mark at all.
        /// </summary>
        private void SetMark(int start, int length)
        {
            ClearMarkIfAny();
            if (length <= 0)
            {
                return;
            }

            try
            {
                // Suppress the native (grey) selection while we manipulate the selection,
                // otherwise it briefly shows whatever we select/clear below.
                HideRichTextSelection(_editor, true);

                _editor.Select(start, length);
                _editor.SelectionColor = AppSettings.SelectionForeColor;
                _editor.SelectionBackColor = AppSettings.SelectionBackColor;
                _markStart = start;
                _markLength = length;

                // The caret ends at the range end with the editor colours set there, so text typed
                // at that point does not take the mark colours.
                _editor.Select(start + length, 0);
                _editor.SelectionColor = _editor.ForeColor;
                _editor.SelectionBackColor = _editor.BackColor;

                // Stop then Start restarts the interval, so a new mark always gets the full 500
                // ms.
                _markAutoClearTimer.Stop();
                _markAutoClearTimer.Start();
            }
            finally
            {
                HideRichTextSelection(_editor, false);
            }
        }

        /// <summary>
        /// Returns at once when no mark is recorded. Otherwise it repaints the recorded range in
        /// the editor's colours, restores the selection that was active before, and forgets the
        /// mark.
        /// </summary>
        private void ClearMarkIfAny()
        {
            if (_markStart < 0)
            {
                return;
            }
            _markAutoClearTimer.Stop();

            try
            {
                HideRichTextSelection(_editor, true);

                int origStart = _editor.SelectionStart;
                int origLength = _editor.SelectedText.Length;

                _editor.Select(_markStart, _markLength);
                _editor.SelectionColor = _editor.ForeColor;
                _editor.SelectionBackColor = _editor.BackColor;

                _editor.Select(origStart, origLength);
                _markStart = -1;
                _markLength = 0;
            }
            finally
            {
                HideRichTextSelection(_editor, false);
            }
        }

        private int CharRangeStart(int line)
        {
            // CharRangeStart and CharRangeEnd bound a line including its line break: the end is
            // the next line's first char, or the text end for the last line.
            return _editor.GetFirstCharIndexFromLine(line);
        }

        private int CharRangeEnd(int line)
        {
            var lines = _editor.Lines;
            if (line + 1 >= lines.Length)
            {
                return _editor.TextLength;
            }
            return _editor.GetFirstCharIndexFromLine(line + 1);
        }

        private int LineHeight()
        {
            // Height of "Ag" in the editor font, used as the row height for gutter painting, hit
            // testing and ScrollToTarget.
            return TextRenderer.MeasureText("Ag", _editor.Font).Height;
        }

        private void Gutter_Paint(object sender, PaintEventArgs e)
        {
            // Draws a number for each line from the top visible one until a line's top falls below
            // the gutter, placing it at the editor's Y of that line's first char so the numbers
            // follow scrolling. Lines touched by the selection get a dark grey fill and a white
            // number, others a dim grey number; each row gets a light bottom rule and the gutter a
            // right border.
            Graphics g = e.Graphics;
            g.Clear(_gutter.BackColor);

            var lines = _editor.Lines;
            if (lines.Length == 0)
            {
                return;
            }

            int selStart = _editor.SelectionStart;
            int selEnd = selStart + _editor.SelectedText.Length;
            int selFirstLine = _editor.GetLineFromCharIndex(selStart);
            // The selection end is exclusive, so a selection ending at the first char of a line
            // does not highlight that line. Example: a selection over chars 10 to 19 uses char 19
            // for the last line; an empty selection highlights only the caret's line.
            int selLastLine = _editor.GetLineFromCharIndex(selEnd > selStart ? selEnd - 1 : selStart);

            // Start at the line shown at the top of the editor; lines scrolled
            // above the gutter are skipped below.
            int topCharIndex = _editor.GetCharIndexFromPosition(new Point(1, 1));
            int firstVisibleLine = _editor.GetLineFromCharIndex(topCharIndex);

            int lineHeight = LineHeight();

            Color selBackColor = Color.FromArgb(85, 85, 85);
            Color selTextColor = Color.White;

            // Same font formula as UpdateGutterWidth, so the measured width and the drawn numbers
            // agree.
            using (Font gutterFont = new Font(_editor.Font.FontFamily, Math.Max(7f, _editor.Font.Size - 1f)))
            using (Pen borderPen = new Pen(Color.Gainsboro))
            using (Pen rightBorderPen = new Pen(ControlPaint.Dark(_gutter.BackColor, 0.1f)))
            using (SolidBrush selBrush = new SolidBrush(selBackColor))
            {
                TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding;

                for (int i = firstVisibleLine; i < lines.Length; i++)
                {
                    int charIdx = _editor.GetFirstCharIndexFromLine(i);
                    // GetFirstCharIndexFromLine gives -1 for a line past the end, which ends the
                    // loop.
                    if (charIdx < 0)
                    {
                        break;
                    }

                    Point p = _editor.GetPositionFromCharIndex(charIdx);
                    if (p.Y > _gutter.Height)
                    {
                        break;
                    }

                    // A line whose row ends above the gutter's top is skipped; one that is partly
                    // visible is still drawn.
                    if (p.Y + lineHeight < 0)
                    {
                        continue;
                    }

                    bool isSelected = (i >= selFirstLine && i <= selLastLine);
                    Rectangle rect = new Rectangle(0, p.Y, _gutter.Width - 1, lineHeight);

                    if (isSelected)
                    {
                        g.FillRectangle(selBrush, rect);
                    }

                    string numText = (i + 1).ToString();
                    Color numColor = isSelected ? selTextColor : Color.DimGray;
                    TextRenderer.DrawText(g, numText, gutterFont, rect, numColor, flags);

                    int bottom = p.Y + lineHeight - 1;
                    g.DrawLine(borderPen, 0, bottom, _gutter.Width, bottom);
                }

                g.DrawLine(rightBorderPen, _gutter.Width - 1, 0, _gutter.Width - 1, _gutter.Height);
            }
        }

        /// <summary>
        /// Maps a Y coordinate inside the gutter to the logical line index shown at that height.
        /// </summary>
        private int LineFromGutterY(int y)
        {
            // Uses the same row layout as Gutter_Paint: each visible line covers lineHeight pixels
            // from its first char's Y. Returns -1 on empty text or when y hits no row, for example
            // below the last line.
            var lines = _editor.Lines;
            if (lines.Length == 0)
            {
                return -1;
            }
            int topChar = _editor.GetCharIndexFromPosition(new Point(1, 1));
            int firstVisibleLine = _editor.GetLineFromCharIndex(topChar);
            int lineHeight = LineHeight();

            for (int i = firstVisibleLine; i < lines.Length; i++)
            {
                int charIdx = _editor.GetFirstCharIndexFromLine(i);
                Point p = _editor.GetPositionFromCharIndex(charIdx);
                if (y >= p.Y && y < p.Y + lineHeight)
                {
                    return i;
                }
                if (p.Y > y)
                {
                    break;
                }
            }
            return -1;
        }

        private void Gutter_MouseDown(object sender, MouseEventArgs e)
        {
            // A second press on the same line within the system double-click time copies its
            // paragraph; otherwise only that line is copied and the line and time are recorded.
            // The first click of a double click has already copied the single line.
            int line = LineFromGutterY(e.Y);
            if (line < 0 || line >= _editor.Lines.Length)
            {
                return;
            }

            DateTime now = DateTime.Now;
            bool isDoubleClick = (line == _lastClickLine) &&
                                 ((now - _lastClickTime).TotalMilliseconds <= SystemInformation.DoubleClickTime);

            if (isDoubleClick)
            {
                CopyParagraph(line);
                // Resetting the line makes a third quick click count as a new single click.
                _lastClickLine = -1;
            }
            else
            {
                CopySingleLine(line);
                _lastClickLine = line;
                _lastClickTime = now;
            }
        }

        /// <summary>
        /// Ctrl+V: if the clipboard holds tab-separated table data, asks the user and inserts a column-aligned
        /// text table instead.
        /// </summary>
        public void SmartPaste()
        {
            // A clipboard error leaves clip null; when no table is found or the user answers No,
            // the text is pasted plainly.
            string clip = null;
            try
            {
                if (Clipboard.ContainsText())
                {
                    clip = Clipboard.GetText();
                }
            }
            catch (ExternalException)
            {
                // Clipboard lock/timing issue with another app - fall back to the plain paste path
            }

            string[][] table;
            int rows;
            int cols;
            if (!string.IsNullOrEmpty(clip) && TryDetectTable(clip, out table, out rows, out cols))
            {
                DialogResult r = MessageBox.Show(FindForm(),
                    string.Format("Iškarpinėje aptikti lentelės tipo duomenys ({0} eilutė(s) × {1} stulpelis(iai)).\n\n", rows, cols) +
                    "Įterpti kaip gražiai suformatuotą (stulpeliais sulygiuotą) lentelę?",
                    "mTab Editor", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (r == DialogResult.Yes)
                {
                    ClearMarkIfAny();
                    // Replaces the current selection, or inserts at the caret. Rows are joined
                    // with "\n", as elsewhere in the editor, and there is no trailing line break.
                    ReplaceSelection(FormatAsTable(table));
                    return;
                }
            }

            PastePlainText();
        }

        private void PastePlainText()
        {
            // Pastes in the Unicode text format when the clipboard holds text, so rich formatting
            // from the source is not pasted; if that check throws or there is no text, the box's
            // default Paste runs.
            try
            {
                if (Clipboard.ContainsText())
                {
                    _editor.Paste(DataFormats.GetFormat(DataFormats.UnicodeText));
                    return;
                }
            }
            catch (ExternalException)
            {
                // Fall back to the generic paste below.
            }
            _editor.Paste();
        }

        /// <summary>
        /// True when text looks like tab-separated table data: at least two columns, and every row has the same column
        /// count.
        /// </summary>
        private static bool TryDetectTable(string text, out string[][] cells, out int rows, out int cols)
        {
            // Normalises CRLF and CR to LF, drops trailing empty lines so a final line break
            // doesn't become a one-column row, and splits each line at tabs. Example:
            // "a\tb\r\nc\td\r\n" gives 2 rows × 2 columns, and the single line "x\ty" counts as a
            // 1 × 2 table. An empty line in the middle has one column and makes the check fail.
            cells = null;
            rows = 0;
            cols = 0;
            var lines = new List<string>(text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'));
            while (lines.Count > 0 && lines[lines.Count - 1].Length == 0)
            {
                lines.RemoveAt(lines.Count - 1);
            }
            if (lines.Count == 0)
            {
                return false;
            }

            var rowsList = new List<string[]>();
            foreach (string l in lines)
            {
                rowsList.Add(l.Split('\t'));
            }
            // The first row fixes the column count; fewer than two columns means plain text.
            int columns = rowsList[0].Length;
            if (columns < 2)
            {
                return false;
            }
            foreach (string[] r in rowsList)
            {
                if (r.Length != columns)
                {
                    return false;
                }
            }

            cells = rowsList.ToArray();
            rows = cells.Length;
            cols = columns;
            return true;
        }

        /// <summary>
        /// Pads every cell with spaces to its column's widest cell and puts two spaces between
        /// columns; the last column is padded too, so lines can end in spaces. Example: rows
        /// "a","bb" and "ccc","d" give "a    bb" and "ccc  d ". Needs at least one row, which
        /// TryDetectTable guarantees.
        /// </summary>
        private static string FormatAsTable(string[][] cells)
        {
            int cols = cells[0].Length;
            int[] widths = new int[cols];
            for (int j = 0; j < cols; j++)
            {
                for (int i = 0; i < cells.Length; i++)
                {
                    widths[j] = Math.Max(widths[j], cells[i][j].Length);
                }
            }

            var sb = new StringBuilder();
            for (int i = 0; i < cells.Length; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    sb.Append(cells[i][j].PadRight(widths[j]));
                    if (j < cols - 1)
                    {
                        sb.Append("  ");
                    }
                }
                if (i < cells.Length - 1)
                {
                    sb.Append("\n");
                }
            }
            return sb.ToString();
        }

        private static void SetClipboardTextSafe(string text)
        {
            // Clipboard.SetText throws ExternalException when another application is
            // holding the clipboard open - ignore it.
            try
            {
                // Clipboard.SetText rejects null or empty text, so an empty line is copied as a
                // single space.
                Clipboard.SetText(string.IsNullOrEmpty(text) ? " " : text);
            }
            catch (ExternalException)
            {
            }
        }

        private void CopySingleLine(int line)
        {
            var lines = _editor.Lines;
            if (line < 0 || line >= lines.Length)
            {
                return;
            }

            // The clipboard gets the line without its break, while the mark covers the line and
            // its break.
            SetClipboardTextSafe(lines[line]);
            SetMark(CharRangeStart(line), CharRangeEnd(line) - CharRangeStart(line));
            InfoMessage?.Invoke(this, string.Format("{0}-ta eilutė nukopijuota", line + 1));
        }

        private void CopyParagraph(int clickedLine)
        {
            var lines = _editor.Lines;
            if (clickedLine < 0 || clickedLine >= lines.Length)
            {
                return;
            }

            if (string.IsNullOrEmpty(lines[clickedLine]))
            {
                InfoMessage?.Invoke(this, "Tuščia eilutė - nėra ką kopijuoti");
                return;
            }

            bool firstLineIsTitle = lines.Length != 0 && lines[0].StartsWith("##");

            int start = clickedLine;
            while (start > 0)
            {
                int next = start - 1;
                if (string.IsNullOrEmpty(lines[next]) || (next == 0 && firstLineIsTitle && clickedLine != 0))
                {
                    break;
                }
                start = next;
            }

            int end = clickedLine;
            while (end < lines.Length - 1)
            {
                if (string.IsNullOrEmpty(lines[end + 1]))
                {
                    break;
                }
                end++;
            }

            var block = new string[end - start + 1];
            Array.Copy(lines, start, block, 0, block.Length);

            SetClipboardTextSafe(string.Join(Environment.NewLine, block));
            SetMark(CharRangeStart(start), CharRangeEnd(end) - CharRangeStart(start));

            InfoMessage?.Invoke(this, start == end
                ? string.Format("{0}-ta eilutė nukopijuota", start + 1)
                : string.Format("Nukopijuotos eilutės nuo {0} iki {1}", start + 1, end + 1));
        }

        /// <summary>
        /// Move the caret and collapse any selection.
        /// </summary>
        public void SetSelectionStart(int pos)
        {
            // Collapses the selection at pos; pos goes to the SelectionStart setter unchecked.
            if (_editor != null)
            {
                _editor.SelectionStart = pos;
                _editor.SelectionLength = 0;
            }
        }

        /// <summary>
        /// Double-buffered panel for the line-number gutter, to avoid flicker while it is repainted.
        /// </summary>
        private class GutterPanel : Panel
        {
            /// <summary>
            /// UserPaint with AllPaintingInWmPaint routes all drawing through Paint, where
            /// Gutter_Paint clears the background itself, and OptimizedDoubleBuffer draws
            /// off-screen first.
            /// </summary>
            public GutterPanel()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                UpdateStyles();
            }
        }
    }
}
