/*
 * Hosts a browser-based sign-in page and turns the page's script events into a login for the
 * add-in. On load, the form exposes a nested LoginCallback to page script and navigates to the
 * configured SSO URL. The page then calls ippClientSubscriber with JSON events. A form_ready event
 * runs OnFormReady off the UI thread, which pushes client details and the saved email back into
 * the page through ippClientPublisher. A tokens event hands the tokens to Login, which stores user
 * settings, logs in through the shared API and closes the form. In silent mode the form stays
 * invisible and closes as soon as the page asks to be displayed.
 */
namespace fendenix
{
    using ixverio;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using System.Runtime.InteropServices;

    public class FederatedLoginDialog : Form
    {
        /// <summary>
        /// When true, the dialog is hidden, gets the tool-window style, and closes on a display
        /// event instead of showing the page.
        /// </summary>
        private bool _silent;
        private System.ComponentModel.IContainer components;
        private WebBrowser wb;

        public FederatedLoginDialog(bool silent = false)
        {
            // A throwaway WebBrowser is created only to read the installed browser engine version.
            // The result is just logged, so a low or unreadable version never stops construction,
            // and the using block disposes the probe control.
            try
            {
                using(var wb = new WebBrowser())
                {
                    if(wb.Version.Major < 11)
                    {
                        log.Error("Minimum supported IE version (11) not available, we detected " + wb.Version.ToString() + ", SSO Login may not work");
                    }
                }
            }
            catch
            {
                // Failure here is _probably fine_, but let's log it anyway
                log.Error("Error detecting IE version, SSO Login may not work");
            }
            // The flag must be set before the window handle exists, because both CreateParams and
            // OnLoad read it.
            _silent = silent;

            this.InitializeComponent();
        }

        /// <summary>
        /// Hidden visibility, no taskbar entry and zero opacity together keep a silent dialog from
        /// being seen. They are applied before base.OnLoad raises Load, which is what starts
        /// navigation.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            if (_silent)
            {
                this.Visible = false;
                this.ShowInTaskbar = false;
                this.Opacity = 0;
            }
            base.OnLoad(e);
        }

        /// <summary>
        /// Handles the page's display event. A silent dialog closes instead of showing the page,
        /// which ends the silent attempt without a login; a visible dialog ignores the event.
        /// </summary>
        private void OnDisplay()
        {
            if (_silent)
            {
                this.Close();
            }
        }

        /// <summary>
        /// Runs on a task started by LoginCallback, so both callees marshal onto the browser's
        /// thread with wb.Invoke. The client id is sent before the saved email.
        /// </summary>
        private void OnFormReady()
        {
            this.SetClientId();
            this.SetSavedEmail();
        }

        /// <summary>
        /// Any exception from storing settings or from the API login is logged and shown as a
        /// login-failed message box. The finally block closes the dialog on success and on failure
        /// alike.
        /// </summary>
        public void Login(string accessToken, string refreshToken, bool isSSO, string userName, bool rememberMe)
        {
            try
            {
                sollaDorConfig.Current.UserName = userName;
                sollaDorConfig.Current.RememberMe = rememberMe;
                // Settings are stored before the API login, so the user name and remember-me
                // choice persist even when TokenLogin throws.
                sollaDorConfig.Store(sollaDorConfig.Current);

                if (Visible)
                {
                    // The wait cursor is set only while the form is visible, so a silent login
                    // leaves the cursor untouched.
                    Cursor.Current = Cursors.WaitCursor;
                }
                
                // Set before TokenLogin, so the API already carries the pause setting when the
                // login runs.
                Common.Instance.API.PauseAllUpdates = sollaDorConfig.Current.PauseUpdatesOnStartup;
                Common.Instance.API.TokenLogin(accessToken, refreshToken, sollaDorConfig.Current.RememberMe);
                Cursor.Current = Cursors.Default;
            }
            catch(Exception e)
            {
                log.Error(e.Message);
                MessageBox.Show(Properties.Resources.IPP_XLL_ERR_LOGIN_FAILED,
                       Properties.Resources.IPP_XLL_WINDOW_NAME,
                       MessageBoxButtons.OK,
                       MessageBoxIcon.Error);
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// Formats the saved user name and a lowercase "true"/"false" remember-me flag into the
        /// autofill resource template. It passes that single string to the page's
        /// ippClientPublisher function.
        /// </summary>
        private void SetSavedEmail()
        {
            wb.Invoke(new MethodInvoker(() =>
            {
                var scriptArgs = new object[1] {string.Format(Properties.Resources.IPP_XLL_SSO_AUTOFILL_STRING,
                    sollaDorConfig.Current.UserName, sollaDorConfig.Current.RememberMe ? "true" : "false")};
                wb.Document.InvokeScript("ippClientPublisher", scriptArgs);
            }));
        }
        /// <summary>
        /// Sends the OAuth client credentials from resources and the API's client app version to
        /// the page. It uses the same ippClientPublisher entry point, formatted by the client-id
        /// resource template.
        /// </summary>
        private void SetClientId()
        {
            wb.Invoke(new MethodInvoker(() =>
            {
                var scriptArgs = new object[1] {string.Format(Properties.Resources.IPP_XLL_SSO_CLIENT_ID_STRING,
                    Properties.Resources.IPP_XLL_OAUTH_CLIENT_ID,
                    Properties.Resources.IPP_XLL_OAUTH_CLIENT_SECRET, Common.Instance.API.ClientAppVersion)};
                wb.Document.InvokeScript("ippClientPublisher", scriptArgs);
            }));
        }

        /// <summary>
        /// The script bridge is wired before navigating. ObjectForScripting must be in place when
        /// the page loads, because page script reaches LoginCallback through window.external.
        /// </summary>
        private void FederatedLoginDialog_Load(object sender, EventArgs e)
        {
            wb.StatusTextChanged += Wb_StatusTextChanged;
            wb.ObjectForScripting = new LoginCallback(this);
            wb.Navigate(sollaDorConfig.Current.GetSSOLoginUrl());
        }

        private void Wb_StatusTextChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Navigation and document-complete events are only logged, with the URL as first given, to
        /// trace the sign-in flow.
        /// </summary>
        private void wb_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            log.Info("NAVIGATED Original: " + e.Url.OriginalString);
        }

        private void wb_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            log.Info("DOC-COMP Original: " + e.Url.OriginalString);
        }

        /// <summary>
        /// Adds the tool-window extended style only in silent mode, which keeps the hidden window
        /// out of the Alt+Tab list.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams ret = base.CreateParams;
                if (_silent)
                {
                    ret.ExStyle |= 0x80; // WS_EX_TOOLWINDOW
                }
                return ret;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FederatedLoginDialog));
            this.wb = new WebBrowser();
            this.SuspendLayout();
            // 
            // wb
            // 
            this.wb.AllowWebBrowserDrop = false;
            this.wb.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
            | AnchorStyles.Left)
            | AnchorStyles.Right)));
            this.wb.IsWebBrowserContextMenuEnabled = false;
            this.wb.Location = new System.Drawing.Point(0, 0);
            this.wb.Margin = new Padding(6);
            this.wb.MinimumSize = new System.Drawing.Size(40, 38);
            this.wb.Name = "wb";
            this.wb.ScriptErrorsSuppressed = true;
            this.wb.Size = new System.Drawing.Size(490, 413);
            this.wb.TabIndex = 0;
            this.wb.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(this.wb_DocumentCompleted);
            this.wb.Navigated += new WebBrowserNavigatedEventHandler(this.wb_Navigated);
            // 
            // FederatedLoginDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(490, 413);
            this.Controls.Add(this.wb);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new Padding(6);
            this.Name = "FederatedLoginDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Please login to Contoso Markets";
            this.Load += new EventHandler(this.FederatedLoginDialog_Load);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Shared with the nested LoginCallback, which logs through FederatedLoginDialog.log.
        /// </summary>
        protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Components for comunicating back to browser
        /// Requirement for a dlg with embedded browser that uses JS inside of html document
        /// </summary>
        [ComVisible(true)]
        public class LoginCallback
        {
            FederatedLoginDialog _parent;
            /// <summary>
            /// Ensures form_ready is acted on at most once per callback instance, even if the page
            /// reports ready again.
            /// </summary>
            bool _emailSent;

            public LoginCallback(FederatedLoginDialog parent)
            {
                _parent = parent;
            }
            /// <summary>
            /// Called by page script with a JSON string whose "event" field selects the action. A
            /// parse error, a missing field, or an exception from Login or Close is caught and
            /// logged, so nothing propagates back into the page. Unknown event names are ignored.
            /// </summary>
            public void ippClientSubscriber(string jsonString)
            {
                FederatedLoginDialog.log.Info("ippClientSubscriber " + jsonString);
                try
                {
                    var results = JObject.Parse(jsonString);
                    var eventString = results["event"].ToString();
                    if ("form_ready" == eventString && !_emailSent)
                    {
                        _emailSent = true;

                        // OnFormReady runs on a separate task, so the page's call returns before
                        // the Invoke-based publisher calls reach it.
                        var t = new Task(() => { _parent.OnFormReady(); });
                        t.Start();
                    }
                    else if ("tokens" == eventString)
                    {
                        // Example: data
                        // {"email":"u","isSSO":"true","access_token":"x","refresh_token":"y"} logs
                        // in as user u. A missing email becomes an empty user name, while a
                        // missing isSSO or token field throws and is only logged.
                        var data = results["data"];
                        var userName = data.Value<string>("email") ?? "";
                        var isSSO = bool.Parse(data["isSSO"].ToString());
                        // Remember-me comes from the stored settings, not from the page, so Login
                        // writes back the value already held.
                        var rememberMe = sollaDorConfig.Current.RememberMe;
                        _parent.Login(data["access_token"].ToString(), data["refresh_token"].ToString(), isSSO, userName, rememberMe);
                    }
                    else if ("display" == eventString)
                    {
                        _parent.OnDisplay();
                    }
                    else if ("close_window" == eventString)
                    {
                        _parent.Close();
                    }
                }
                catch (Exception e)
                {
                    FederatedLoginDialog.log.Error(e);
                }
            }
        }
    }
}
