/*
 * Lays out a password box and a date picker in code and copies their values into the public fields
 * only when OK is clicked. Enter also runs the OK button's Click through AcceptButton, while
 * Cancel or Escape leaves both fields null.
 */
using System;
using System.Windows.Forms;

namespace EmailToCloudStorage
{
    // Asks for the password and the expiration of an upload request.
    public class RequestFileForm : Form
    {
        /// <summary>
        /// Null unless OK was clicked; otherwise the text as typed, which may be empty.
        /// </summary>
        public string mPwd;
        /// <summary>
        /// Null unless OK was clicked; otherwise only the date part, as year-month-day with
        /// zero-padded month and day.
        /// </summary>
        public string mExpiration;

        private TextBox txtPwd = new TextBox();
        private DateTimePicker dtExpiration = new DateTimePicker();

        public RequestFileForm()
        {
            Text = "Request Files";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(300, 120);

            Label lblPwd = new Label();
            lblPwd.Text = "Password:";
            lblPwd.SetBounds(10, 13, 80, 20);
            txtPwd.UseSystemPasswordChar = true;
            txtPwd.SetBounds(95, 10, 195, 20);

            Label lblExpiration = new Label();
            lblExpiration.Text = "Expiration:";
            lblExpiration.SetBounds(10, 48, 80, 20);
            dtExpiration.Format = DateTimePickerFormat.Short;
            // No day before today can be picked; the preset value is seven days ahead.
            dtExpiration.MinDate = DateTime.Today;
            dtExpiration.Value = DateTime.Today.AddDays(7);
            dtExpiration.SetBounds(95, 45, 195, 20);

            Button btnOK = new Button();
            btnOK.Text = "OK";
            btnOK.DialogResult = DialogResult.OK;
            btnOK.SetBounds(130, 85, 75, 25);
            btnOK.Click += new EventHandler(btnOK_Click);

            Button btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.SetBounds(215, 85, 75, 25);

            Controls.AddRange(new Control[] { lblPwd, txtPwd, lblExpiration, dtExpiration, btnOK, btnCancel });
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            mPwd = txtPwd.Text;
            // The time of day is dropped by the format.
            mExpiration = dtExpiration.Value.ToString("yyyy-MM-dd");
        }
    }
}
