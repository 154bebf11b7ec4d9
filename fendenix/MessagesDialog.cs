/*
 * Lists API.Messages by Title. Selecting a message puts its HTML into a read-only box and enables
 * Hide only for closeable messages. Hide calls API.HideMessage and then rebuilds the list.
 */
using System;
using System.Windows.Forms;
using ixverio;

namespace fendenix
{
    /// <summary>
    /// Lists the server's messages to the user; a closeable one can be hidden for good.
    /// </summary>
    public class MessagesDialog : Form
    {
        private readonly ListBox listMessages = new ListBox { Left = 10, Top = 10, Width = 380, Height = 120, DisplayMember = "Title" };
        private readonly TextBox textBody = new TextBox { Left = 10, Top = 135, Width = 380, Height = 80, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        /// <summary>
        /// Hide starts disabled because no message is selected at first.
        /// </summary>
        private readonly Button btnHide = new Button { Text = "Hide", Left = 234, Top = 225, Enabled = false };

        public MessagesDialog()
        {
            Text = Properties.Resources.IPP_XLL_WINDOW_NAME;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(400, 260);

            var btnClose = new Button { Text = "Close", Left = 315, Top = 225, DialogResult = DialogResult.Cancel };
            listMessages.SelectedIndexChanged += (s, e) =>
            {
                var msg = listMessages.SelectedItem as WebMessage;
                // The HTML is shown as plain text, not rendered.
                textBody.Text = msg != null ? msg.HTML : "";
                btnHide.Enabled = msg != null && msg.Closeable;
            };
            btnHide.Click += btnHide_Click;
            Controls.AddRange(new Control[] { listMessages, textBody, btnHide, btnClose });
            CancelButton = btnClose;
            // The list is filled once here with nothing selected, so the body starts empty.
            FillList();
        }

        private void FillList()
        {
            listMessages.Items.Clear();
            // When Messages is null, the list stays empty.
            if (Common.Instance.API.Messages != null)
            {
                listMessages.Items.AddRange(Common.Instance.API.Messages.ToArray());
            }
        }

        private void btnHide_Click(object sender, EventArgs e)
        {
            var msg = listMessages.SelectedItem as WebMessage;
            if (msg != null)
            {
                Common.Instance.API.HideMessage(msg);
                // The list is rebuilt from API.Messages, so the hidden message disappears only if
                // HideMessage removed it from that collection.
                FillList();
            }
        }
    }
}
