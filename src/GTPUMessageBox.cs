/*
 * Builds a modeless message box. The two public Show overloads turn either a MessageBoxButtons
 * value or a list of button texts into parallel arrays of texts and results, and the private Show
 * builds the form from them. Each button's click stores its result in a local shared with the
 * FormClosed handler and then closes the form. That handler passes the stored result to the
 * callback, so closing the box by its window frame reports None. Show returns as soon as the box
 * is displayed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DRAVEVIO.Robotics.Tps.Windows.Forms
{
    public class MessageBoxEventArgs : EventArgs
    {
        public MessageBoxEventArgs(DialogResult dialogResult)
        {
            DialogResult = dialogResult;
        }

        public DialogResult DialogResult { get; private set; }
    }

    public delegate void MessageBoxEventHandler(object sender, MessageBoxEventArgs e);

    /// <summary>
    /// The pendant's message box. It does not block: Show opens the box and returns, and the
    /// answer comes through the callback when a button closes the box. A box closed by its window
    /// answers DialogResult.None.
    /// </summary>
    public static class GTPUMessageBox
    {
        public static void Show(Control owner, MessageBoxEventHandler callback, string text, string caption,
            MessageBoxIcon icon, MessageBoxButtons buttons)
        {
            // Only YesNo gives two buttons; every other MessageBoxButtons value, OKCancel and
            // YesNoCancel included, gives a single OK button.
            if (buttons == MessageBoxButtons.YesNo)
                Show(callback, text, caption, icon, new string[] { "Yes", "No" }, new DialogResult[] { DialogResult.Yes, DialogResult.No });
            else
                Show(callback, text, caption, icon, new string[] { "OK" }, new DialogResult[] { DialogResult.OK });
        }

        // Null buttons give one OK button; otherwise the buttons answer OK, Cancel, Abort, ... in turn.
        public static void Show(Control owner, MessageBoxEventHandler callback, string text, string caption,
            MessageBoxIcon icon, string[] buttons)
        {
            // A null result array makes the private Show derive each result from the button's
            // index.
            Show(callback, text, caption, icon, buttons ?? new string[] { "OK" }, null);
        }

        /// <summary>
        /// buttons and results are read by the same index, so a non-null results array needs at
        /// least as many entries as buttons.
        /// </summary>
        private static void Show(MessageBoxEventHandler callback, string text, string caption,
            MessageBoxIcon icon, string[] buttons, DialogResult[] results)
        {
            Form box = new Form();
            box.Text = caption;
            box.FormBorderStyle = FormBorderStyle.FixedDialog;
            box.StartPosition = FormStartPosition.CenterScreen;
            box.ClientSize = new Size(380, 150);
            box.TopMost = true;

            Label label = new Label();
            label.Text = text;
            label.Dock = DockStyle.Fill;
            label.Padding = new Padding(10);
            // Docking lays out the last-added control first, so the picture and the button row
            // claim their edges before this Fill label takes what is left.
            box.Controls.Add(label);

            // Hand and Stop have the same value as Error, Exclamation as Warning and Asterisk as
            // Information, so they match too; None gives no picture.
            Icon image = icon == MessageBoxIcon.Error ? SystemIcons.Error : icon == MessageBoxIcon.Warning ? SystemIcons.Warning
                : icon == MessageBoxIcon.Information ? SystemIcons.Information : icon == MessageBoxIcon.Question ? SystemIcons.Question : null;
            if (image != null)
                box.Controls.Add(new PictureBox { Image = image.ToBitmap(), Dock = DockStyle.Left, Width = 50, SizeMode = PictureBoxSizeMode.CenterImage });

            FlowLayoutPanel row = new FlowLayoutPanel();
            row.Dock = DockStyle.Bottom;
            row.Height = 40;
            // Buttons are added from last to first and flow from the right, so the array's first
            // button ends up leftmost: for {"Yes","No"}, No is placed at the right edge and Yes to
            // its left.
            row.FlowDirection = FlowDirection.RightToLeft;
            box.Controls.Add(row);

            // Stays None unless a button sets it before the close.
            DialogResult answer = DialogResult.None;
            for (int i = buttons.Length - 1; i >= 0; i--)
            {
                // Declared inside the loop so each click handler captures its own value; the for
                // variable i is shared by all iterations and would be -1 by the time any button is
                // clicked. Without results, index 0 gives OK (1), index 1 Cancel (2) and index 2
                // Abort (3).
                DialogResult result = results != null ? results[i] : (DialogResult)(i + 1);
                Button button = new Button();
                button.Text = buttons[i];
                // answer is set before Close because closing the form raises FormClosed, which
                // reads it.
                button.Click += delegate { answer = result; box.Close(); };
                row.Controls.Add(button);
            }

            box.FormClosed += delegate
            {
                // A null callback is allowed; the box then just closes. The sender passed is the
                // box form.
                if (callback != null)
                    callback(box, new MessageBoxEventArgs(answer));
            };
            // Show is modeless and no owner is set; TopMost keeps the box above the other windows.
            box.Show();
        }
    }
}
