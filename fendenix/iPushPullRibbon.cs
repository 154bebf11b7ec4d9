/*
 * Builds and drives an Excel ribbon tab and a cell context menu for pushing and pulling worksheet
 * ranges to and from pages held by the shared API in Common.Instance.API. Button clicks go to
 * login/logout, pause/resume, snapshot, help and push/pull handlers, which pick a page through
 * PageSelectionDialog and then either write worksheet functions or call the manual push/pull
 * managers. The static PageSelectionDialog.SelectedPage remembers the last chosen page, and the
 * dynamic "Push to"/"Pull from" menu items reuse it. Login and logout events from the API do not
 * touch the ribbon directly; they send a custom message, and the message handler calls
 * UpdateRibbonUx to reset every button's enabled state. AddInStartup must run after the module is
 * constructed: it subscribes to those events first and only then tries a saved or silent login.
 * Excel's AfterCalculate and WorkbookBeforeClose events flush pending pushes through
 * Common.Instance.
 */
namespace fendenix
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using AddinExpress.MSO;
    using ixverio;
    using Microsoft.Office.Interop.Excel;
    using Newtonsoft.Json;
    using System.Drawing;
    using System.Runtime.InteropServices.ComTypes;
    using System.Threading;
    using System.Diagnostics;
    using Microsoft.Win32;
    using log4net;
    using System.Reflection;
    using Excel = global::Microsoft.Office.Interop.Excel;
    using Office = global::Microsoft.Office.Core;

    /// <summary>
    /// The Guid and ProgId identify this module as a COM class, which AddinRegister and
    /// AddinUnregister below register and remove through Add-in Express.
    /// </summary>
    [Guid("DE8FE5D9-255D-4A04-8435-300411999D12")] // Must generate a new Guid when creating a new Add-In (in Visual Studio: Tools->Create GUID)
    [ProgId("telnorex.iPushPullRibbon")]
    public class iPushPullRibbon : AddinExpress.MSO.ADXAddinModule
    {

        /// <summary>
        /// One logger keyed on the declaring type serves every instance; most handlers below log
        /// failures here instead of letting exceptions reach Excel.
        /// </summary>
        protected static readonly        ILog                    log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Custom message id 0x0400 + 1, one above the Windows WM_USER base; OniPushPullLoginChange
        /// sends it and iPushPullRibbon_OnSendMessage matches it, so both sides must keep using
        /// this same field.
        /// </summary>
        private static readonly int     WM_IPP_LOGIN_CHANGE = 0x0400 + 1;

        #region Add-in Express automatic code

        private ADXRibbonGroup ctrlGroupEncryption;
        private ADXRibbonButton btnKeys;
        private ADXRibbonGroup ctrlGroupArchive;
        private ADXRibbonButton btnSnapshot;
        private ADXRibbonGroup ctrlGroupStatic;
        private ADXExcelAppEvents adxExcelEvents;
        private ADXRibbonButton btnManagedShare;
        private ADXRibbonButton btnManageShare;
        private ADXRibbonGroup ctrlGroupHelp;
        private ADXRibbonButton btnHelp;
        private ADXRibbonButton btnStartHere;
        private ADXRibbonButton btnMyPages;
        private ADXRibbonButton btnMessages;
        /// <summary>
        /// Controls pick icons by integer position in whichever list their ImageList names, so
        /// reordering the images in either list changes the icon of every control that uses that
        /// position.
        /// </summary>
        private System.Windows.Forms.ImageList ippRibbonImages64;
        private ADXRibbonSplitButton btnPush;
        private ADXRibbonMenu adxPushMenu;
        private ADXRibbonButton btnManualPush;
        private ADXRibbonButton btnLivePush;
        private ADXRibbonSplitButton btnPull;

        private ADXRibbonMenu adxPullMenu;
        private ADXRibbonButton btnManualPull;
        private ADXRibbonButton btnLivePull;
        private ADXRibbonContextMenu ippRibbonContextMenu;

        private ADXRibbonMenuSeparator ippRibbonContextSeparator;
        private ADXRibbonMenu adxRibbonMenuPush;
        private ADXRibbonMenu adxRibbonMenuPull;
        private ADXRibbonMenu adxRibbonMenuPushManual;
        private ADXRibbonMenu adxRibbonMenuPushLive;
        private ADXRibbonButton adxRibbonButtonPushInstantTo;
        private ADXRibbonButton adxRibbonButtonPushInstantChoose;
        private ADXRibbonButton adxRibbonButtonPushInstantNewPage;
        private ADXRibbonButton adxRibbonButtonPushLiveTo;
        private ADXRibbonButton adxRibbonButtonPushLiveChoose;
        private ADXRibbonButton adxRibbonButtonPushLiveNew;
        private ADXRibbonMenu adxRibbonMenuPullManual;
        private ADXRibbonMenu adxRibbonMenuPullLive;
        private ADXRibbonButton adxRibbonButtonPullInstantFrom;
        private ADXRibbonButton adxRibbonButtonPullInstantChoose;
        private ADXRibbonButton adxRibbonButtonPullLiveFrom;
        private ADXRibbonButton adxRibbonButtonPullLiveChoose;
        private System.Windows.Forms.ImageList ippRibbonImages32;
        private ADXRibbonButton btnManagedPush;
        private ADXRibbonButton btnManagedPull;
        private ADXRibbonMenu adxRibbonMenuShare;
        private ADXRibbonButton adxRibbonButtonShareRemove;
        private ADXRibbonButton adxRibbonButtonShareFormulas;
        private ADXRibbonSplitButton btnShare;
        private ADXRibbonMenu adxShareMenu;
        private ADXRibbonTab iPushPullRibbonTab;
        private ADXRibbonGroup ctrlGroupLogin;
        private ADXRibbonButton btnLogin;
        private ADXRibbonButton btnLogout;
        private ADXRibbonGroup ctrlGroupStartStop;
        private ADXRibbonButton btnStart;
        private ADXRibbonButton btnStop;
        private ADXRibbonButton btnAbout;


        private System.ComponentModel.IContainer components;
        #region Component Designer generated code

        /// <summary>
        /// Hidden federated login dialog created by AddInStartup when SSO is on and a user name is
        /// stored; btnLogin_OnClick closes it and sets it back to null before showing an
        /// interactive dialog, so the two never coexist.
        /// </summary>
        private FederatedLoginDialog _silentLoginDialog = null;

        /// <summary>
        /// Visual styles are enabled and the configuration is loaded before the controls are built,
        /// so sollaDorConfig.Current is ready for every handler that reads it later.
        /// </summary>
        public iPushPullRibbon()
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            sollaDorConfig.Load();

            InitializeComponent();
            DisplayAlerts = false;
        }

        /// <summary>
        /// Shared handler for both OnLogin and OnLogout. Instead of updating controls inside the
        /// API event, it sends WM_IPP_LOGIN_CHANGE so UpdateRibbonUx runs from the module's own
        /// OnSendMessage handler.
        /// </summary>
        private void OniPushPullLoginChange(object sender, EventArgs args)
        {
            this.SendMessage(iPushPullRibbon.WM_IPP_LOGIN_CHANGE);
        }

        /// <summary>
        /// Reads the login and pause flags once and derives every login-dependent button from them.
        /// Example: logged in and paused gives Start on and Pause off; logged out leaves Login as
        /// the only enabled button among these. Having no open workbook overrides Push, Pull, Share
        /// and Manage to off even when logged in. Any exception is only logged, so the ribbon may
        /// keep a partly updated state.
        /// </summary>
        void UpdateRibbonUx()
        {
            bool isLoggedIn = Common.Instance.API.LoggedIn;
            bool isPaused = Common.Instance.API.PauseAllUpdates;
            try
            {
                // Logging out forgets the last chosen page, so the dynamic "Push to"/"Pull from"
                // items hide on their next OnCreate.
                if (!isLoggedIn)
                {
                    PageSelectionDialog.ClearSelection();
                }
                btnStart.Enabled = isLoggedIn && isPaused;
                btnStop.Enabled = isLoggedIn && !isPaused;
                btnLogout.Enabled = isLoggedIn;
                btnLogin.Enabled = !isLoggedIn;
                btnKeys.Enabled = isLoggedIn;
                btnSnapshot.Enabled = isLoggedIn;
                btnMyPages.Enabled = isLoggedIn;
                btnPush.Enabled = isLoggedIn;
                btnPull.Enabled = isLoggedIn;
                btnShare.Enabled = isLoggedIn;
                btnManageShare.Enabled = isLoggedIn;
                // With no workbook open there is no selection to push or pull, so these stay off
                // whatever the login state is.
                if (ExcelApp.Workbooks.Count < 1)
                {
                    btnPull.Enabled = false;
                    btnPush.Enabled = false;
                    btnShare.Enabled = false;
                    btnManageShare.Enabled = false;
                }

                // The email is shown only when a user object exists; otherwise the group falls
                // back to the log-in prompt naming the configured environment.
                if (isLoggedIn && Common.Instance.API.LoggedInUser != null)
                {
                    this.ctrlGroupLogin.Caption = Common.Instance.API.LoggedInUser.email;
                }
                else
                {
                    this.ctrlGroupLogin.Caption = "Please log in to " + sollaDorConfig.Current.GetEnvironmentText();
                }

                // A full recalculation after login makes every worksheet function re-evaluate now
                // that the API can serve it.
                if (isLoggedIn)
                {
                    ExcelApp.CalculateFull();
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Creates every control in the shared components container, then sets captions, icons and
        /// key tips and nests them: the tab holds the groups, each group holds its buttons, and
        /// each split button owns its drop-down menu. The cell context menu holds the Pull menu,
        /// whose Manual and Live submenus are dynamic and rebuilt through OnCreate. Buttons that
        /// need a login start disabled until UpdateRibbonUx runs. Module events (initialize,
        /// startup complete, shutdown, send message) and Excel events (AfterCalculate,
        /// CommandBarsUpdate, WorkbookBeforeClose) are hooked at the end.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(iPushPullRibbon));
            this.iPushPullRibbonTab = new AddinExpress.MSO.ADXRibbonTab(this.components);
            this.ctrlGroupLogin = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.btnLogin = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.ippRibbonImages64 = new System.Windows.Forms.ImageList(this.components);
            this.btnLogout = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.ctrlGroupStatic = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.btnPull = new AddinExpress.MSO.ADXRibbonSplitButton(this.components);
            this.adxPullMenu = new AddinExpress.MSO.ADXRibbonMenu(this.components);
            this.btnManualPull = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.ippRibbonImages32 = new System.Windows.Forms.ImageList(this.components);
            this.btnLivePull = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.ctrlGroupStartStop = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.btnStart = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.btnStop = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.ctrlGroupArchive = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.btnSnapshot = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.ctrlGroupHelp = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.btnAbout = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.btnMyPages = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.btnMessages = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.btnPush = new AddinExpress.MSO.ADXRibbonSplitButton(this.components);
            this.adxPushMenu = new AddinExpress.MSO.ADXRibbonMenu(this.components);
            this.btnManualPush = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.btnLivePush = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.btnManagedPush = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.btnManagedPull = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.btnShare = new AddinExpress.MSO.ADXRibbonSplitButton(this.components);
            this.adxShareMenu = new AddinExpress.MSO.ADXRibbonMenu(this.components);
            this.btnManagedShare = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.btnManageShare = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.ctrlGroupEncryption = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.btnKeys = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.btnHelp = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.btnStartHere = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxExcelEvents = new AddinExpress.MSO.ADXExcelAppEvents(this.components);
            this.ippRibbonContextMenu = new AddinExpress.MSO.ADXRibbonContextMenu(this.components);
            this.ippRibbonContextSeparator = new AddinExpress.MSO.ADXRibbonMenuSeparator(this.components);
            this.adxRibbonMenuPull = new AddinExpress.MSO.ADXRibbonMenu(this.components);
            this.adxRibbonMenuPullManual = new AddinExpress.MSO.ADXRibbonMenu(this.components);
            this.adxRibbonButtonPullInstantFrom = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRibbonButtonPullInstantChoose = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRibbonMenuPullLive = new AddinExpress.MSO.ADXRibbonMenu(this.components);
            this.adxRibbonButtonPullLiveFrom = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRibbonButtonPullLiveChoose = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRibbonMenuPush = new AddinExpress.MSO.ADXRibbonMenu(this.components);
            this.adxRibbonMenuPushManual = new AddinExpress.MSO.ADXRibbonMenu(this.components);
            this.adxRibbonButtonPushInstantTo = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRibbonButtonPushInstantChoose = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRibbonButtonPushInstantNewPage = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRibbonMenuPushLive = new AddinExpress.MSO.ADXRibbonMenu(this.components);
            this.adxRibbonButtonPushLiveTo = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRibbonButtonPushLiveChoose = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRibbonButtonPushLiveNew = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRibbonMenuShare = new AddinExpress.MSO.ADXRibbonMenu(this.components);
            this.adxRibbonButtonShareRemove = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRibbonButtonShareFormulas = new AddinExpress.MSO.ADXRibbonButton(this.components);
            // 
            // iPushPullRibbonTab
            // 
            this.iPushPullRibbonTab.Caption = "FUSION";
            this.iPushPullRibbonTab.Controls.Add(this.ctrlGroupLogin);
            this.iPushPullRibbonTab.Controls.Add(this.ctrlGroupStatic);
            this.iPushPullRibbonTab.Controls.Add(this.ctrlGroupStartStop);
            this.iPushPullRibbonTab.Controls.Add(this.ctrlGroupArchive);
            this.iPushPullRibbonTab.Controls.Add(this.ctrlGroupHelp);
            this.iPushPullRibbonTab.Id = "adxRibbonTab_eab9e90122a24cac80fa2882c9126bf1";
            this.iPushPullRibbonTab.KeyTip = global::fendenix.Properties.Resources.IPP_XLL_RIBBON_TAB_KEYTIP;
            this.iPushPullRibbonTab.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            // 
            // ctrlGroupLogin
            // 
            this.ctrlGroupLogin.AutoScale = true;
            this.ctrlGroupLogin.Caption = "Please log in to ";
            this.ctrlGroupLogin.Controls.Add(this.btnLogin);
            this.ctrlGroupLogin.Controls.Add(this.btnLogout);
            this.ctrlGroupLogin.Id = "adxRibbonGroup_88286d22e5544ef3948c2187c2c4a0a4";
            this.ctrlGroupLogin.Image = 0;
            this.ctrlGroupLogin.ImageList = this.ippRibbonImages64;
            this.ctrlGroupLogin.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.ctrlGroupLogin.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            // 
            // btnLogin
            // 
            this.btnLogin.Caption = "Login";
            this.btnLogin.Id = "adxRibbonButton_3a34b85e3a8f403596d981540e50de89";
            this.btnLogin.Image = 0;
            this.btnLogin.ImageList = this.ippRibbonImages64;
            this.btnLogin.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.btnLogin.KeyTip = "I";
            this.btnLogin.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.btnLogin.ScreenTip = "Log in to TP EVVIFEN Fusion";
            this.btnLogin.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.btnLogin.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.btnLogin_OnClick);
            // 
            // ippRibbonImages64
            // 
            this.ippRibbonImages64.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ippRibbonImages64.ImageStream")));
            this.ippRibbonImages64.TransparentColor = System.Drawing.Color.Transparent;
            this.ippRibbonImages64.Images.SetKeyName(0, "colour_login_64.png");
            this.ippRibbonImages64.Images.SetKeyName(1, "colour_logout_64.png");
            this.ippRibbonImages64.Images.SetKeyName(2, "colour_pages_64.png");
            this.ippRibbonImages64.Images.SetKeyName(3, "colour_messages_64.png");
            this.ippRibbonImages64.Images.SetKeyName(4, "colour_push_64.png");
            this.ippRibbonImages64.Images.SetKeyName(5, "colour_push-live_64.png");
            this.ippRibbonImages64.Images.SetKeyName(6, "colour_pull_64.png");
            this.ippRibbonImages64.Images.SetKeyName(7, "colour_pull-live_64.png");
            this.ippRibbonImages64.Images.SetKeyName(8, "colour_snapshot_64.png");
            this.ippRibbonImages64.Images.SetKeyName(9, "colour_keys_64.png");
            this.ippRibbonImages64.Images.SetKeyName(10, "colour_help_64.png");
            this.ippRibbonImages64.Images.SetKeyName(11, "colour_new_64.png");
            this.ippRibbonImages64.Images.SetKeyName(12, "colour_start_64.png");
            this.ippRibbonImages64.Images.SetKeyName(13, "colour_stop_64.png");
            this.ippRibbonImages64.Images.SetKeyName(14, "colour_share_64.png");
            this.ippRibbonImages64.Images.SetKeyName(15, "colour_share-manage_64.png");
            this.ippRibbonImages64.Images.SetKeyName(16, "64x64_evvifen_ipp logo.png");
            // 
            // btnLogout
            // 
            this.btnLogout.Caption = "Logout";
            this.btnLogout.Enabled = false;
            this.btnLogout.Id = "adxRibbonButton_833a0d4989304829a6444ed91c55bfcd";
            this.btnLogout.Image = 1;
            this.btnLogout.ImageList = this.ippRibbonImages64;
            this.btnLogout.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.btnLogout.KeyTip = "O";
            this.btnLogout.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.btnLogout.ScreenTip = "Log out from TP EVVIFEN Fusion";
            this.btnLogout.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.btnLogout.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.btnLogout_OnClick);
            // 
            // ctrlGroupStatic
            // 
            this.ctrlGroupStatic.Caption = "Pull";
            this.ctrlGroupStatic.Controls.Add(this.btnPull);
            this.ctrlGroupStatic.Id = "adxRibbonGroup_4be9b43d96f44f0d9dcdd82903461c59";
            this.ctrlGroupStatic.Image = 6;
            this.ctrlGroupStatic.ImageList = this.ippRibbonImages64;
            this.ctrlGroupStatic.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.ctrlGroupStatic.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            // 
            // btnPull
            // 
            this.btnPull.Caption = "Pull";
            this.btnPull.Controls.Add(this.adxPullMenu);
            this.btnPull.Enabled = false;
            this.btnPull.Id = "adxRibbonSplitButton_fdd3d60cb41947bd8d38737542cd9afa";
            this.btnPull.Image = 6;
            this.btnPull.ImageList = this.ippRibbonImages64;
            this.btnPull.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.btnPull.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.btnPull.ScreenTip = "Pull content from a page to your Excel workbook";
            this.btnPull.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.btnPull.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.btnPull_OnClick);
            // 
            // adxPullMenu
            // 
            this.adxPullMenu.Caption = "Pull Ribbon Menu";
            this.adxPullMenu.Controls.Add(this.btnManualPull);
            this.adxPullMenu.Controls.Add(this.btnLivePull);
            this.adxPullMenu.Id = "adxRibbonMenu_82306f3d15ab4386af5e67168245fc83";
            this.adxPullMenu.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxPullMenu.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            // 
            // btnManualPull
            // 
            this.btnManualPull.Caption = "Manual";
            this.btnManualPull.Id = "adxRibbonButton_5a1a01bdd01c4a75bcb8fef00a2a25aa";
            this.btnManualPull.Image = 17;
            this.btnManualPull.ImageList = this.ippRibbonImages32;
            this.btnManualPull.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.btnManualPull.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.btnManualPull.ScreenTip = "Pull content from a page on demand";
            this.btnManualPull.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.btnManualPull_OnClick);
            // 
            // ippRibbonImages32
            // 
            this.ippRibbonImages32.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ippRibbonImages32.ImageStream")));
            this.ippRibbonImages32.TransparentColor = System.Drawing.Color.Transparent;
            this.ippRibbonImages32.Images.SetKeyName(0, "colour_login_32.png");
            this.ippRibbonImages32.Images.SetKeyName(1, "colour_logout_32.png");
            this.ippRibbonImages32.Images.SetKeyName(2, "colour_pages_32.png");
            this.ippRibbonImages32.Images.SetKeyName(3, "colour_messages_32.png");
            this.ippRibbonImages32.Images.SetKeyName(4, "colour_push_32.png");
            this.ippRibbonImages32.Images.SetKeyName(5, "colour_push-live_32.png");
            this.ippRibbonImages32.Images.SetKeyName(6, "colour_pull_32.png");
            this.ippRibbonImages32.Images.SetKeyName(7, "colour_pull-live_32.png");
            this.ippRibbonImages32.Images.SetKeyName(8, "colour_snapshot_32.png");
            this.ippRibbonImages32.Images.SetKeyName(9, "colour_keys_32.png");
            this.ippRibbonImages32.Images.SetKeyName(10, "colour_help_32.png");
            this.ippRibbonImages32.Images.SetKeyName(11, "colour_new_32.png");
            this.ippRibbonImages32.Images.SetKeyName(12, "colour_start_32.png");
            this.ippRibbonImages32.Images.SetKeyName(13, "colour_stop_32.png");
            this.ippRibbonImages32.Images.SetKeyName(14, "colour_share_32.png");
            this.ippRibbonImages32.Images.SetKeyName(15, "colour_share-manage_32.png");
            this.ippRibbonImages32.Images.SetKeyName(16, "colour_instant-pull_32.png");
            this.ippRibbonImages32.Images.SetKeyName(17, "colour_instant-push_32.png");
            this.ippRibbonImages32.Images.SetKeyName(18, "32x32_telnorex_ipp logo.png");
            // 
            // btnLivePull
            // 
            this.btnLivePull.Caption = "Live";
            this.btnLivePull.Id = "adxRibbonButton_70c07d52c66c4432a23c10446d542068";
            this.btnLivePull.Image = 5;
            this.btnLivePull.ImageList = this.ippRibbonImages32;
            this.btnLivePull.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.btnLivePull.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.btnLivePull.ScreenTip = "Insert a function to pull content live from a page";
            this.btnLivePull.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.btnLivePull_OnClick);
            // 
            // ctrlGroupStartStop
            // 
            this.ctrlGroupStartStop.AutoScale = true;
            this.ctrlGroupStartStop.Caption = "Auto Updates";
            this.ctrlGroupStartStop.Controls.Add(this.btnStart);
            this.ctrlGroupStartStop.Controls.Add(this.btnStop);
            this.ctrlGroupStartStop.Id = "adxRibbonGroup_7ca36f849dd84dd489227e3e6fd192e4";
            this.ctrlGroupStartStop.Image = 13;
            this.ctrlGroupStartStop.ImageList = this.ippRibbonImages64;
            this.ctrlGroupStartStop.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.ctrlGroupStartStop.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            // 
            // btnStart
            // 
            this.btnStart.Caption = "Start";
            this.btnStart.Enabled = false;
            this.btnStart.Id = "adxRibbonButton_2c9e0f0407ec42df920f145a32924f4c";
            this.btnStart.Image = 12;
            this.btnStart.ImageList = this.ippRibbonImages64;
            this.btnStart.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.btnStart.KeyTip = "G";
            this.btnStart.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.btnStart.ScreenTip = "Start Live PushPulling";
            this.btnStart.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.btnStart.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.btnStart_OnClick);
            // 
            // btnStop
            // 
            this.btnStop.Caption = "Pause";
            this.btnStop.Enabled = false;
            this.btnStop.Id = "adxRibbonButton_eda556711ece489183c7bef6ad63dd63";
            this.btnStop.Image = 13;
            this.btnStop.ImageList = this.ippRibbonImages64;
            this.btnStop.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.btnStop.KeyTip = "S";
            this.btnStop.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.btnStop.ScreenTip = "Stop Live PushPulling";
            this.btnStop.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.btnStop.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.btnStop_OnClick);
            // 
            // ctrlGroupArchive
            // 
            this.ctrlGroupArchive.Caption = "Archive";
            this.ctrlGroupArchive.Controls.Add(this.btnSnapshot);
            this.ctrlGroupArchive.Id = "adxRibbonGroup_cdad2295e3e54d708e003bf4fc4de05a";
            this.ctrlGroupArchive.Image = 8;
            this.ctrlGroupArchive.ImageList = this.ippRibbonImages64;
            this.ctrlGroupArchive.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.ctrlGroupArchive.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            // 
            // btnSnapshot
            // 
            this.btnSnapshot.Caption = "Snapshot";
            this.btnSnapshot.Enabled = false;
            this.btnSnapshot.Id = "adxRibbonButton_ab49408d903b4da99d230aff2c09026e";
            this.btnSnapshot.Image = 8;
            this.btnSnapshot.ImageList = this.ippRibbonImages64;
            this.btnSnapshot.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.btnSnapshot.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.btnSnapshot.ScreenTip = "Save a copy of this sheet with the current data";
            this.btnSnapshot.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.btnSnapshot.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.btnSnapshot_OnClick);
            // 
            // ctrlGroupHelp
            // 
            this.ctrlGroupHelp.Caption = "FUSION";
            this.ctrlGroupHelp.Controls.Add(this.btnAbout);
            this.ctrlGroupHelp.Id = "adxRibbonGroup_8523ccd6a0a6474daa24c863a92f0963";
            this.ctrlGroupHelp.Image = 16;
            this.ctrlGroupHelp.ImageList = this.ippRibbonImages64;
            this.ctrlGroupHelp.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.ctrlGroupHelp.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            // 
            // btnAbout
            // 
            this.btnAbout.Caption = "About";
            this.btnAbout.Id = "adxRibbonButton_7107c44933de488e826ceb13caeb88b8";
            this.btnAbout.Image = 16;
            this.btnAbout.ImageList = this.ippRibbonImages64;
            this.btnAbout.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.btnAbout.KeyTip = "A";
            this.btnAbout.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.btnAbout.ScreenTip = "More details about the TP EVVIFEN Fusion Add-In";
            this.btnAbout.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.btnAbout.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.btnAbout_OnClick);
            // 
            // btnMyPages
            // 
            this.btnMyPages.Caption = "White Boards";
            this.btnMyPages.Description = "View and preview the pages you have access to";
            this.btnMyPages.Enabled = false;
            this.btnMyPages.Id = "adxRibbonButton_c5a7e3b259264b119384f309767c00fc";
            this.btnMyPages.Image = 2;
            this.btnMyPages.ImageList = this.ippRibbonImages64;
            this.btnMyPages.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.btnMyPages.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.btnMyPages.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.btnMyPages.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.btnMyPages_OnClick);
            // 
            // btnMessages
            // 
            this.btnMessages.Caption = "Notifications";
            this.btnMessages.Enabled = false;
            this.btnMessages.Id = "adxRibbonButton_42cfae17040147fc99a74e11f315e7ab";
            this.btnMessages.Image = 3;
            this.btnMessages.ImageList = this.ippRibbonImages64;
            this.btnMessages.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.btnMessages.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.btnMessages.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.btnMessages.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.btnMessages_OnClick);
            // 
            // btnPush
            // 
            this.btnPush.Caption = "Push";
            this.btnPush.Controls.Add(this.adxPushMenu);
            this.btnPush.Enabled = false;
            this.btnPush.Id = "adxRibbonSplitButton_5ca8b69bdb614191ae039049a19bddae";
            this.btnPush.Image = 4;
            this.btnPush.ImageList = this.ippRibbonImages64;
            this.btnPush.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.btnPush.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.btnPush.ScreenTip = "Push content from your Excel workbook to TP EVVIFEN Fusion";
            this.btnPush.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.btnPush.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.btnPush_OnClick);
            // 
            // adxPushMenu
            // 
            this.adxPushMenu.Caption = "Push Ribbon Menu";
            this.adxPushMenu.Controls.Add(this.btnManualPush);
            this.adxPushMenu.Controls.Add(this.btnLivePush);
            this.adxPushMenu.Controls.Add(this.btnManagedPush);
            this.adxPushMenu.Id = "adxRibbonMenu_332d0847e5df49cbb8f58f76447742ca";
            this.adxPushMenu.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxPushMenu.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            // 
            // btnManualPush
            // 
            this.btnManualPush.Caption = "Manual";
            this.btnManualPush.Id = "adxRibbonButton_3a1aaeb2ef8c4832885735ffd9fccbb2";
            this.btnManualPush.Image = 18;
            this.btnManualPush.ImageList = this.ippRibbonImages32;
            this.btnManualPush.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.btnManualPush.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.btnManualPush.ScreenTip = "Push content to a page on demand";
            this.btnManualPush.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.btnManualPush_OnClick);
            // 
            // btnLivePush
            // 
            this.btnLivePush.Caption = "Live";
            this.btnLivePush.Id = "adxRibbonButton_749014a5f2a740a4a1a28ce78152cf80";
            this.btnLivePush.Image = 7;
            this.btnLivePush.ImageList = this.ippRibbonImages32;
            this.btnLivePush.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.btnLivePush.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.btnLivePush.ScreenTip = "Insert a function to push content live to a page";
            this.btnLivePush.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.btnLivePush_OnClick);
            // 
            // btnManagedPush
            // 
            this.btnManagedPush.Caption = "Managed";
            this.btnManagedPush.Id = "adxRibbonButton_bfe8729c8c8246ffbbd447cacee0eb68";
            this.btnManagedPush.Image = 4;
            this.btnManagedPush.ImageList = this.ippRibbonImages32;
            this.btnManagedPush.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.btnManagedPush.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.btnManagedPush.ScreenTip = "Link a range to a page and push your content on demand";
            this.btnManagedPush.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.btnManagedPush_OnClick);
            // 
            // btnManagedPull
            // 
            this.btnManagedPull.Caption = "Managed";
            this.btnManagedPull.Id = "adxRibbonButton_e005493c9bce448b80378d2c9f062b4c";
            this.btnManagedPull.Image = 6;
            this.btnManagedPull.ImageList = this.ippRibbonImages32;
            this.btnManagedPull.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.btnManagedPull.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.btnManagedPull.ScreenTip = "Link your range to a page and pull your content on demand";
            this.btnManagedPull.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.btnManagedPull_OnClick);
            // 
            // btnShare
            // 
            this.btnShare.Caption = "Share";
            this.btnShare.Controls.Add(this.adxShareMenu);
            this.btnShare.Enabled = false;
            this.btnShare.Id = "adxRibbonSplitButton_8db036df7da4407a9707206708121610";
            this.btnShare.Image = 15;
            this.btnShare.ImageList = this.ippRibbonImages32;
            this.btnShare.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.btnShare.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.btnShare.ScreenTip = "Create a shared range to automatically push and pull from a page";
            this.btnShare.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.btnShare.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.btnShare_OnClick);
            // 
            // adxShareMenu
            // 
            this.adxShareMenu.Caption = "Share Ribbon Menu";
            this.adxShareMenu.Controls.Add(this.btnManagedShare);
            this.adxShareMenu.Id = "adxRibbonMenu_7c4c5ba6565649b5b1bf21d89f828515";
            this.adxShareMenu.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxShareMenu.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            // 
            // btnManagedShare
            // 
            this.btnManagedShare.Caption = "Managed";
            this.btnManagedShare.Id = "adxRibbonButton_531052421fd042ff8ebc87434f22d8ac";
            this.btnManagedShare.Image = 15;
            this.btnManagedShare.ImageList = this.ippRibbonImages32;
            this.btnManagedShare.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.btnManagedShare.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.btnManagedShare.ScreenTip = "Share the selected range to a page";
            this.btnManagedShare.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.btnManagedShare.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.btnManagedShare_OnClick);
            // 
            // btnManageShare
            // 
            this.btnManageShare.Caption = "Manage";
            this.btnManageShare.Enabled = false;
            this.btnManageShare.Id = "adxRibbonButton_d33470e9b1904928a03ddbde2f416330";
            this.btnManageShare.Image = 16;
            this.btnManageShare.ImageList = this.ippRibbonImages64;
            this.btnManageShare.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.btnManageShare.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.btnManageShare.ScreenTip = "View, edit or delete existing shared ranges in the current workbook";
            this.btnManageShare.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.btnManageShare.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.btnManage_OnClick);
            // 
            // ctrlGroupEncryption
            // 
            this.ctrlGroupEncryption.Caption = "Encryption";
            this.ctrlGroupEncryption.Controls.Add(this.btnKeys);
            this.ctrlGroupEncryption.Id = "adxRibbonGroup_2a23986ffd654e858571daa25501a34a";
            this.ctrlGroupEncryption.Image = 9;
            this.ctrlGroupEncryption.ImageList = this.ippRibbonImages64;
            this.ctrlGroupEncryption.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.ctrlGroupEncryption.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            // 
            // btnKeys
            // 
            this.btnKeys.Caption = "Keys";
            this.btnKeys.Enabled = false;
            this.btnKeys.Id = "adxRibbonButton_2d51fe04a53345ae9b38529aeae37fac";
            this.btnKeys.Image = 9;
            this.btnKeys.ImageList = this.ippRibbonImages64;
            this.btnKeys.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.btnKeys.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.btnKeys.ScreenTip = "Manage your keys for pages that support encryption";
            this.btnKeys.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.btnKeys.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.btnKeys_OnClick);
            // 
            // btnHelp
            // 
            this.btnHelp.Caption = "Help";
            this.btnHelp.Id = "adxRibbonButton_02a627fb88bf49adbde2de4bdc977256";
            this.btnHelp.Image = 10;
            this.btnHelp.ImageList = this.ippRibbonImages64;
            this.btnHelp.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.btnHelp.Ribbons = (AddinExpress.MSO.ADXRibbons)63895502851L;
            this.btnHelp.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.btnHelp.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.btnHelp_OnClick);
            // 
            // btnStartHere
            // 
            this.btnStartHere.Caption = "Start Here";
            this.btnStartHere.Id = "adxRibbonButton_f1b47c83987c46329e118860971344bb";
            this.btnStartHere.Image = 11;
            this.btnStartHere.ImageList = this.ippRibbonImages64;
            this.btnStartHere.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.btnStartHere.Ribbons = (AddinExpress.MSO.ADXRibbons)63895502851L;
            this.btnStartHere.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.btnStartHere.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.btnStartHere_OnClick);
            // 
            // adxExcelEvents
            // 
            this.adxExcelEvents.AfterCalculate += new System.EventHandler(this.adxExcelEvents_AfterCalculate);
            this.adxExcelEvents.CommandBarsUpdate += new System.EventHandler(this.adxExcelEvents_CommandBarsUpdate);
            this.adxExcelEvents.WorkbookBeforeClose += new AddinExpress.MSO.ADXHostBeforeAction_EventHandler(this.adxExcelEvents_WorkbookBeforeClose);
            // 
            // ippRibbonContextMenu
            // 
            this.ippRibbonContextMenu.ContextMenuNames.AddRange(new string[] {
            "Excel.ContextMenuCell"});
            this.ippRibbonContextMenu.Controls.Add(this.ippRibbonContextSeparator);
            this.ippRibbonContextMenu.Controls.Add(this.adxRibbonMenuPull);
            this.ippRibbonContextMenu.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            // 
            // ippRibbonContextSeparator
            // 
            this.ippRibbonContextSeparator.Id = "adxRibbonMenuSeparator_66ab507754d141ce9107a90335ea479f";
            this.ippRibbonContextSeparator.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            // 
            // adxRibbonMenuPull
            // 
            this.adxRibbonMenuPull.Caption = "Pull...";
            this.adxRibbonMenuPull.Controls.Add(this.adxRibbonMenuPullManual);
            this.adxRibbonMenuPull.Controls.Add(this.adxRibbonMenuPullLive);
            this.adxRibbonMenuPull.Dynamic = true;
            this.adxRibbonMenuPull.Id = "adxRibbonMenu_9de06606e98f4958996f7fa1b2cb2d13";
            this.adxRibbonMenuPull.ImageList = this.ippRibbonImages64;
            this.adxRibbonMenuPull.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonMenuPull.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.adxRibbonMenuPull.PropertyChanging += new AddinExpress.MSO.ADXRibbonPropertyChanging_EventHandler(this.adxRibbonMenuPull_PropertyChanging);
            // 
            // adxRibbonMenuPullManual
            // 
            this.adxRibbonMenuPullManual.Caption = "Manual";
            this.adxRibbonMenuPullManual.Controls.Add(this.adxRibbonButtonPullInstantFrom);
            this.adxRibbonMenuPullManual.Controls.Add(this.adxRibbonButtonPullInstantChoose);
            this.adxRibbonMenuPullManual.Dynamic = true;
            this.adxRibbonMenuPullManual.Id = "adxRibbonMenu_2451574a53c4411a980088dda34fbfa7";
            this.adxRibbonMenuPullManual.ImageList = this.ippRibbonImages64;
            this.adxRibbonMenuPullManual.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonMenuPullManual.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.adxRibbonMenuPullManual.OnCreate += new AddinExpress.MSO.ADXRibbonCreateMenu_EventHandler(this.adxRibbonMenuPullInstant_OnCreate);
            // 
            // adxRibbonButtonPullInstantFrom
            // 
            this.adxRibbonButtonPullInstantFrom.Caption = "Pull From...";
            this.adxRibbonButtonPullInstantFrom.Id = "adxRibbonButton_454a508c09444672ae0f834e4819f1ca";
            this.adxRibbonButtonPullInstantFrom.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButtonPullInstantFrom.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.adxRibbonButtonPullInstantFrom.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRibbonButtonPullInstantFrom_OnClick);
            // 
            // adxRibbonButtonPullInstantChoose
            // 
            this.adxRibbonButtonPullInstantChoose.Caption = "Choose Page";
            this.adxRibbonButtonPullInstantChoose.Id = "adxRibbonButton_a9e1b37c5221450b9624e78537e6c53e";
            this.adxRibbonButtonPullInstantChoose.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButtonPullInstantChoose.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.adxRibbonButtonPullInstantChoose.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRibbonButtonPullInstantChoose_OnClick);
            // 
            // adxRibbonMenuPullLive
            // 
            this.adxRibbonMenuPullLive.Caption = "Live";
            this.adxRibbonMenuPullLive.Controls.Add(this.adxRibbonButtonPullLiveFrom);
            this.adxRibbonMenuPullLive.Controls.Add(this.adxRibbonButtonPullLiveChoose);
            this.adxRibbonMenuPullLive.Dynamic = true;
            this.adxRibbonMenuPullLive.Id = "adxRibbonMenu_540107fb1bc9445c97ae1b0d6ecc3a4c";
            this.adxRibbonMenuPullLive.ImageList = this.ippRibbonImages64;
            this.adxRibbonMenuPullLive.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonMenuPullLive.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.adxRibbonMenuPullLive.OnCreate += new AddinExpress.MSO.ADXRibbonCreateMenu_EventHandler(this.adxRibbonMenuPullLive_OnCreate);
            // 
            // adxRibbonButtonPullLiveFrom
            // 
            this.adxRibbonButtonPullLiveFrom.Caption = "Pull From...";
            this.adxRibbonButtonPullLiveFrom.Id = "adxRibbonButton_4e01fb53c2b5472bb3c42854afee1564";
            this.adxRibbonButtonPullLiveFrom.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButtonPullLiveFrom.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.adxRibbonButtonPullLiveFrom.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRibbonButtonPullLiveFrom_OnClick);
            // 
            // adxRibbonButtonPullLiveChoose
            // 
            this.adxRibbonButtonPullLiveChoose.Caption = "Choose Page";
            this.adxRibbonButtonPullLiveChoose.Id = "adxRibbonButton_68f7a4103efd4da8a3c609bd8462aadd";
            this.adxRibbonButtonPullLiveChoose.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButtonPullLiveChoose.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.adxRibbonButtonPullLiveChoose.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRibbonButtonPullLiveChoose_OnClick);
            // 
            // adxRibbonMenuPush
            // 
            this.adxRibbonMenuPush.Caption = "Push...";
            this.adxRibbonMenuPush.Controls.Add(this.adxRibbonMenuPushManual);
            this.adxRibbonMenuPush.Controls.Add(this.adxRibbonMenuPushLive);
            this.adxRibbonMenuPush.Dynamic = true;
            this.adxRibbonMenuPush.Id = "adxRibbonMenu_75e572b55a264f389c6245dcccf2102e";
            this.adxRibbonMenuPush.ImageList = this.ippRibbonImages64;
            this.adxRibbonMenuPush.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonMenuPush.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.adxRibbonMenuPush.PropertyChanging += new AddinExpress.MSO.ADXRibbonPropertyChanging_EventHandler(this.adxRibbonMenuPush_PropertyChanging);
            // 
            // adxRibbonMenuPushManual
            // 
            this.adxRibbonMenuPushManual.Caption = "Manual";
            this.adxRibbonMenuPushManual.Controls.Add(this.adxRibbonButtonPushInstantTo);
            this.adxRibbonMenuPushManual.Controls.Add(this.adxRibbonButtonPushInstantChoose);
            this.adxRibbonMenuPushManual.Controls.Add(this.adxRibbonButtonPushInstantNewPage);
            this.adxRibbonMenuPushManual.Dynamic = true;
            this.adxRibbonMenuPushManual.Id = "adxRibbonMenu_e78c6d053f83471290dfd9d231be2d31";
            this.adxRibbonMenuPushManual.ImageList = this.ippRibbonImages64;
            this.adxRibbonMenuPushManual.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonMenuPushManual.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.adxRibbonMenuPushManual.OnCreate += new AddinExpress.MSO.ADXRibbonCreateMenu_EventHandler(this.adxRibbonMenuPushInstant_OnCreate);
            // 
            // adxRibbonButtonPushInstantTo
            // 
            this.adxRibbonButtonPushInstantTo.Caption = "Push To...";
            this.adxRibbonButtonPushInstantTo.Id = "adxRibbonButton_e469c296a1684817aa94ec824889a908";
            this.adxRibbonButtonPushInstantTo.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButtonPushInstantTo.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.adxRibbonButtonPushInstantTo.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRibbonButtonPushInstantTo_OnClick);
            // 
            // adxRibbonButtonPushInstantChoose
            // 
            this.adxRibbonButtonPushInstantChoose.Caption = "Choose Page";
            this.adxRibbonButtonPushInstantChoose.Id = "adxRibbonButton_a76651b5b9724f4883ed675399f3d595";
            this.adxRibbonButtonPushInstantChoose.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButtonPushInstantChoose.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.adxRibbonButtonPushInstantChoose.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRibbonButtonPushInstantChoose_OnClick);
            // 
            // adxRibbonButtonPushInstantNewPage
            // 
            this.adxRibbonButtonPushInstantNewPage.Caption = "New Page";
            this.adxRibbonButtonPushInstantNewPage.Id = "adxRibbonButton_3bbb6dfa893e46a7b259416b1f2641a5";
            this.adxRibbonButtonPushInstantNewPage.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButtonPushInstantNewPage.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.adxRibbonButtonPushInstantNewPage.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRibbonButtonPushInstantNewPage_OnClick);
            // 
            // adxRibbonMenuPushLive
            // 
            this.adxRibbonMenuPushLive.Caption = "Live";
            this.adxRibbonMenuPushLive.Controls.Add(this.adxRibbonButtonPushLiveTo);
            this.adxRibbonMenuPushLive.Controls.Add(this.adxRibbonButtonPushLiveChoose);
            this.adxRibbonMenuPushLive.Controls.Add(this.adxRibbonButtonPushLiveNew);
            this.adxRibbonMenuPushLive.Dynamic = true;
            this.adxRibbonMenuPushLive.Id = "adxRibbonMenu_bbe3a13153e74c5195d1f46f29be5389";
            this.adxRibbonMenuPushLive.ImageList = this.ippRibbonImages64;
            this.adxRibbonMenuPushLive.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonMenuPushLive.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.adxRibbonMenuPushLive.OnCreate += new AddinExpress.MSO.ADXRibbonCreateMenu_EventHandler(this.adxRibbonMenuPushLive_OnCreate);
            // 
            // adxRibbonButtonPushLiveTo
            // 
            this.adxRibbonButtonPushLiveTo.Caption = "Push To...";
            this.adxRibbonButtonPushLiveTo.Id = "adxRibbonButton_9e0cdcb5df504249870461579e12d61c";
            this.adxRibbonButtonPushLiveTo.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButtonPushLiveTo.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.adxRibbonButtonPushLiveTo.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRibbonButtonPushLiveTo_OnClick);
            // 
            // adxRibbonButtonPushLiveChoose
            // 
            this.adxRibbonButtonPushLiveChoose.Caption = "Choose Page";
            this.adxRibbonButtonPushLiveChoose.Id = "adxRibbonButton_875213b5ce094fbabaf18457625290a2";
            this.adxRibbonButtonPushLiveChoose.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButtonPushLiveChoose.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.adxRibbonButtonPushLiveChoose.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRibbonButtonPushLiveChoose_OnClick);
            // 
            // adxRibbonButtonPushLiveNew
            // 
            this.adxRibbonButtonPushLiveNew.Caption = "New Page";
            this.adxRibbonButtonPushLiveNew.Id = "adxRibbonButton_a345b6ad9aab44af8ee36abed10c264a";
            this.adxRibbonButtonPushLiveNew.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButtonPushLiveNew.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.adxRibbonButtonPushLiveNew.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRibbonButtonPushLiveNew_OnClick);
            // 
            // adxRibbonMenuShare
            // 
            this.adxRibbonMenuShare.Caption = "Share...";
            this.adxRibbonMenuShare.Controls.Add(this.adxRibbonButtonShareRemove);
            this.adxRibbonMenuShare.Controls.Add(this.adxRibbonButtonShareFormulas);
            this.adxRibbonMenuShare.Id = "adxRibbonMenu_23ed3b51ce9444e99df3259135b4b522";
            this.adxRibbonMenuShare.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonMenuShare.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.adxRibbonMenuShare.PropertyChanging += new AddinExpress.MSO.ADXRibbonPropertyChanging_EventHandler(this.adxRibbonMenuShare_PropertyChanging);
            // 
            // adxRibbonButtonShareRemove
            // 
            this.adxRibbonButtonShareRemove.Caption = "Remove";
            this.adxRibbonButtonShareRemove.Id = "adxRibbonButton_a91e44005e4a4771a9dc5db971e697cc";
            this.adxRibbonButtonShareRemove.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButtonShareRemove.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.adxRibbonButtonShareRemove.SuperTip = "Remove the selected share";
            this.adxRibbonButtonShareRemove.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRibbonButtonShareRemove_OnClick);
            // 
            // adxRibbonButtonShareFormulas
            // 
            this.adxRibbonButtonShareFormulas.Caption = "Define push-only cells";
            this.adxRibbonButtonShareFormulas.Id = "adxRibbonButton_2e211e92f968444398c95e7c256d74ef";
            this.adxRibbonButtonShareFormulas.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButtonShareFormulas.Ribbons = AddinExpress.MSO.ADXRibbons.msrExcelWorkbook;
            this.adxRibbonButtonShareFormulas.SuperTip = "Define push-only cells to contain local formulas";
            this.adxRibbonButtonShareFormulas.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRibbonButtonShareFormulaRange_OnClick);
            // 
            // iPushPullRibbon
            // 
            this.AddinName = global::fendenix.Properties.Resources.IPP_XLL_RIBBON_ADDIN_NAME;
            this.SupportedApps = AddinExpress.MSO.ADXOfficeHostApp.ohaExcel;
            this.AddinInitialize += new AddinExpress.MSO.ADXEvents_EventHandler(this.iPushPullRibbon_AddinInitialize);
            this.AddinStartupComplete += new AddinExpress.MSO.ADXEvents_EventHandler(this.iPushPullRibbon_AddinStartupComplete);
            this.AddinBeginShutdown += new AddinExpress.MSO.ADXEvents_EventHandler(this.iPushPullRibbon_AddinBeginShutdown);
            this.OnSendMessage += new AddinExpress.MSO.ADXSendMessage_EventHandler(this.iPushPullRibbon_OnSendMessage);

        }

        /// <summary>
        /// Creates the container on demand, so a caller gets a valid container even if it asks
        /// before InitializeComponent has filled the field.
        /// </summary>
        public override System.ComponentModel.IContainer GetContainer()
        {
            if (components == null)
                components = new System.ComponentModel.Container();
            return components;
        }

        #endregion Component Designer generated code

        #endregion

        // Following four methods are required by Add-In Express - do not modify them
        // Register/Unregister methods specified below are used with noRegistration tag of the MsoAddin attribute

        [System.Runtime.InteropServices.ComRegisterFunction]
        public static void AddinRegister(Type t)
        { ADXAddinModule.ADXRegister(t); }

        /// <summary>
        /// Registration and unregistration both delegate entirely to ADXAddinModule, passing in
        /// this type.
        /// </summary>
        [System.Runtime.InteropServices.ComUnregisterFunction]
        public static void AddinUnregister(Type t)
        { ADXAddinModule.ADXUnregister(t); }

        public override void UninstallControls()
        { base.UninstallControls(); }

        /// <summary>
        /// Static access to the running module; the as-cast gives null when the current Add-in
        /// Express module is not of this type.
        /// </summary>
        public static iPushPullRibbon CurrentInstance
        { get { return ADXAddinModule.CurrentInstance as iPushPullRibbon; } }

        /// <summary>
        /// The host object cast to Excel's Application; it is null if the host is not Excel, which
        /// SupportedApps limits this module to.
        /// </summary>
        public Microsoft.Office.Interop.Excel.Application ExcelApp
        {
            get { return (HostApplication as Excel.Application); }
        }

        /// <summary>
        /// Does nothing when already logged in. A pending silent login dialog is closed first, and
        /// any error while closing it is logged and ignored. SSOEnabled then decides between the
        /// federated and the plain login dialog, both shown modally. The ribbon is not refreshed
        /// here; a successful login raises OnLogin, which triggers UpdateRibbonUx.
        /// </summary>
        private void btnLogin_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            if (Common.Instance.API.LoggedIn) return;

            if (_silentLoginDialog != null)
            {
                try
                {
                    _silentLoginDialog.Close();
                    _silentLoginDialog = null;
                }
                catch (Exception ex) { log.Error(ex); }
            }

            if (sollaDorConfig.Current.SSOEnabled)
            {
                FederatedLoginDialog dialog = new FederatedLoginDialog(false);
                dialog.ShowDialog();
            }
            else
            {
                LoginDialog dialog = new LoginDialog();
                dialog.ShowDialog();
            }
        }

        /// <summary>
        /// Under SSO the stored user name is cleared and persisted before the confirmation prompt,
        /// so it stays cleared even if the user answers No, and AddInStartup will not attempt a
        /// silent login next time. Logout errors are shown to the user instead of logged; a
        /// successful logout raises OnLogout, which refreshes the ribbon.
        /// </summary>
        private void btnLogout_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            if (!Common.Instance.API.LoggedIn) return;

            if (sollaDorConfig.Current.SSOEnabled)
            {
                            sollaDorConfig.Current.UserName = null;
                            sollaDorConfig.Store(sollaDorConfig.Current);
            }

            if (sollaDorConfig.Current.LogoutNag)
            {
                DialogResult dialogResult = MessageBox.Show(global::fendenix.Properties.Resources.IPP_XLL_CONFIRM_LOGOUT, global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                if (dialogResult == DialogResult.No) return;
            }
            try
            {
                Common.Instance.API.Logout();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void ctrlRefresh_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            if (!Common.Instance.API.LoggedIn) return;

            Common.Instance.API.RefreshServerInfo();
        }

        /// <summary>
        /// Clears the pause flag, then recalculates fully so live functions fetch and send again
        /// straight away; recalculation errors are logged only.
        /// </summary>
        private void btnStart_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            PauseUpdates(false);

            try
            {
            ExcelApp.CalculateFull();
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }

        }

        /// <summary>
        /// Sets the pause flag before the full recalculation, so the recalculated functions already
        /// see updates as paused.
        /// </summary>
        private void btnStop_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            PauseUpdates(true);

            try
            {
                ExcelApp.CalculateFull();
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }

        }

        /// <summary>
        /// Sets the two buttons to the same states UpdateRibbonUx would derive for a logged-in
        /// user, then stores the flag on the shared API.
        /// </summary>
        private void PauseUpdates(bool pause)
        {
            btnStop.Enabled = !pause;
            btnStart.Enabled = pause;
            Common.Instance.API.PauseAllUpdates = pause;
        }

        /// <summary>
        /// The ribbon is refreshed after the modal About dialog closes, in case the login state
        /// changed while it was open.
        /// </summary>
        private void btnAbout_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            AboutDialog dialog = new AboutDialog();
            dialog.ShowDialog();

            UpdateRibbonUx();
        }

        /// <summary>
        /// Only logs the thread and AppDomain; all real setup waits for AddinStartupComplete.
        /// </summary>
        private void iPushPullRibbon_AddinInitialize(object sender, EventArgs e)
        {
            log.InfoFormat("   ***   Ribbon: AddinInitialize, thread {0} in {1} with AppDomainID = {2}.", Thread.CurrentThread.ManagedThreadId, Thread.GetDomain().FriendlyName, Thread.GetDomainID().ToString());

            
        }

        /// <summary>
        /// Delegates to the public AddInStartup so the same startup path can be called from
        /// elsewhere.
        /// </summary>
        private void iPushPullRibbon_AddinStartupComplete(object sender, EventArgs e)
        {
            AddInStartup();
        }

        /// <summary>
        /// Order matters here: the login and logout handlers are attached before any login attempt,
        /// so a successful saved login raises OnLogin and refreshes the ribbon. The pause flag
        /// comes from configuration. RememberMe takes priority over SSO, and a silent SSO login is
        /// attempted only when a user name is stored. Any failure in the outer block disables Login
        /// and warns the user.
        /// </summary>
        public void AddInStartup()
        {
            log.InfoFormat("   ***   Ribbon: StartupComplete, thread {0} in {1} with AppDomainID = {2}.", Thread.CurrentThread.ManagedThreadId, Thread.GetDomain().FriendlyName, Thread.GetDomainID().ToString());

            try
            {
                Common.Instance.API.OnLogin += OniPushPullLoginChange;
                Common.Instance.API.OnLogout += OniPushPullLoginChange;
                Common.Instance.API.PauseAllUpdates = sollaDorConfig.Current.PauseUpdatesOnStartup;
                if (sollaDorConfig.Current.RememberMe)
                {
                    try
                    {
                        // If the saved-credentials login fails, the error is logged, the current
                        // configuration is stored again and the user is warned; the add-in stays
                        // logged out and Login stays available.
                        Common.Instance.API.SavedLogin();
                    }
                    catch (Exception ex)
                    {

                        log.Error("Saved credentials login failed", ex);

                        sollaDorConfig.Store(sollaDorConfig.Current);
                        MessageBox.Show(global::fendenix.Properties.Resources.IPP_XLL_ERR_AUTOLOGIN_FAILED, global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }

                }
                else if (sollaDorConfig.Current.SSOEnabled)
                {
                    if (!string.IsNullOrEmpty(sollaDorConfig.Current.UserName))
                    {
                        if (_silentLoginDialog == null)
                        {
                            // Created only once; Enabled=false keeps the user from interacting
                            // with it, and keeping it in the field lets btnLogin_OnClick close it
                            // later.
                            _silentLoginDialog = new FederatedLoginDialog(silent: true);
                            _silentLoginDialog.Enabled = false;
                            _silentLoginDialog.Show(); // we need to show the dialog so that the handle is created before we send messages to it
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when subscribing or applying configuration throws; Login is disabled
                // because the API could not be prepared.
                log.Error("Failed to initialize "+ global::fendenix.Properties.Resources.IPP_XLL_WHITE_LABEL_SYSTEM_NAME + " Excel Add-in", ex);
                btnLogin.Enabled = false;
                MessageBox.Show(global::fendenix.Properties.Resources.IPP_XLL_ERR_INIT_FAILED, global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }

        }

        /// <summary>
        /// The key dialog receives the shared API instance and is shown modally.
        /// </summary>
        private void btnKeys_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            KeyDialog keyForm = new KeyDialog(Common.Instance.API);
            keyForm.ShowDialog();
        }


        /// <summary>
        /// Asks for a file name, defaulting to the active workbook's name. If the user cancels,
        /// Excel returns False rather than a string, so the as-cast yields null and nothing is
        /// saved. Otherwise a copy is saved, opened, stripped of live pull formulas and saved
        /// again; the open workbook itself keeps its formulas.
        /// </summary>
        private void btnSnapshot_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            try
            {
                string filename = ExcelApp.GetSaveAsFilename(ExcelApp.ActiveWorkbook.Name, "Excel Files (*.xlsx; *.xlsm), *.xlsx; *.xlsm", Type.Missing, "Save snapshot as...") as string;
                if (!string.IsNullOrEmpty(filename))
                {
                    ExcelApp.ActiveWorkbook.SaveCopyAs(filename);
                    Excel.Workbook wb = ExcelApp.Workbooks.Open(filename,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing);
                    if (wb != null)
                    {
                        // The searched name is "iPull" plus the branding suffix, the same prefix
                        // InsertLivePull writes. A partial match also catches the matching Display
                        // array formulas.
                        RemoveFunctions("iPull"+ global::fendenix.Properties.Resources.IPP_XLL_FUNCTION_NAME_BRANDING, wb);
                        wb.Save();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
                MessageBox.Show("An error occured while saving snapshot", global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME);
            }
        }

        /// <summary>
        /// For each worksheet, searches the used range's formulas for the name as a partial match,
        /// row by row. Each hit is frozen: an array formula has its whole array's values written
        /// back over it, and any other cell gets its displayed text written as its value. FindNext
        /// wraps around to the start, so the loop stops when it returns to the first address found.
        /// Errors are logged and reported, but the caller still saves the copy.
        /// </summary>
        void RemoveFunctions(string funcName, Excel.Workbook wb)
        {
            try
            {
                foreach (dynamic ws in wb.Worksheets)
                {
                    Excel.Range rng = ws.UsedRange;
                    Excel.Range foundRange = rng.Find(funcName, Type.Missing, Excel.XlFindLookIn.xlFormulas, Excel.XlLookAt.xlPart, Excel.XlSearchOrder.xlByRows, Excel.XlSearchDirection.xlNext, false, Type.Missing);
                    if (foundRange != null)
                    {
                        string firstAddress = foundRange.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                        do
                        {
                            // HasArray can come back as DBNull for mixed ranges; the as-cast turns
                            // anything that is not a bool into null, which is treated as not an
                            // array.
                            bool? hasArray = foundRange.HasArray as bool?;
                            if (hasArray == true)
                            {
                                Range rng2 = foundRange.CurrentArray;
                                if (rng2 != null)
                                {
                                    dynamic values = rng2.Value;
                                    rng2.CurrentArray.Value = values;
                                }
                            }
                            else
                            {
                                // The cell's displayed text replaces the formula, so the value
                                // kept is what the cell shows in its current number format.
                                foundRange.Value = foundRange.Text;
                            }
                            // The loop condition compares A1 addresses, because FindNext keeps
                            // returning hits in a cycle rather than ending with null.
                            foundRange = rng.FindNext(foundRange);
                        } while (foundRange != null && foundRange.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing) != firstAddress);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
                MessageBox.Show("An error occured while saving snapshot", global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME);
            }
        }


        /// <summary>
        /// Returns true only when the selection is a Range, passes the optional single-cell
        /// confirmation, has exactly one area, and holds no more than Common.MaxCellSelection
        /// cells. Every failure shows a message and returns false, including any exception thrown
        /// while reading the selection.
        /// </summary>
        private bool RangeSelectionCheck(bool singleCellCheck = true)
        {
            try
            {
                // When a chart or shape is selected, Selection is not a Range, so the as-cast
                // gives null and the first message is shown.
                Excel.Range r = ExcelApp.Selection as Excel.Range;

                if (r == null)
                {
                    MessageBox.Show("No cells selected", global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return false;
                }
                // The confirmation needs both the configuration flag and a true argument; the pull
                // paths pass false because a single cell may be expanded to the page size later.
                if (sollaDorConfig.Current.SingleCellNag && singleCellCheck && r.Cells.Count < 2)
                {
                    if (MessageBox.Show("You have only selected a single cell. Are you sure?", global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.No)
                    {
                        return false;
                    }
                }
                if (r.Areas.Count != 1)
                {
                    MessageBox.Show(global::fendenix.Properties.Resources.IPP_XLL_SPECIFY_CONTIGUOUS_RANGE, global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return false;
                }

                // The product is computed as a long so a huge selection cannot overflow int: a
                // whole sheet is 1,048,576 rows × 16,384 columns = 17,179,869,184 cells.
                if ((long)r.Rows.Count * r.Columns.Count > Common.MaxCellSelection)
                {
                    MessageBox.Show(string.Format(global::fendenix.Properties.Resources.IPP_XLL_RANGE_OVERSIZED, Common.MaxCellSelection), global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // One specific COM HResult raised while counting cells gets a friendlier "too many
                // cells" message; every other error shows its own text.
                if (ex.HResult == unchecked((int)0x8002000A))
                {
                    MessageBox.Show("Too many cells selected. Please select a smaller range.", global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }
                else
                {
                    MessageBox.Show(string.Format("Range selection error: {0}", ex.Message), global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }
                
                return false;
            }

            return true;
        }

        /// <summary>
        /// The page comes from the argument or from a modal dialog in LivePull mode; only the
        /// dialog path can request a new worksheet. For a new worksheet, the page is pulled once
        /// and a pull worksheet is built in the active workbook. Otherwise the selection is
        /// validated, possibly expanded to the page size, rejected if it already holds an array,
        /// and handed to a modeless RangePickerDialog in Pull mode.
        /// </summary>
        private void LivePull(ixverio.Page selectedPage = null)
        {
            bool newWorksheet = false;

            if (selectedPage == null)
            {
                PageSelectionDialog pageSelect = new PageSelectionDialog(PageSelectionDialog.Mode.LivePull);
                if (pageSelect.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                selectedPage = PageSelectionDialog.SelectedPage;
                newWorksheet = pageSelect.NewWorksheet;
            }

            // Covers a dialog that returned OK without a page, as well as a null page passed in by
            // a caller.
            if (selectedPage == null)
            {
                return;
            }

            if (newWorksheet)
            {
                ixverio.iPPStatus status = null;
                try
                {
                    // Screen updating and events are turned off while the worksheet is built and
                    // are restored in finally on every path.
                    ExcelApp.Cursor = Excel.XlMousePointer.xlWait;
                    ExcelApp.ScreenUpdating = false;
                    ExcelApp.EnableEvents = false;

                    status = selectedPage.PullStatic();
                    if (status.OK)
                    {
                        Common.Instance.RangeConverter.BuildPullWorksheet(ExcelApp.ActiveWorkbook, selectedPage, true);
                    }
                    else
                    {
                        MessageBox.Show(string.Format("Pull failed: {0}", status), global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    }
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show(string.Format("Pull failed: {0}", status), global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }
                finally
                {
                    ExcelApp.EnableEvents = true;
                    ExcelApp.ScreenUpdating = true;
                    ExcelApp.Cursor = Excel.XlMousePointer.xlDefault;
                }

                return;

            }

            if (RangeSelectionCheck(false))
            {
                Excel.Range r = ExcelApp.Selection as Excel.Range;
                // The static pull loads the page content that ConfirmRangeExpansion reads to size
                // the range; its status is not checked here.
                selectedPage.PullStatic();

                r = ConfirmRangeExpansion(r, selectedPage);
                if (r == null) return;

                if (RangeHasArray(r))
                {
                    MessageBox.Show("Unable to insert live pull: Range already contains an array function", global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    return;
                }

                // The sheet name is quoted so names with spaces still resolve, for example 'My
                // Sheet'!$B$2:$D$5.
                string arrayAddress = string.Format("'{0}'!{1}", r.Worksheet.Name, r.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing));
                RangePickerDialog chooser = new RangePickerDialog(ExcelApp, arrayAddress, selectedPage, RangePickerDialog.Mode.Pull);
                // Showing with a null owner makes the picker modeless, so this method returns at
                // once and the picker carries on by itself.
                chooser.Show((IWin32Window)null);
            }
        }
        /// <summary>
        /// Returns true when any cell of the range belongs to an array formula. HasArray is true
        /// when all cells do and DBNull when only some do, so both count; a null range counts as
        /// having no array.
        /// </summary>
        private bool RangeHasArray(Excel.Range r)
        {
            if (r == null) return false;

            if (Convert.IsDBNull(r.HasArray) || r.HasArray)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Both addresses are resolved through Application.Range. The function cell must not
        /// overlap the target range and neither may already hold an array. The first cell of the
        /// function range gets the page call, for example page "Prices" in folder "Desk" with
        /// interval 5 gives =iPull&lt;suffix&gt;("Prices", "Desk", 5, TRUE). The whole selection
        /// then gets a Display array formula that reads that cell. Events and screen updating are
        /// off throughout and restored in finally, even on the early returns.
        /// </summary>
        internal void InsertLivePull(string selectionAddress, string functionAddress, ixverio.Page selectedPage)
        {
            Excel.Range functionRange = null;
            Excel.Range selectionRange = null;
            try
            {
                ExcelApp.Cursor = Excel.XlMousePointer.xlWait;
                ExcelApp.ScreenUpdating = false;
                ExcelApp.EnableEvents = false;

                functionRange = ExcelApp.Range[functionAddress];
                selectionRange = ExcelApp.Range[selectionAddress];
                // The same-sheet check comes first because Excel's Intersect fails for ranges on
                // different sheets.
                if (functionRange.Worksheet == selectionRange.Worksheet &&
                    ExcelApp.Intersect(functionRange, selectionRange) != null)
                {
                    MessageBox.Show("Cannot insert pull function into the range to be pulled to", global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    return;
                }

                if (RangeHasArray(functionRange) || RangeHasArray(selectionRange))
                {
                    MessageBox.Show("Unable to insert live pull: Range already contains an array function", global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    return;
                }

                functionRange.Cells[1].Formula =
                            string.Format("=iPull" + global::fendenix.Properties.Resources.IPP_XLL_FUNCTION_NAME_BRANDING +
                            "(\"{0}\", \"{1}\", {2}, TRUE)", selectedPage.Name, selectedPage.Folder.Name, selectedPage.MinimumPullInterval);

                // The array formula covers every cell of the selection, and its only argument is
                // the function cell's address, so moving or clearing that cell breaks the display.
                selectionRange.FormulaArray = string.Format("=iPull" + global::fendenix.Properties.Resources.IPP_XLL_FUNCTION_NAME_BRANDING +
                        "Display({0})", functionAddress);


                try
                {

                    // Selecting the function cell is best effort; a failure here does not undo the
                    // formulas already written.
                    functionRange.Select();
                }
                catch (System.Exception ex)
                {
                }
            }
            catch (System.Exception ex)
            {
                log.Error(ex);
                MessageBox.Show("Failed to insert pull function", global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
            finally
            {
                ExcelApp.EnableEvents = true;
                ExcelApp.ScreenUpdating = true;
                ExcelApp.Cursor = Excel.XlMousePointer.xlDefault;
            }
        }

        /// <summary>
        /// Writes a single iPush formula into the first cell of the function range after the same
        /// overlap check as InsertLivePull; only the function range is checked for an existing
        /// array. The selection address goes in unquoted three times as range arguments, followed
        /// by the page's minimum pull interval. For example, 'Sheet1'!$A$1:$B$2 with interval 5
        /// gives =iPush&lt;suffix&gt;("Page", "Folder", 'Sheet1'!$A$1:$B$2, 'Sheet1'!$A$1:$B$2,
        /// 'Sheet1'!$A$1:$B$2, 5, TRUE). Only screen updating and the cursor are changed here.
        /// </summary>
        internal void InsertLivePush(string selectionAddress, string functionAddress, ixverio.Page selectedPage)
        {
            Excel.Range functionRange = null;
            Excel.Range selectionRange = null;
            try
            {
                ExcelApp.Cursor = Excel.XlMousePointer.xlWait;
                ExcelApp.ScreenUpdating = false;

                functionRange = ExcelApp.Range[functionAddress];
                selectionRange = ExcelApp.Range[selectionAddress];
                if (functionRange.Worksheet == selectionRange.Worksheet &&
                    ExcelApp.Intersect(functionRange, selectionRange) != null)
                {
                    MessageBox.Show("Cannot insert push function into the range to be pushed to", global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    return;
                }

                if (RangeHasArray(functionRange))
                {
                    MessageBox.Show("Unable to insert live push: Range contains an array function", global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    return;
                }

                functionRange.Cells[1].Formula =
                            string.Format("=iPush" + global::fendenix.Properties.Resources.IPP_XLL_FUNCTION_NAME_BRANDING +
                            "(\"{0}\", \"{1}\", {2}, {3}, {4}, {5}, TRUE)", selectedPage.Name, selectedPage.Folder.Name, selectionAddress, selectionAddress, selectionAddress, selectedPage.MinimumPullInterval);

                try
                {
               
                    functionRange.Select();
                }
                catch (System.Exception ex)
                {
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Failed to insert push function", global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
            finally
            {
                ExcelApp.ScreenUpdating = true;
                ExcelApp.Cursor = Excel.XlMousePointer.xlDefault;
            }
        }

        /// <summary>
        /// The page comes from the argument or from a modal dialog in ManualPull mode. The
        /// selection is validated only when the data is not going to a new worksheet.
        /// ManualPullManager does the transfer; a null status is treated as success, and a failed
        /// status or exception is shown to the user.
        /// </summary>
        private void ManualPull(ixverio.Page selectedPage = null)
        {
            bool newWorksheet = false;

            if (selectedPage == null)
            {
                PageSelectionDialog pageSelect = new PageSelectionDialog(PageSelectionDialog.Mode.ManualPull);
                if (pageSelect.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                selectedPage = PageSelectionDialog.SelectedPage;
                newWorksheet = pageSelect.NewWorksheet;
            }

            if (selectedPage == null)
            {
                return;
            }

            try
            {
                Excel.Range selectedRange = null;
                if (!newWorksheet && !RangeSelectionCheck(false))
                {
                    return;
                }

                // Unexpected InvalidCastException here on some machines
                selectedRange = ExcelApp.Selection;
                ixverio.iPPStatus status = ManualPullManager.ManualPull(selectedPage, selectedRange, newWorksheet, true);
                if (status != null && !status.OK)
                {
                    MessageBox.Show(string.Format("Pull failed: {0}", status), global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("Pull failed: {0}", ex.Message), global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                log.Error(ex.Message);
            }
        }

        private void btnInstantPull_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            ManualPull();
        }

        /// <summary>
        /// Always asks for a page in ManualChart mode and pushes the chart to whatever page is
        /// selected after OK; a failed status and an exception get different messages.
        /// </summary>
        private void PushChart(Excel.Chart theChart)
        {
            ixverio.Page selectedPage = PageSelectionDialog.SelectedPage;
            PageSelectionDialog pageSelect = new PageSelectionDialog(PageSelectionDialog.Mode.ManualChart);
            if (pageSelect.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            selectedPage = PageSelectionDialog.SelectedPage;

            try
            {
                ixverio.iPPStatus status = LiveChartManager.PushChart(theChart, selectedPage);
                if (!status.OK)
                {
                    MessageBox.Show(string.Format("Push failed: {0}", status), global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
                MessageBox.Show("Could not push Chart. An unexpected error occured", global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
        }

        /// <summary>
        /// Mirrors LivePull with a LivePush dialog. For a new worksheet it pulls the page once to
        /// build a push worksheet; otherwise it validates the selection, allowing the single-cell
        /// prompt, with no expansion or array check, and opens a modeless RangePickerDialog in Push
        /// mode.
        /// </summary>
        private void LivePush(ixverio.Page selectedPage = null)
        {
            

            bool newWorksheet = false;

            if (selectedPage == null)
            {
                PageSelectionDialog pageSelect = new PageSelectionDialog(PageSelectionDialog.Mode.LivePush);
                if (pageSelect.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                selectedPage = PageSelectionDialog.SelectedPage;
                newWorksheet = pageSelect.NewWorksheet;
            }

            if (selectedPage == null)
            {
                return;
            }

            if (newWorksheet)
            {
                 ixverio.iPPStatus status = null;
                try
                {
                    ExcelApp.Cursor = Excel.XlMousePointer.xlWait;
                    ExcelApp.ScreenUpdating = false;

                    status = selectedPage.PullStatic();
                    if (status.OK)
                    {
                        Common.Instance.RangeConverter.BuildPushWorksheet(ExcelApp.ActiveWorkbook, selectedPage);
                    }
                    else
                    {
                        MessageBox.Show(string.Format("Push failed: {0}", status), global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    }
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show(string.Format("Push failed: {0}", status), global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }
                finally
                {
                    ExcelApp.ScreenUpdating = true;
                    ExcelApp.Cursor = Excel.XlMousePointer.xlDefault;
                }

                return;

            }

            if (RangeSelectionCheck(true))
            {
                Excel.Range r = ExcelApp.Selection as Excel.Range;
                string arrayAddress = string.Format("'{0}'!{1}", r.Worksheet.Name, r.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing));
                RangePickerDialog chooser = new RangePickerDialog(ExcelApp, arrayAddress, selectedPage, RangePickerDialog.Mode.Push);
                chooser.Show((IWin32Window)null);
            }
        }

        /// <summary>
        /// An active chart takes precedence over any range and over a page passed in, because
        /// PushChart asks for its own page. Otherwise the page comes from the argument or a
        /// ManualPush dialog, then the selection is checked and handed to ManualPushManager. The
        /// wait cursor is always restored in finally.
        /// </summary>
        private void ManualPush(ixverio.Page selectedPage = null)
        {
            Excel.Chart selectedChart = ExcelApp.ActiveChart;
            if (selectedChart != null)
            {
                PushChart(selectedChart);
                return;
            }

            if (selectedPage == null)
            {
                PageSelectionDialog pageSelect = new PageSelectionDialog(PageSelectionDialog.Mode.ManualPush);
                if (pageSelect.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                selectedPage = PageSelectionDialog.SelectedPage;
            }

            try
            {
                ExcelApp.Cursor = Excel.XlMousePointer.xlWait;

            if (RangeSelectionCheck(true))
            {
                Excel.Range selectedRange = ExcelApp.Selection as Excel.Range;
                ixverio.iPPStatus status = ManualPushManager.ManualPush(selectedPage, selectedRange, false);
                if (!status.OK)
                {
                    MessageBox.Show(string.Format("Push failed: {0}", status), global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }
            }
            }
            catch (System.Exception ex)
            {
                // One specific HResult is reported as an unsupported Excel version; every other
                // error shows its own message, and both are logged.
                if (ex.HResult == -2147352573)
                {
                    MessageBox.Show("Push failed: Unsupported Excel version (all versions of Excel from 2010 are supported)", global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }
                else
                {
                    MessageBox.Show(string.Format("Push failed: {0}", ex.Message), global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }
                log.Error(ex);
            }
            finally
            {
                ExcelApp.Cursor = Excel.XlMousePointer.xlDefault;
            }
        }

        private ADXExcelRef ConvertToAdx(Excel.Range theRange)
        {
            if (theRange.Areas.Count != 1)
            {
                return null;
        }

            int row1 = ((Excel.Range)theRange.Cells[1]).Row;
            int col1 = ((Excel.Range)theRange.Cells[1]).Column;
            int row2 = ((Excel.Range)theRange.Cells[theRange.Cells.Count]).Row;
            int col2 = ((Excel.Range)theRange.Cells[theRange.Cells.Count]).Column;

            return new ADXExcelRef(row1 - 1, row2 - 1, col1 - 1, col2 - 1);
        }

        /// <summary>
        /// Runs whenever Excel refreshes its command bars, so it is kept cheap and silent. When
        /// logged out it only resets the caption and leaves the buttons as UpdateRibbonUx set them.
        /// Otherwise Push follows the enabled state of Excel's built-in fill-colour picker, and
        /// Pull, Share and Managed push follow the built-in indent-increase command, so they grey
        /// out whenever Excel disables those commands. Exceptions are swallowed so a failed query
        /// never disrupts Excel.
        /// </summary>
        private void adxExcelEvents_CommandBarsUpdate(object sender, EventArgs e)
        {
            ConfigureMessageButton();
            if (!Common.Instance.API.LoggedIn)
            {
                this.ctrlGroupLogin.Caption = "Please log in to " + sollaDorConfig.Current.GetEnvironmentText();
                return;
            }

            try
            {
                if (ExcelApp.Workbooks.Count < 1)
                {
                    btnPush.Enabled = false;
                    btnPull.Enabled = false;
                    btnShare.Enabled = false;
                    btnManageShare.Enabled = false;
                    return;
                }

                btnManageShare.Enabled = Common.Instance.API.LoggedIn;

                if (ExcelApp.CommandBars.GetEnabledMso("CellFillColorPicker"))
                {
                    btnPush.Enabled = true;
                }
                else
                {
                    btnPush.Enabled = false;
                }

                if (ExcelApp.CommandBars.GetEnabledMso("IndentIncreaseExcel"))
                {
                    btnPull.Enabled = true;
                    btnShare.Enabled = true;
                    btnManagedPush.Enabled = true;
                }
                else
                {
                    btnPull.Enabled = false;
                    btnShare.Enabled = false;
                    btnManagedPush.Enabled = false;
                }
            }
            catch (Exception ex)
            {
                // suppress exception
            }
        }

        private void CreateManagedPull()
        {
        }

        private void CreateManagedPush()
        {
        }

        /// <summary>
        /// Only a single-cell range is expanded, and only when the page has content with at least
        /// one row and one column. The range is resized from that cell to the page's size, selected
        /// so the user can see it, and the user is asked to confirm the overwrite; No returns null,
        /// which callers treat as cancel. Example: C3 with a 4×6 page becomes C3:H6. Multi-cell
        /// ranges are returned unchanged without a prompt.
        /// </summary>
        public Excel.Range ConfirmRangeExpansion(Excel.Range theRange, ixverio.Page thePage)
        {
            if (theRange.Count < 2 && thePage.Content != null && thePage.Content.Rows > 0 && thePage.Content.Cols > 0)
            {
                theRange = theRange.get_Resize(thePage.Content.Rows, thePage.Content.Cols);
                theRange.Select();
                if (MessageBox.Show(global::fendenix.Properties.Resources.IPP_XLL_WARN_CELL_OVERWRITE, global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.No)
                {
                    return null;
                }
            }

            return theRange;
        }

        private void btnManagedShare_OnClick(object sender, IRibbonControl control, bool pressed)
        {
        }

        /// <summary>
        /// Only the login-change message id is acted on; any other id sent to the module is ignored
        /// here.
        /// </summary>
        private void iPushPullRibbon_OnSendMessage(object sender, ADXSendMessageEventArgs e)
        {
            if (iPushPullRibbon.WM_IPP_LOGIN_CHANGE == e.Message)
            {
                UpdateRibbonUx();
            }
        }

        /// <summary>
        /// Enables Notifications only when the API holds at least one message; a null list counts
        /// as empty.
        /// </summary>
        private void ConfigureMessageButton()
        {
            if (Common.Instance.API.Messages != null && Common.Instance.API.Messages.Count > 0)
            {
                btnMessages.Enabled = true;
            }
            else
            {
                btnMessages.Enabled = false;
            }
        }

        /// <summary>
        /// Shows the dialog modally and, if the user picked an item, runs that item's
        /// PostManageAction after the dialog has closed; selectLast is passed through to the dialog
        /// unchanged.
        /// </summary>
        private void ShowManageDialog(bool selectLast = true)
        {
            LiveComponentDialog dialog = new LiveComponentDialog(selectLast);
            dialog.ShowDialog();
            if (dialog.Selected != null)
            {
                dialog.Selected.PostManageAction();
            }
        }

        /// <summary>
        /// Opens the manage dialog without preselecting the last item.
        /// </summary>
        private void btnManage_OnClick(object sender, IRibbonControl control, bool pressed)
        {

          ShowManageDialog(false);

        }

        private void menuDeletePush_OnClick(object sender, IRibbonControl control, bool pressed)
        {

        }



        /// <summary>
        /// Opens the help address from resources through the shell's default handler; a failure is
        /// only logged and nothing is shown to the user.
        /// </summary>
        private void btnHelp_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            try
            {
                System.Diagnostics.Process.Start(global::fendenix.Properties.Resources.IPP_HELP_SUPPORT_URL);
            }
            catch (Exception ex)
            {

                log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Workbooks.Add with a template path creates a new, unsaved workbook based on the template
        /// in the read-write folder, leaving the template file itself unchanged.
        /// </summary>
        private void btnStartHere_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            try
            {
                string path = sollaDorConfig.RWFolderPath + "\\TPICAPexample.xltx";
                ExcelApp.Workbooks.Add(path);
            }
            catch (Exception ex)
            {

                log.Error(ex.Message);
                MessageBox.Show("Failed to load example sheet", global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
        }

        /// <summary>
        /// The page dialog in View mode is for browsing only; its result is not used.
        /// </summary>
        private void btnMyPages_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            
            PageSelectionDialog pageSelect = new PageSelectionDialog(PageSelectionDialog.Mode.View);
            pageSelect.ShowDialog();
        }

        private void btnMessages_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            MessagesDialog messages = new MessagesDialog();
            messages.ShowDialog();
        }

        /// <summary>
        /// The main part of the Push split button runs a manual push.
        /// </summary>
        private void btnPush_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            ManualPush();
        }

        /// <summary>
        /// The main part of the Pull split button runs a live pull, not a manual one.
        /// </summary>
        private void btnPull_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            LivePull();
        }

        private void btnManualPush_OnClick(object sender, IRibbonControl control, bool pressed)
        {

            ManualPush();
        }

        private void btnLivePush_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            LivePush();
        }

        private void btnManualPull_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            ManualPull();
        }

        private void btnLivePull_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            LivePull();
        }

        /// <summary>
        /// Reuses the last chosen page without a dialog; the menu's OnCreate hides this item
        /// whenever no page is remembered.
        /// </summary>
        private void adxRibbonButtonPushInstantTo_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            ManualPush(PageSelectionDialog.SelectedPage);
        }

        private void adxRibbonButtonPushInstantChoose_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            ManualPush();
        }

        /// <summary>
        /// Asks for a folder and name, creates the page, and pushes the current selection straight
        /// into it. A null page skips the push, and errors from either creation or push are shown
        /// in a message box.
        /// </summary>
        private void adxRibbonButtonPushInstantNewPage_OnClick(object sender, IRibbonControl control, bool pressed)
        {

            CreatePageDialog dialog = new CreatePageDialog();
            dialog.StartPosition = FormStartPosition.CenterParent;
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    ixverio.Page page = dialog.SelectedFolder.CreatePage(dialog.NewPageName);
                    if (page != null)
                    {
                        ManualPush(page);
                    }

                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }
            }
        }

        /// <summary>
        /// Because the menu is dynamic, this runs each time it is built, so the caption always
        /// matches the current remembered page; for example folder "Desk" and page "Prices" give
        /// "Push to Desk/Prices". With no page the item is hidden.
        /// </summary>
        private void adxRibbonMenuPushInstant_OnCreate(object sender, ADXRibbonCreateMenuEventArgs e)
        {
            ixverio.Page page = PageSelectionDialog.SelectedPage;
            if (page == null)
            {
                adxRibbonButtonPushInstantTo.Visible = false;
                return;
            }

            adxRibbonButtonPushInstantTo.Caption = string.Format("Push to {0}/{1}", page.Folder.Name, page.Name);
            adxRibbonButtonPushInstantTo.Visible = true;
        }

        /// <summary>
        /// Same as the manual push menu, but for the live push "Push to" item.
        /// </summary>
        private void adxRibbonMenuPushLive_OnCreate(object sender, ADXRibbonCreateMenuEventArgs e)
        {
            ixverio.Page page = PageSelectionDialog.SelectedPage;
            if (page == null)
            {
                adxRibbonButtonPushLiveTo.Visible = false;
                return;
            }

            adxRibbonButtonPushLiveTo.Caption = string.Format("Push to {0}/{1}", page.Folder.Name, page.Name);
            adxRibbonButtonPushLiveTo.Visible = true;
        }

        /// <summary>
        /// Live push to the remembered page with no dialog, so the new-worksheet option is not
        /// offered on this path.
        /// </summary>
        private void adxRibbonButtonPushLiveTo_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            LivePush(PageSelectionDialog.SelectedPage );
        }

        private void adxRibbonButtonPushLiveChoose_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            LivePush();
        }

        /// <summary>
        /// Same flow as the manual new-page handler, but the new page is passed to LivePush, which
        /// then opens the range picker.
        /// </summary>
        private void adxRibbonButtonPushLiveNew_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            CreatePageDialog dialog = new CreatePageDialog();
            dialog.StartPosition = FormStartPosition.CenterParent;
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    ixverio.Page page = dialog.SelectedFolder.CreatePage(dialog.NewPageName);
                    if (page != null)
                    {
                        LivePush(page);
                    }

                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, global::fendenix.Properties.Resources.IPP_XLL_WINDOW_NAME, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }
            }
        }

        /// <summary>
        /// Live pull from the remembered page; with no dialog shown, the data always goes to the
        /// current selection.
        /// </summary>
        private void adxRibbonButtonPullLiveFrom_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            LivePull(PageSelectionDialog.SelectedPage);
        }

        private void adxRibbonButtonPullLiveChoose_OnClick(object sender, IRibbonControl control, bool pressed)
        {
           LivePull();
        }

        /// <summary>
        /// Rebuilds the manual pull item's caption from the remembered page, or hides the item when
        /// there is none.
        /// </summary>
        private void adxRibbonMenuPullInstant_OnCreate(object sender, ADXRibbonCreateMenuEventArgs e)
        {
            ixverio.Page page = PageSelectionDialog.SelectedPage;
            if (page == null)
            {
                adxRibbonButtonPullInstantFrom.Visible = false;
                return;
            }

            adxRibbonButtonPullInstantFrom.Caption = string.Format("Pull from {0}/{1}", page.Folder.Name, page.Name);
            adxRibbonButtonPullInstantFrom.Visible = true;
        }

        /// <summary>
        /// Same as the manual pull menu, for the live pull "Pull from" item.
        /// </summary>
        private void adxRibbonMenuPullLive_OnCreate(object sender, ADXRibbonCreateMenuEventArgs e)
        {
            ixverio.Page page = PageSelectionDialog.SelectedPage;
            if (page == null)
            {
                adxRibbonButtonPullLiveFrom.Visible = false;
                return;
            }

            adxRibbonButtonPullLiveFrom.Caption = string.Format("Pull from {0}/{1}", page.Folder.Name, page.Name);
            adxRibbonButtonPullLiveFrom.Visible = true;
        }

        private void adxRibbonButtonPullInstantFrom_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            ManualPull(PageSelectionDialog.SelectedPage);
        }

        private void adxRibbonButtonPullInstantChoose_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            ManualPull();
        }

        /// <summary>
        /// Visibility is recomputed from the login state each time the ribbon queries this menu, so
        /// the context menu entries disappear once logged out.
        /// </summary>
        private void adxRibbonMenuPush_PropertyChanging(object sender, ADXRibbonPropertyChangingEventArgs e)
        {
            adxRibbonMenuPush.Visible = Common.Instance.API.LoggedIn;
        }

        private void adxRibbonMenuPull_PropertyChanging(object sender, ADXRibbonPropertyChangingEventArgs e)
        {
            adxRibbonMenuPull.Visible = Common.Instance.API.LoggedIn;
        }

        /// <summary>
        /// The address is resolved against the active sheet only. Events are off during the select
        /// so selection-change handlers do not fire, errors are swallowed, and events are always
        /// switched back on in finally.
        /// </summary>
        internal void SelectThisRange(string address)
        {
            try
            {
                ExcelApp.EnableEvents = false;

                ExcelApp.ActiveSheet.Range[address].Select();
            }
            catch (Exception e)
            {

            }
            finally
            {
                ExcelApp.EnableEvents = true;
            }
        }

        private void btnManagedPull_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            CreateManagedPull();
        }

        private void btnManagedPush_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            CreateManagedPush();
        }

        /// <summary>
        /// Shutdown only writes a debug log entry; nothing is released here.
        /// </summary>
        private void iPushPullRibbon_AddinBeginShutdown(object sender, EventArgs e)
        {
            log.Debug("TPICAPFUSIONExcelRibbon_AddinBeginShutdown");
        }

        private void adxRibbonButtonShareRemove_OnClick(object sender, IRibbonControl control, bool pressed)
        {

        }


        private void adxRibbonButtonShareFormulaRange_OnClick(object sender, IRibbonControl control, bool pressed)
        {

        }

        private void adxRibbonMenuShare_PropertyChanging(object sender, ADXRibbonPropertyChangingEventArgs e)
        {
            adxRibbonMenuShare.Visible = DisplayShareMenu();
        }

        private bool DisplayShareMenu()
        {
            return false;
        }

        private void btnShare_OnClick(object sender, IRibbonControl control, bool pressed)
        {

        }

        private void adxExcelEvents_SheetBeforeDelete(object sender, object sheet)
        {

        }

        private void adxExcelEvents_WorkbookOpen(object sender, object hostObj)
        {

        }

        /// <summary>
        /// Pending pushes for the workbook being closed are processed before it goes, skipping
        /// add-in workbooks; errors are logged so the close itself is never blocked.
        /// </summary>
        private void adxExcelEvents_WorkbookBeforeClose(object sender, ADXHostBeforeActionEventArgs e)
        {
            try
            {
                Excel.Workbook wb = e.HostObject as Excel.Workbook;
                if (wb != null && !wb.IsAddin)
                {
                    log.InfoFormat("adxExcelEvents_WorkbookBeforeClose: {0}", wb.FullName);
                    Common.Instance.ProcessPendingPushes(wb);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// After every calculation, pending pushes are processed through Common.Instance; errors
        /// are logged so they never reach Excel's calculation cycle.
        /// </summary>
        private void adxExcelEvents_AfterCalculate(object sender, EventArgs e)
        {
            try
            {
                Common.Instance.ProcessPendingPushes();
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        private void adxExcelEvents_WorkbookBeforeSave(object sender, ADXHostBeforeSaveEventArgs e)
        {

        }

    }
}
