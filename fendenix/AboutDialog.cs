/*
 * Builds a fixed-size about box that is centred on its owner. It shows an image, the add-in name,
 * the assembly version, the logged-in user's email and a powered-by line, and OK closes it.
 */
using System.Windows.Forms;

namespace fendenix
{
    /// <summary>
    /// The add-in's name and version, and who is logged in.
    /// </summary>
    public class AboutDialog : Form
    {
        public AboutDialog()
        {
            // The user is read once, here, so the label does not change if the login state changes
            // while the box is open.
            var user = Common.Instance.API.LoggedInUser;
            Text = Properties.Resources.IPP_XLL_WINDOW_NAME;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(320, 150);

            var btnOk = new Button { Text = "OK", Left = 235, Top = 115, DialogResult = DialogResult.OK };
            // The email is shown only when a user object exists and API.LoggedIn is true;
            // otherwise the no-user resource text is shown.
            Controls.AddRange(new Control[] {
                new PictureBox { Image = Properties.Resources.About_box_telnorex_Fusion_ipp, Left = 10, Top = 10, Width = 64, Height = 64, SizeMode = PictureBoxSizeMode.Zoom },
                new Label { Text = Properties.Resources.IPP_XLL_RIBBON_ADDIN_NAME, Left = 85, Top = 10, Width = 225 },
                new Label { Text = "Version " + typeof(AboutDialog).Assembly.GetName().Version, Left = 85, Top = 35, Width = 225 },
                new Label { Text = user != null && Common.Instance.API.LoggedIn ? user.email : Properties.Resources.IPP_XLL_ABOUT_NO_USER, Left = 85, Top = 60, Width = 225 },
                new Label { Text = Properties.Resources.IPP_XLL_POWERED_BY_IPP_TEXT, Left = 85, Top = 85, Width = 225 },
                btnOk });
            // Both Enter and Esc press the same button, so either key closes the box with
            // DialogResult.OK.
            AcceptButton = CancelButton = btnOk;
        }
    }
}
