/*
 * Asks for a folder from API.Folders and a page name. OK is enabled only while a folder is
 * selected and the trimmed name is non-empty. After OK, the caller reads SelectedFolder and
 * NewPageName.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace fendenix
{
    /// <summary>
    /// Asks for a folder and the name of a new page; the caller creates it.
    /// </summary>
    public class CreatePageDialog : Form
    {
        /// <summary>
        /// DropDownList allows no typed text, so SelectedItem is either one of the API's folders or
        /// null. DisplayMember shows each folder by its Name.
        /// </summary>
        private readonly ComboBox comboFolder = new ComboBox { Left = 90, Top = 12, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Name" };
        private readonly TextBox textName = new TextBox { Left = 90, Top = 40, Width = 200 };

        public CreatePageDialog()
        {
            Text = "New page";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            ClientSize = new System.Drawing.Size(302, 104);

            // OK starts disabled; only the check handler enables it.
            var btnOk = new Button { Text = "OK", Left = 134, Top = 70, DialogResult = DialogResult.OK, Enabled = false };
            var btnCancel = new Button { Text = "Cancel", Left = 215, Top = 70, DialogResult = DialogResult.Cancel };
            // The check uses the trimmed name, so a name of "  " has Length 0 and keeps OK
            // disabled.
            EventHandler check = (s, e) => btnOk.Enabled = SelectedFolder != null && NewPageName.Length > 0;
            // The handlers are attached before the folders are added, so selecting index 0 below
            // already runs the check.
            comboFolder.SelectedIndexChanged += check;
            textName.TextChanged += check;
            Controls.AddRange(new Control[] {
                new Label { Text = "Folder", Left = 10, Top = 15, Width = 78 }, comboFolder,
                new Label { Text = "Page name", Left = 10, Top = 43, Width = 78 }, textName,
                btnOk, btnCancel });
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            comboFolder.Items.AddRange(Common.Instance.API.Folders.ToArray());
            // With no folders nothing is selected, so OK can never be enabled.
            if (comboFolder.Items.Count > 0)
            {
                comboFolder.SelectedIndex = 0;
            }
        }

        public ixverio.Folder SelectedFolder
        {
            // Null while no folder is selected.
            get { return comboFolder.SelectedItem as ixverio.Folder; }
        }

        public string NewPageName
        {
            get { return textName.Text.Trim(); }
        }
    }
}
