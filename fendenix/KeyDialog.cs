/*
 * Lists the encryption keys of the API's folders. Choosing a folder refills the key list, and
 * picking a key copies its name into the Name box. Add, Change and Delete act on the selected
 * folder through Apply, which shows any exception and refills the list afterwards. The dialog uses
 * the API passed in, not Common.Instance.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using ixverio;

namespace fendenix
{
    /// <summary>
    /// The encryption keys of each folder: listed, added, changed (new passphrase) and deleted.
    /// </summary>
    public class KeyDialog : Form
    {
        private readonly ComboBox comboFolder = new ComboBox { Left = 90, Top = 12, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Name" };
        private readonly ListBox listKeys = new ListBox { Left = 90, Top = 40, Width = 200, Height = 80, DisplayMember = "Name" };
        private readonly TextBox textName = new TextBox { Left = 90, Top = 128, Width = 200 };
        /// <summary>
        /// The passphrase is masked as it is typed.
        /// </summary>
        private readonly TextBox textPassphrase = new TextBox { Left = 90, Top = 156, Width = 200, UseSystemPasswordChar = true };

        public KeyDialog(API api)
        {
            Text = Properties.Resources.IPP_XLL_WINDOW_NAME;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(302, 226);

            var btnAdd = new Button { Text = "Add", Left = 10, Top = 190 };
            var btnChange = new Button { Text = "Change", Left = 88, Top = 190 };
            var btnDelete = new Button { Text = "Delete", Left = 166, Top = 190 };
            var btnClose = new Button { Text = "Close", Left = 244, Top = 190, Width = 50, DialogResult = DialogResult.Cancel };
            // The key is built from the text in the boxes at the moment of the click.
            btnAdd.Click += (s, e) => Apply(f => f.Keys.Add(new EncryptionKey(textName.Text, textPassphrase.Text)));
            // The existing key is found by the Name text and replaced by a key with that same
            // name, so only its passphrase can change here.
            btnChange.Click += (s, e) => Apply(f => f.Keys.Update(textName.Text, new EncryptionKey(textName.Text, textPassphrase.Text)));
            // Delete uses the name alone; the Passphrase box is ignored.
            btnDelete.Click += (s, e) => Apply(f => f.Keys.Delete(textName.Text));
            // This handler is attached before the combo is filled, so selecting index 0 in the
            // constructor already lists the first folder's keys.
            comboFolder.SelectedIndexChanged += (s, e) => FillKeys();
            listKeys.SelectedIndexChanged += (s, e) =>
            {
                // Only the name is copied; the Passphrase box keeps whatever was typed.
                var key = listKeys.SelectedItem as EncryptionKey;
                if (key != null) textName.Text = key.Name;
            };
            Controls.AddRange(new Control[] {
                new Label { Text = "Folder", Left = 10, Top = 15, Width = 78 }, comboFolder,
                new Label { Text = "Keys", Left = 10, Top = 43, Width = 78 }, listKeys,
                new Label { Text = "Name", Left = 10, Top = 131, Width = 78 }, textName,
                new Label { Text = "Passphrase", Left = 10, Top = 159, Width = 78 }, textPassphrase,
                btnAdd, btnChange, btnDelete, btnClose });
            // No AcceptButton is set, so Enter runs none of the three actions.
            CancelButton = btnClose;

            comboFolder.Items.AddRange(api.Folders.ToArray());
            if (comboFolder.Items.Count > 0)
            {
                comboFolder.SelectedIndex = 0;
            }
        }

        private Folder SelectedFolder
        {
            get { return comboFolder.SelectedItem as Folder; }
        }

        private void FillKeys()
        {
            listKeys.Items.Clear();
            // A folder whose Keys is null shows an empty list.
            if (SelectedFolder != null && SelectedFolder.Keys != null)
            {
                listKeys.Items.AddRange(SelectedFolder.Keys.ToArray());
            }
        }

        private void Apply(Action<Folder> change)
        {
            // An empty name makes all three actions return without calling the folder or
            // refreshing the list. The passphrase is not checked.
            if (SelectedFolder == null || string.IsNullOrEmpty(textName.Text))
            {
                return;
            }
            try
            {
                change(SelectedFolder);
            }
            catch (Exception ex)
            {
                // Only the exception message is shown, and the dialog stays open.
                MessageBox.Show(this, ex.Message, Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // The list is refilled after both success and failure, so it always shows the folder's
            // current Keys.
            FillKeys();
        }
    }
}
