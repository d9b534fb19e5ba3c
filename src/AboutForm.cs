/*
 * Builds a fixed-size About dialog in code that shows the assembly's product name followed by its
 * version. The single OK button is both accept and cancel button, so Enter, Escape and a click all
 * close the dialog with DialogResult.OK.
 */
using System.Reflection;
using System.Windows.Forms;

namespace EmailToCloudStorage
{
    public class AboutForm : Form
    {
        public AboutForm()
        {
            Assembly assembly = typeof(AboutForm).Assembly;
            Text = "About";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(300, 100);

            Label lblProduct = new Label();
            // GetCustomAttribute returns null when the assembly has no AssemblyProduct attribute,
            // and .Product then throws.
            lblProduct.Text = assembly.GetCustomAttribute<AssemblyProductAttribute>().Product + " " + assembly.GetName().Version;
            lblProduct.SetBounds(10, 20, 280, 20);

            Button btnOK = new Button();
            btnOK.Text = "OK";
            btnOK.DialogResult = DialogResult.OK;
            btnOK.SetBounds(215, 65, 75, 25);

            Controls.AddRange(new Control[] { lblProduct, btnOK });
            AcceptButton = btnOK;
            CancelButton = btnOK;
        }
    }
}
