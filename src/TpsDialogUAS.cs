/*
 * Logs a user on to the controller. The constructor lays out the user and password fields and a
 * logon button, with texts taken from the TPS resources. Logon_Click rejects an empty user name,
 * then opens a controller only for one Logon call. Any exception from that call is shown in a
 * message box, and the method returns. On success the method starts the site's system items and
 * closes the form that contains the control. The message box does not block, so the dialog stays
 * usable while a warning is shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DRAVEVIO.Robotics.Tps.Resources;
using DRAVEVIO.Robotics.Tps.Windows.Forms;
using DRAVEVIO.Robotics.WinCore.TPAppFwk.Base;
using Dcl = DRAVEVIO.Robotics.Dcl;

namespace DRAVEVIO.Robotics.Tps.Controls
{
    /// <summary>
    /// The access dialog: logs a user on to the controller. A good logon starts the site's system
    /// items and closes the dialog; a refused one is shown and the dialog stays.
    /// </summary>
    public class TpsDialogUAS : TpsControl
    {
        private readonly ITafSite _site;
        private readonly TpsResourceManager _res = new TpsResourceManager();
        private readonly TextBox _user = new TextBox();
        private readonly TextBox _password = new TextBox();

        public TpsDialogUAS(ITafSite site)
        {
            _site = site;
            // The title is also used as the caption of this dialog's message boxes.
            Text = _res.GetString("UAS_TXT_TITLE");
            Size = new Size(300, 110);

            Controls.Add(new Label { Text = _res.GetString("UAS_TXT_USER"), Location = new Point(10, 13), AutoSize = true });
            _user.SetBounds(100, 10, 190, 20);
            Controls.Add(_user);

            Controls.Add(new Label { Text = _res.GetString("UAS_TXT_PASSWORD"), Location = new Point(10, 43), AutoSize = true });
            _password.SetBounds(100, 40, 190, 20);
            _password.UseSystemPasswordChar = true;
            Controls.Add(_password);

            Button logon = new Button();
            logon.Text = _res.GetString("UAS_TXT_LOGON");
            logon.SetBounds(190, 72, 100, 28);
            logon.Click += new EventHandler(Logon_Click);
            Controls.Add(logon);
        }

        private void Logon_Click(object sender, EventArgs e)
        {
            // Only the empty string is refused here; a name made of spaces goes on to Logon.
            if (_user.Text == string.Empty)
            {
                GTPUMessageBox.Show(this, null, _res.GetString("UAS_TXT_NOUSER"), Text, MessageBoxIcon.Warning, MessageBoxButtons.OK);
                return;
            }
            try
            {
                // The controller object lives only for the Logon call and is disposed whether the
                // call returns or throws.
                using (Dcl.Controller c = new Dcl.Controller())
                {
                    c.Logon(_user.Text, _password.Text);
                }
            }
            catch (Exception ex)
            {
                // Any exception type lands here; the resource format gets the user name as {0} and
                // the exception's message as {1}.
                GTPUMessageBox.Show(this, null, string.Format(_res.GetString("UAS_TXT_LOGONFAILED"), _user.Text, ex.Message),
                    Text, MessageBoxIcon.Error, MessageBoxButtons.OK);
                return;
            }
            // Reached only after a logon that did not throw. FindForm gives null when the control
            // is not on a form, and then nothing is closed.
            _site.StartSysItems();
            Form window = FindForm();
            if (window != null)
                window.Close();
        }
    }
}
