/*
 * Shows a modal dialog asking for one line of text and returns which button closed it, with the
 * typed text as an out value. Show builds the form and its controls at fixed pixel positions,
 * waits on ShowDialog, then copies the text out before the using blocks dispose everything.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MtabEditor
{
    public static class InputBox
    {
        public static DialogResult Show(string title, string prompt, string defaultValue, out string result)
        {
            using (Form form = new Form())
            using (Label labelPrompt = new Label())
            using (TextBox textBoxValue = new TextBox())
            using (Button buttonOk = new Button())
            using (Button buttonCancel = new Button())
            {
                form.Text = title;
                form.StartPosition = FormStartPosition.CenterParent;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ShowInTaskbar = false;
                form.Font = new Font("Arial", 10);
                form.ClientSize = new Size(360, 120);

                labelPrompt.Text = prompt;
                labelPrompt.SetBounds(10, 10, 340, 20);
                labelPrompt.AutoSize = false;

                textBoxValue.Text = defaultValue;
                textBoxValue.SetBounds(10, 35, 340, 20);

                buttonOk.Text = "OK";
                // Giving each button a DialogResult makes a click close the modal form with that
                // value, and AcceptButton and CancelButton below map Enter and Escape to the same
                // buttons.
                buttonOk.DialogResult = DialogResult.OK;
                buttonOk.SetBounds(190, 70, 75, 25);

                buttonCancel.Text = "Atšaukti";
                buttonCancel.DialogResult = DialogResult.Cancel;
                buttonCancel.SetBounds(275, 70, 75, 25);

                form.AcceptButton = buttonOk;
                form.CancelButton = buttonCancel;

                form.Controls.AddRange(new Control[] { labelPrompt, textBoxValue, buttonOk, buttonCancel });

                // Selecting the default text lets typing replace it outright.
                textBoxValue.SelectAll();

                DialogResult dialogResult = form.ShowDialog();
                // The text is read even after Cancel, so callers must check the returned result
                // before using it.
                result = textBoxValue.Text;

                return dialogResult;
            }
        }
    }
}
