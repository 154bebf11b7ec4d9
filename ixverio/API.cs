using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using log4net;
using log4net.Config;

namespace ixverio
{
    /// <summary>
    /// This is the root object of the API. After creation you must login to authenticate against the server
    /// </summary>
    public class API
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Initializes a new instance of the API object using the specified clientId and clientSecret
        /// </summary>
        /// <param name="clientId">The client ID (See the ixverio REST documentation for more information)</param>
        /// <param name="clientSecret">The client secret (See the ixverio REST documentation for more information)</param>
        /// <param name="clientAppVersion">A string representing the client version. We don't enforce any particular format however our numbering scheme is: "Major.Minor.Patch"</param>
        /// <example>
        /// This sample shows how to call the <see cref="API"/> constructor.
        /// <code>
        /// var client = new API("my-client-id", "my-client-secret", "1.0.0")
        /// </code>
        /// </example>
        public API(string clientId, string clientSecret, string clientAppVersion)
        {
            ClientId = clientId;
            ClientSecret = clientSecret;
            ClientAppVersion = clientAppVersion;

            LoggedIn = false;

            Folders = new List<Folder>();

            sollaDorConfig.Load();

            ConfigureProxy();

            ResetPasswordURL = sollaDorConfig.Current.RestUrl + ixverio.Properties.Resources.IDS_URL_RESET_PASSWORD; 
        }
        LoginStore apiLoginStore = null;
        bool _rememberLogin = false;
        static Mutex _renewLock = null;
        static API()
        {
           

            //Configure logging
            XmlConfigurator.ConfigureAndWatch(new FileInfo(sollaDorConfig.RWFolderPath + "ixverio.logconfig"));

            // One mutex per user of the machine; a backslash (DOMAIN\user) is not allowed in a
            // mutex name.
            string mutexid = ixverio.Properties.Resources.IDS_SYNC_MUTEX_ID + WindowsIdentity.GetCurrent().Name;
            _renewLock = new Mutex(false, mutexid.Replace('\\', '_'));
        }


        void ConfigureProxy()
        {

            if (sollaDorConfig.Current.Proxy == null)
            {
                //Default
                WebRequest.DefaultWebProxy = ProxyDetails.DefaultWebProxy;

            }
            else
            {
                WebRequest.DefaultWebProxy = sollaDorConfig.Current.Proxy.ToWebProxy();
            }

        }
        /////  Events  /////
        /// <summary>
        /// The OnLogin event is triggered when the client logs in to the server.
        /// </summary>
        public event EventHandler OnLogin;
        /// <summary>
        /// The OnLogout event is triggered when the client logs out of its own accord, or because it has been logged out in the background. See <see cref="Login" />
        /// </summary>
        public event EventHandler OnLogout;
        public event EventHandler OnRefreshPages;
        public event EventHandler OnNewMessages;
        /// <summary>
        /// Returns True if login was successful, false if client is not logged in. See <see cref="Login" />
        /// </summary>
        public bool LoggedIn { get; private set; }
        internal string Url { get { return ixverio.Properties.Resources.IDS_URL_MAIN; } }

        public bool PauseAllUpdates { get; set; }




        public string Username { get; private set; }
        internal string Password { get; private set; }

        /// <summary>
        /// Gets the user information of the logged in user
        /// </summary>
        public UserInfo LoggedInUser { get; internal set; }

        /// <summary>
        /// Get the forgot password URL for the logged in client
        /// </summary>
        public string ResetPasswordURL { get; private set; }
        public ProxyDetails Proxy
        {
            get
            {
                return sollaDorConfig.Current.Proxy;
            }
            set
            {
                sollaDorConfig.Current.Proxy = value;
                // Setting the proxy saves it to the config and applies it straight away to
                // WebRequest.DefaultWebProxy for the whole process.
                sollaDorConfig.Store(sollaDorConfig.Current);
                ConfigureProxy();

            }
        }

        public List<WebMessage> Messages { get; internal set; }

        /// <summary>
        /// The current collection of top level folders. Each folder object may contain sub-folders
        /// </summary>
        public List<Folder> Folders { get; internal set; }

        /// <summary>
        /// This calls the ixveRio server to update the account information and all folders and pages. This will trigger the OnRefreshPages event
        /// on success. You generally shouldnt need to call this manually
        /// </summary>
        /// <returns>The status of the refresh</returns>
        public iPPStatus RefreshServerInfo()
        {
            CheckLoggedIn();

            iPPStatus status;
            status = new ServerUserInfoRequest(this).Execute();
            if (status.OK == false)
                return status;

            status = new ServerFoldersAndPagesRequest(this).Execute();

            if (status.OK)
            {
                try
                {
                    // Exceptions thrown by subscriber handlers are logged so that a faulty handler
                    // cannot make a successful refresh fail.
                    OnRefreshPages?.Invoke(this, new EventArgs());
                }
                catch (Exception e)
                {
                    log.Error(e);
                }
            }

            return status;
        }

        void CleanupFoldersAndPages()
        {
            foreach (var folder in Folders)
            {
                foreach (var page in folder.Pages)
                {
                    page.PullStop();
                }

                folder.Pages.Clear();
            }

            Folders.Clear();
        }


        /// <summary>
        /// The client AppVersion e.g. Excel 1.1 You should never really change this
        /// </summary>
        public string ClientAppVersion { get; private set; }

        public string SSOUrl
        {
            get
            {
                return sollaDorConfig.Current.GetSSOLoginUrl();
            }
        }

        void NewMessages(iPPStatus status, ServerRequest req)
        {
            try
            {


                if (status.OK)
                {
                    // This throws when there is no subscriber; the catch below logs it.
                    OnNewMessages.Invoke(this, new EventArgs());

                }
            }
            catch (Exception e)
            {
                log.Error("Client threw exception in OnNewMessage handler: " + e.Message);
            }

        }

        public void CheckForMessages()
        {
            new ServerMessagesRequest(this).ExecuteAsync(NewMessages);
        }




        public void HideMessage(WebMessage msg)
        {
            // Each message id is hidden only once; a duplicate call does nothing and does not save
            // the config again.
            if (!sollaDorConfig.Current.HiddenMessages.Contains(msg.Id))
            {
                sollaDorConfig.Current.HiddenMessages.Add(msg.Id);
                sollaDorConfig.Store(sollaDorConfig.Current);
                Messages.Remove(msg);
            }
        }



        /////  Public functions  /////
        /// <summary>
        /// Initiates the login procedure for an authenticated client.
        /// </summary>
        /// <param name="userName">The username</param>
        /// <param name="password">The password</param>
        /// <param name="rememberLogin">If true then attempting to save the login tokens, giving the ability to use SavedLogin</param>
        public void Login(string userName, string password, bool rememberLogin)
        {
            // A second login without Logout is refused so that tokens and folders are not replaced
            // silently.
            if (LoggedIn)
                throw new Exception(Properties.Resources.IDS_ERROR_DUPLICATE_LOGIN);

            _rememberLogin = rememberLogin;

            Username = userName;
            Password = password;

            iPPStatus status = new ServerLoginRequest(this).Execute();
            if (status.OK)
            {
                LoggedIn = true;
                LoginComplete();
            }
            else
            {
                CheckForMessages();
                throw new Exception(status.ToString());
            }
        }

        public void TokenLogin(string accessToken, string refreshToken, bool rememberLogin)
        {
            if (LoggedIn)
                throw new Exception(Properties.Resources.IDS_ERROR_DUPLICATE_LOGIN);

            _rememberLogin = rememberLogin;


            // Tokens are not checked here; a bad token only shows up when RefreshServerInfo in
            // LoginComplete fails, which logs out and throws.
            SetTokens(accessToken, refreshToken);

            LoggedIn = true;
            LoginComplete();

        }

        /// <summary>
        /// sets the API tokens 
        /// 
        /// we dont check the tokens at this point. 
        /// 
        /// we rely on the Renew Auth to check tokens and the SSO server to
        /// delete all tokens on logout
        /// </summary>
        /// <param name="accessToken"></param>
        /// <param name="refreshToken"></param>
        internal void SetTokens(string accessToken, string refreshToken)
        {
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            
            // With rememberLogin the store is created once and then receives every new token pair,
            // including the nulls from Logout.
            if (_rememberLogin)
            {
                if (apiLoginStore == null)
                {
                    apiLoginStore = new LoginStore("default");
                }
            }

            if (apiLoginStore!=null)
                apiLoginStore.NewTokens(accessToken, refreshToken);

        }

        public void SavedLogin()
        {

            apiLoginStore = LoginStore.Load();
            if (apiLoginStore == null)
                throw new Exception("Login store load failed");

            // An invalid saved login returns without throwing and leaves the client logged out.
            if (!apiLoginStore.Valid)
            {
                apiLoginStore = null;
                return;
            }
            AccessToken = apiLoginStore.AccessToken;
            RefreshToken = apiLoginStore.RefreshToken;
            LoggedIn = true;
            LoginComplete();
        }

        void LoginComplete()
        {
            
            
            

            // Folders and pages from an earlier session are stopped and dropped before the server
            // lists are loaded again.
            CleanupFoldersAndPages();

            iPPStatus status = RefreshServerInfo();

            if (status.OK)
            {
                try
                {
                    // This throws when nobody subscribed to OnLogin; the catch logs it.
                    OnLogin.Invoke(this, new EventArgs());
                }
                catch (Exception e)
                {
                    log.Error(e);
                }
            }
            else
            {
                // A failed refresh after login undoes LoggedIn through Logout before the error is
                // raised.
                Logout();
                throw new Exception(status.ToString());
            }

            CheckForMessages();
        }


 
        /// <summary>
        /// Stops any active Pull operations on any pages and logs the client out of the server.
        /// </summary>
        public void Logout()
        {
            if (!LoggedIn)
                return;

            foreach (var folder in Folders)
            {
                foreach (var page in folder.Pages)
                {
                    page.PullStop();
                }
            }

            LoggedIn = false;
            LoggedInUser = null;
            Username = null;
            Password = null;

            // Send request to server
            new ServerLogoutRequest(this).ExecuteAsync(null);

            // Tokens are cleared only after the logout request has been started, and the request
            // keeps a reference to this API.
            SetTokens(null,null);
            apiLoginStore = null; //reset all tokens and null the login store, which will remove any local stored tokens
            
            try
            {
                OnLogout.Invoke(this, new EventArgs());
            }
            catch (Exception e)
            {
                log.Error(e);
            }
        }

        public Folder GetFolderByName(string name)
        {
            // Folder and page names are matched ignoring case here, but Folder.GetPage matches
            // exactly.
            return Folders.Find(folder => string.Equals(name, folder.Name, StringComparison.OrdinalIgnoreCase));
        }

        public Page GetPageByName(string folder, string page)
        {
            var folderObj = GetFolderByName(folder);
            if (folderObj == null)
                return null;

            return folderObj.Pages.Find(p => string.Equals(page, p.Name, StringComparison.OrdinalIgnoreCase));
        }

        public Page GetPageById(int pageId)
        {
            Page page = null;

            foreach (var folder in Folders)
            {
                // The first match in folder order is returned; null when no page has the id.
                page = folder.Pages.Find(p => p.Id == pageId);
                if (page != null)
                    break;
            }

            return page;
        }
        /// <summary>
        /// Check if we are logged in.
        /// </summary>
        internal void CheckLoggedIn()
        {
            if (LoggedIn == false)
                throw new Exception(Properties.Resources.IDS_ERROR_NOT_LOGGED_IN);

        }
        internal string ClientId { get; private set; }
        internal string ClientSecret { get; private set; }


        internal string AccessToken { get; private set; }
        internal string RefreshToken { get; private set; }
                


        internal bool RenewAuth(string oldAccessToken, out string newAccessToken)
        {
            

            newAccessToken = "";
            if (LoggedIn == false)
                return false;
            // The wait is limited to 5 seconds; after a timeout the mutex is not owned, so it is
            // not released.
            bool owned = _renewLock.WaitOne(5000);
            try
            {
                if (apiLoginStore != null)
                {
                    //get a copy of the tokens again
                    apiLoginStore = LoginStore.Load();
                    if (apiLoginStore != null)
                    {
                        AccessToken = apiLoginStore.AccessToken;
                        RefreshToken = apiLoginStore.RefreshToken;                        
                    }
                }

                // Renewal only happens when the token is still the one that failed; any other
                // value means renewal already happened elsewhere.
                if (AccessToken == oldAccessToken)
                {
                    //we need to renew
                    ServerRenewAuthRequest renewRequest = new ServerRenewAuthRequest(this);
                    if (renewRequest.Execute().OK)
                    {
                        newAccessToken = AccessToken;                                                
                        return true;
                    }
                    else
                    {
                        // A failed renewal logs the client out, which clears the tokens and the
                        // login store.
                        Logout();
                        return false;
                    }

                }
                else
                {
                    newAccessToken = AccessToken;                    
                    //we've been renewed by another thread, can proceed now
                    return true;
                }
                
            }
            finally
            {
                if (owned)
                    _renewLock.ReleaseMutex();
            }
        }
        
    }

    /// <summary>
    /// A link type for a cellx
    /// </summary>
    public class Link
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "external", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]

        public bool External { get; set; }
        [Newtonsoft.Json.JsonProperty(PropertyName = "address", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Address { get; set; }

        public bool Equals(Link other)
        {
            if (other == null)
                return false;

            if (!ReferenceEquals(this, other))
            {
                if (External != other.External || Address != other.Address)
                    return false;
            }
            return true;
        }

    }
    /// <summary>
    /// This class represents a cell of data and contains the value, formatted value, styles and link (where implemented).
    /// </summary>
    public class Cell
    {
        public Cell()
        {
            Styles = new Dictionary<string, string>();
        }

        public Cell CreateCopy()
        {
            var cell = new Cell();
            cell.Value = Value;
            cell.FormattedValue = FormattedValue;
            cell.Styles = new Dictionary<string, string>(Styles);
            if (Link != null)
            {
                cell.Link = new Link();
                cell.Link.Address = Link.Address;
                cell.Link.External = Link.External;
            }
            return cell;
        }
        /// <summary>
        /// Gets or sets the underlying value of the cell
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "value", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Value { get; set; }
        /// <summary>
        /// Gets or sets the formatted value which could include symbols, etc, depending on the client implementation
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "formatted_value", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string FormattedValue { get; set; }
        /// <summary>
        /// Gets or sets the hyper link for this cell, or null if the cell has no hyper link.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "link", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]

        public Link Link { get; set; }
        /// <summary>
        /// Gets the styles for this cell.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "style", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public IDictionary<string, string> Styles { get; set; }
        public string Serialize()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }

        public bool ShouldSerializeStyles()
        {
            // Styles must not be null here; an empty dictionary is simply left out of the JSON.
            return Styles.Count > 0;
        }
        public bool ShouldSerializeLink()
        {
            if (Link == null)
                return false;

            // A link with no address is left out of the JSON.
            return !string.IsNullOrEmpty(Link.Address);
        }


        public bool Equals(Cell other)
        {
            if (other == null)
                return false;

            if (!ReferenceEquals(this, other))
            {
                bool linksEqual = (Link == null) ? other.Link == null : Link.Equals(other.Link);

                // Style dictionaries count as equal when they have the same count and no pair of
                // this dictionary is missing from the other, so key order does not matter.
                if (Value != other.Value || FormattedValue != other.FormattedValue || !linksEqual || Styles.Count != other.Styles.Count || Styles.Except(other.Styles).Any())
                {
                    return false;
                }
            }
            return true;
        }





    }

    public class CellRef
    {
        [Newtonsoft.Json.JsonIgnore]
        public int Row { get; set; }

        /// <summary>
        /// Gets or sets the column where this cell will appear.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "col_index", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public int Col { get; set; }
        /// <summary>
        /// Gets or sets the value and mnemonics for this cell where configured.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "cell_content", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Cell Cell { get; set; }


        internal class CellRefCompare : IComparer<CellRef>
        {

            public int Compare(CellRef x, CellRef y)
            {
                // Row-major order: row first, then column.
                int result = x.Row.CompareTo(y.Row);

                if (result == 0)
                    result = x.Col.CompareTo(y.Col);



                return result;
            }
        }
    }
    public class DeltaContentRow
    {
        public DeltaContentRow(int rowNum)
        {
            Row = rowNum;
            RowCells = new List<CellRef>();
        }
        [Newtonsoft.Json.JsonProperty(PropertyName = "row_index", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public int Row { get; set; }
        /// <summary>
        /// Cell contents. From left to right.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "cols", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        internal List<CellRef> RowCells { get; private set; }
        public void AddOrUpdate(CellRef newCellRef)
        {
            // A cell that belongs to a different row is ignored without an error.
            if (newCellRef.Row != Row)
            {
                return;
            }
            if (RowCells.Count > 0)
            {
                // Remove any cell with the same col.
                // May occur when multiple data types are added.
                RowCells.RemoveAll(x => x.Col == newCellRef.Col);
            }
            RowCells.Add(newCellRef);
        }
    }

    public class DeltaContent
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "content_delta", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        private List<DeltaContentRow> _rows = new List<DeltaContentRow>();

        [Newtonsoft.Json.JsonProperty(PropertyName = "new_rows", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        private HashSet<long> _newRows = new HashSet<long>();

        [Newtonsoft.Json.JsonProperty(PropertyName = "new_cols", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        private HashSet<long> _newCols = new HashSet<long>();

        [Newtonsoft.Json.JsonIgnore]
        public bool Empty
        {
            get { return _rows.Count < 1; }
            private set { }
        }

        [Newtonsoft.Json.JsonProperty(PropertyName = "preserve_styles", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        private bool PreserveStyles
        {
            get
            {
                // The server always gets preserve_styles and return_content set to true.
                return true;
            }
        }

        [Newtonsoft.Json.JsonProperty(PropertyName = "return_content", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        private bool ReturnContent
        {
            get
            {
                return true;
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        internal int MaxRow { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        internal int MaxCol { get; set; }

        public DeltaContent()
        {
        }
        public void AddRows(long rowFrom, long rowCount)
        {
            // Example: rowFrom 5 and rowCount 3 adds rows 5, 6 and 7; a count of zero or less adds
            // nothing, and the set ignores duplicates.
            for (var i = rowFrom; i < rowCount + rowFrom; i++)
            {
                _newRows.Add(i);
            }
        }
        public void AddCols(long colFrom, long colCount)
        {
            for (var i = colFrom; i < colCount + colFrom; i++)
            {
                _newCols.Add(i);
            }
        }

        public void AddOrUpdate(CellRef newCellRef)
        {
            DeltaContentRow deltaContentRow = _rows.Find(x => x.Row == newCellRef.Row);
            if (deltaContentRow == null)
            {
                deltaContentRow = new DeltaContentRow(newCellRef.Row);
                _rows.Add(deltaContentRow);
            }
            deltaContentRow.AddOrUpdate(newCellRef);

            // Keep track of the max changed row and col.

            if (newCellRef.Row > MaxRow)
            {
                MaxRow = newCellRef.Row;
            }
            if (newCellRef.Col > MaxCol)
            {
                MaxCol = newCellRef.Col;
            }
        }

        public void ApplyDeltas(DeltaContent other)
        {
            foreach (DeltaContentRow row in other._rows)
            {
                foreach (CellRef cell in row.RowCells)
                {
                    // Merging goes through AddOrUpdate, so cells from other replace this object's
                    // cells at the same position and the maxima are updated.
                    AddOrUpdate(cell);
                }
            }
            foreach (var row in other._newRows)
            {
                _newRows.Add(row);
            }
            foreach (var col in other._newCols)
            {
                _newCols.Add(col);
            }
        }

        public List<CellRef> ToList()
        {
            List<CellRef> cells = new List<CellRef>();

            foreach (DeltaContentRow deltaContentRow in _rows)
            {
                cells.AddRange(deltaContentRow.RowCells);
            }
            return cells;
        }
    }

    /// <summary>
    /// This content object is the pull property of the page. It mainly contains an array of cells.
    /// </summary>
    public class Content
    {
        private static readonly log4net.ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        [Newtonsoft.Json.JsonIgnore]
        Cell[,] _cells;

        [Newtonsoft.Json.JsonIgnore]
        Cell[,] _cellsWithDeltaStyles;

        void ResizeCells(ref Cell[,] cells, int newRows, int newCols)
        {
            var newCells = CreateCells(newRows, newCols);
            // Only the overlap of the old and new sizes is copied; new cells get Default and cells
            // outside the new size are dropped.
            var rows = (newRows > cells.GetLength(0)) ? cells.GetLength(0) : newRows;
            var cols = (newCols > cells.GetLength(1)) ? cells.GetLength(1) : newCols;

            for (var row = 0; row < rows; row++)
            {
                for (var col = 0; col < cols; col++)
                {
                    newCells[row, col] = cells[row, col];
                }
            }
            cells = newCells;
        }

        Cell[,] CreateCells(int rows, int cols)
        {
            var cells = new Cell[rows, cols];

            for (int i = 0; i < cells.GetLength(0); i++)
            {
                for (int j = 0; j < cells.GetLength(1); j++)
                {
                    // Every new cell is a copy of Default, so changing one of them leaves the
                    // others alone.
                    cells[i, j] = Default.CreateCopy();
                }
            }
            return cells;


        }
        // When Cells size is changed the Default Cell will be used.
        [Newtonsoft.Json.JsonIgnore]
        public Cell Default { get; set; }

        /// <summary>
        /// Initializes a new Content object
        /// </summary>
        public Content(int rows, int cols)
        {
            Default = new Cell();
            // Create out underlying cells
            this.Cells = CreateCells(rows, cols);
        }

        /// <summary>
        /// Gets or sets the number of rows in the content
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public int Rows
        {
            get
            {
                // Rows and Cols read the live array, so resizing through the setters goes through
                // ResizeCells and replaces _cells.
                return Cells.GetLength(0);
            }
            set
            {
                // Only if the rows are different do we want to perform an update
                if (value != Rows)
                {
                    ResizeCells(ref _cells, value, Cols);
                }
            }
        }

        /// <summary>
        /// Gets or sets the number of columns in the content.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public int Cols
        {
            get
            {
                return Cells.GetLength(1);
            }
            set
            {
                // Only if the cols are different do we want to perform an update
                if (value != Cols)
                {
                    ResizeCells(ref _cells, Rows, value);
                }
            }
        }

        /// <summary>
        /// Gets the cell object from the underlying cell array. This is preferred to the indexer access
        /// </summary>
        /// <param name="row">The row index, starting from 0</param>
        /// <param name="col">The column index starting from 0</param>
        public Cell GetCell(int row, int col)
        {
            return Cells[row, col];
        }

        /// <summary>
        /// Gets the underlying cell via an index accessor (row, then column) Use Rows and Cols properties to resize the array
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Cell this[int row, int col]
        {
            get
            {
                return Cells[row, col];
            }
            set
            {
                Cells[row, col] = value;
            }
        }

        /// <summary>
        /// Gets or sets the underlying cells object
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Cell[,] Cells
        {
            get { return _cells; }
            set { _cells = value; }
        }

        // Only for serializing
        [Newtonsoft.Json.JsonProperty(PropertyName = "content", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        private Cell[,] CellsWithDeltaStyles
        {
            get
            {
                // Currently serializing the same cells
                if (_cellsWithDeltaStyles == null)
                    _cellsWithDeltaStyles = CreateContentWithDeltaStyles();
                
                return _cellsWithDeltaStyles;
            }
            set
            {
                // Currently deserializing
                _cellsWithDeltaStyles = value;
            }
        }

        public bool ShouldSerializeCellsWithDeltaStyles()
        {   // cells are only persisted when no data is encrypted
            // Encryption type zero or below means plain content; a positive type sends only
            // encrypted_content, so the two fields never go out together.
            return (Page.EncryptionType == (int)global::ixverio.EncryptionType.NO_ENCRYPTION);
        }

        [Newtonsoft.Json.JsonIgnore]
        string _encryptedContent;

        [Newtonsoft.Json.JsonProperty(PropertyName = "encrypted_content", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string EncryptedContent
        {
            get
            {
				return _encryptedContent;           
            }
            set
            {
                _encryptedContent = value;
            }
        }
        public bool ShouldSerializeEncryptedContent()
        {   // encrypted content is only sent when the page is encrypted
            return (Page.EncryptionType > (int)global::ixverio.EncryptionType.NO_ENCRYPTION);
        }

        [Newtonsoft.Json.JsonProperty(PropertyName = "encryption_type_used", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        internal int EncryptionType
        {
            get
            {
                return Page.EncryptionType;
            }
            private set { }
        }

        [Newtonsoft.Json.JsonProperty(PropertyName = "encryption_key_used", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        internal string EncryptionKeyName
        {
            get
            {
                return Page.EncryptionKeyName;
            }
            private set { }
        }


        /// <summary>
        /// Gets the sequence number of this content object.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "seq_no", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public int SequenceNumber { get; internal set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "id", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        internal int PageId
        {
            get
            {
                return Page.Id;
            }
            private set { }
        }

        internal Page Page { get; set; }

        public string Serialize()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.None);
        }

        internal void PopulateFullStyles() {
			// CellsWithDeltaStyles must still hold the decrypted or deserialized grid when this
			// runs; it is read before being cleared.
			Cells = CreateContentWithFullStyles();
			// Setting it to null makes the next read of CellsWithDeltaStyles rebuild it from
			// Cells.
			CellsWithDeltaStyles = null;//reset deltastyles
		}

        private Cell[,] CreateContentWithFullStyles() {
            var maxRowCount = CellsWithDeltaStyles.GetLength(0);
            var maxColCount = CellsWithDeltaStyles.GetLength(1);

            var cells = new Cell[maxRowCount, maxColCount];

            if (maxRowCount == 0 || maxColCount == 0)
            {
                return cells;
            }
            // Cell [0,0] always carries its full style set and seeds the shell for both directions
            // of the conversion.
            var shellStyles = new Dictionary<string, string>(CellsWithDeltaStyles[0, 0].Styles);
            bool firstCell = true;
            // Set full styles based on the delta styles and shell styles.
            for (var row = 0L; row < maxRowCount; row++)
            {
                for (var col = 0L; col < maxColCount; col++)
                {
                    // This reverses CreateContentWithDeltaStyles: the shell keeps collecting every
                    // style seen so far in row-major order, and each cell after [0,0] gets a full
                    // copy of it.
                    cells[row, col] = CellsWithDeltaStyles[row, col].CreateCopy();
                    if (!firstCell)
                    {
                        Cell cell = cells[row, col];
                        foreach (var style in cell.Styles)
                        {
                            shellStyles[style.Key] = style.Value;
                        }
                        // A new dictionary per cell is needed because shellStyles keeps changing
                        // as the loop goes on.
                        cell.Styles = new Dictionary<string, string>(shellStyles);
                    }
                    else
                    {
                        firstCell = false;
                    }
                }
            }
            return cells;
        }

        Cell[,] CreateContentWithDeltaStyles()
        {
            var maxRowCount = Cells.GetLength(0);
            var maxColCount = Cells.GetLength(1);

            var cellsWithDeltaStyles = new Cell[maxRowCount, maxColCount];

            if (maxRowCount == 0 || maxColCount == 0)
            {
                return cellsWithDeltaStyles;
            }

            //   A B
            // 1 x x
            // 2 x x
            var shellStyles = new Dictionary<string, string>(Cells[0,0].Styles);  // the first cell forms our 'shell' dictionary that we keep pumping updates into, and compare to
            bool firstCell = true;
            
            for (var row = 0L; row < maxRowCount; row++)
            {
                for (var col = 0L; col < maxColCount; col++)
                {
                    // Delta encoding walks cells row by row; each cell after [0,0] keeps only the
                    // styles that differ from the running shell. Example: [0,0] bold=1, [0,1]
                    // bold=1 color=red, [0,2] bold=1 color=red gives [0,1] {color=red} and [0,2]
                    // {}.
                    cellsWithDeltaStyles[row, col] = Cells[row, col].CreateCopy();
                    if (!firstCell)
                    {
                        Cell cell = cellsWithDeltaStyles[row, col];
						// remove styles from the target that already have the same value in the shell
						foreach (var style in shellStyles) {
							string val;
							if (cell.Styles.TryGetValue(style.Key, out val) && val == shellStyles[style.Key]) {
								// Removing while iterating shellStyles is allowed because the
								// removal is from the copied cell's own dictionary, not from the
								// one being enumerated.
								cell.Styles.Remove (style.Key);
							}
						}

                        //update the shellStyles with anything not deleted in the target
                        foreach (var style in cell.Styles)
                        {
                            // Styles that stay on the cell are changes, so they become the shell
                            // values that later cells are compared against.
                            shellStyles[style.Key] = style.Value;
                        }
                        
                    }
                    else
                    {
                        firstCell = false;
                    }
                }
            }
            return cellsWithDeltaStyles;
        }

        internal void Invalidate()
        {
            // A sequence number of zero marks the content as stale for whatever later compares
            // sequence numbers.
            SequenceNumber = 0;
        }

        internal void Encrypt()
        {
            // Only the delta-styled grid goes inside the encrypted payload; the plain "content"
            // field is left out for encrypted pages by ShouldSerializeCellsWithDeltaStyles.
            EncryptedContent = EncryptionHelper.EncryptJson(Newtonsoft.Json.JsonConvert.SerializeObject(CellsWithDeltaStyles, Newtonsoft.Json.Formatting.Indented), Page);
            if (String.IsNullOrEmpty(EncryptedContent))
            {
                throw new Exception("Encryption failed");
            }
        }

        internal void Decrypt(EncryptionKey key)
        {
            // A page with no encrypted payload is left as it is rather than treated as a failure.
            if (String.IsNullOrEmpty(_encryptedContent))
                return;

            var json = EncryptionHelper.DecryptJson(_encryptedContent, key);
            if (String.IsNullOrEmpty(json))
                throw new Exception("Decryption failed");

            // push decrypted cells to the delta styles cells property
			CellsWithDeltaStyles = Newtonsoft.Json.JsonConvert.DeserializeObject<Cell[,]>(json);
			if (CellsWithDeltaStyles==null)
			    throw new Exception("Decryption failed");
        }

        internal bool IsEncrypted
        {
            get { return ShouldSerializeEncryptedContent(); }
            private set { }
        }

      

        
        public bool ValuesEqual(object[,] other)
        {
            if (other==null)
                return false;

            // Compare if values are the same.
            if (Cells.GetLength(0) != other.GetLength(0) || Cells.GetLength(1) != other.GetLength(1))
                return false;
            
            long rows = other.GetLength(0);  // number of rows / y-axis
            long cols = other.GetLength(1);  // number of cols, x-axis
            
            // The other array may be non-zero based, as with Excel ranges that start at 1, so its
            // indices are offset by its lower bounds while Cells stays zero based.
            int baseRow = other.GetLowerBound(0);
            int baseCol = other.GetLowerBound(1);
            
            for (int row = 0; row<rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    
                    // A null entry compares as an empty string, so it only matches a cell whose
                    // Value is "" and not one whose Value is null.
                    string otherCellValue = "";
                    // Example: other bounds [1..2,1..3] gives baseRow 1, baseCol 1, and row 0, col
                    // 0 reads other[1,1].
                    if (other[row+baseRow,col+baseCol]!=null)
                        otherCellValue = other[row + baseRow, col + baseCol].ToString();

                    if (Cells[row, col].Value != otherCellValue)
                        return false;
                }
            }
            return true;
        }
        public DeltaContent CreateDeltas(Content other)
        {
            var deltas = new DeltaContent();

            // Create deltas from this (old) to other (new)
            var rowsMax = Cells.GetLength(0);
            var colsMax = Cells.GetLength(1);
            var otherRowsMax = other.Cells.GetLength(0);
            var otherColsMax = other.Cells.GetLength(1);

            for (int row = 0; row < otherRowsMax; row++)
            {
                for (int col = 0; col < otherColsMax; col++)
                {
                    // Cells beyond the old grid always count as changed. Rows or columns that
                    // exist only in the old grid produce no delta, so shrinking is not expressed
                    // here.
                    if (row >= rowsMax || col >= colsMax || Cells[row, col].Value != other.Cells[row, col].Value)
                    {
                        // New/changed cells
                        // Add new delta
                        // Currently only handling value.
                        var cellRef = new CellRef
                        {
                            Row = row,
                            Col = col,
                            Cell = new Cell
                            {
                                Value = other.Cells[row, col].Value
                            }
                        };
                        deltas.AddOrUpdate(cellRef);
                    }
                }
            }
            return deltas;
        }

        public bool Equals(Content other)
        {
            if (other == null)
                return false;

            if (!ReferenceEquals(this, other))
            {
                if (Cells.GetLength(0) != other.Cells.GetLength(0) || Cells.GetLength(1) != other.Cells.GetLength(1))
                {
                    return false;
                }
                // The loop bounds come from Cells, whose sizes were compared above.
                long rows = Cells.GetLength(0);
                long cols = Cells.GetLength(1);
                for (long i = 0; i < rows; i++)
                {
                    for (long j = 0; j < cols; j++)
                    {
                        if (!Cells[i, j].Equals(other.Cells[i, j]))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        // Apply deltas, no checks provided if the delta should be applied
        // (i.e. not overwriting a subsequent update)
        internal void ApplyDeltas(DeltaContent deltas)
        {
            // Check if resize is needed.
            if (deltas.MaxRow + 1 > Rows || deltas.MaxCol + 1 > Cols)
            {
                // Growing only: an axis the deltas stay within keeps its size. Example: a 10x10
                // grid with deltas up to row 12, col 3 becomes 13x10.
                ResizeCells(ref _cells, Math.Max(Rows, deltas.MaxRow + 1), Math.Max(Cols, deltas.MaxCol + 1));
            }

            foreach (CellRef cellRef in deltas.ToList())
            {
                // The delta's Cell object is stored by reference, not copied, so the content and
                // the delta share it.
                Cells[cellRef.Row, cellRef.Col] = cellRef.Cell;
            }
            CellsWithDeltaStyles = null;//the delta styles are rebuilt from the changed cells
        }

        [Newtonsoft.Json.JsonIgnore]
        public bool Received { get; internal set; }
    }

    /// <summary>
    /// The folder object.
    /// </summary>
    public class Folder
    {
        private API _api;
        

        [Newtonsoft.Json.JsonIgnore]
        public API API
        {
            get
            {
                return _api;
            }
            internal set
            {
                _api = value;
                // Setting API also loads the folder's key store, so this has to happen before Keys
                // is read.
                KeyStore = EncryptionKeyStore.Load(this);
                Keys = KeyStore.Keys;

                
                
            }
        }
        internal Folder()
        {
            
            Pages = new List<Page>();

        }

        KeyCollection _keys;
        
        internal EncryptionKeyStore KeyStore { get; private set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "name", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Name { get; private set; }
        [Newtonsoft.Json.JsonProperty(PropertyName = "description", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Description { get; private set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "id", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        internal int Id { get; private set; }

        /// <summary>
        /// The current list of pages that this folder contains
        /// </summary>
        public List<Page> Pages { get; internal set; }


        public Page GetPage(string name)
        {
            return Pages.Find(page => name == page.Name);
        }

        public Page CreatePage(string name)
        {
            _api.CheckLoggedIn();

            var request = new ServerCreatePageRequest(_api, this, name);
            var status = request.Execute();
            if (status.OK == false)
                throw new Exception(status.ToString());

            // The new page comes from the request; this method does not add it to Pages itself.
            return request.NewPage;
        }

        /// <summary>
        /// Gets the keycollection for this folder
        /// </summary>
        public KeyCollection Keys
        {
            get
            {
                return _keys;
            }
            private set {
                _keys = value;
            }
        }

        
    }
}
