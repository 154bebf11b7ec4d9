/*
 * Represents one server-side page of a folder: it holds the page's attributes read from JSON, its
 * current Content, and the bookkeeping behind the push and pull status strings. Pulling runs on a
 * PullScheduler that PullStart creates and PullStop tears down, with its period taken from
 * PullTimerInterval. Pushing either runs synchronously through PushStatic or is queued on a
 * PushCache that Push and PushDelta create on first use. Server replies come back through
 * HandleServerContent, which decrypts, refreshes the metadata, replaces Content when the sequence
 * number is newer and raises DeltaUpdates; ServerDeltaPushRequest then calls OnNewContent to raise
 * Updates. Dispose ends both background workers.
 */
using Newtonsoft.Json;
using System;
using System.Drawing;
using ixverio.Properties;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Reflection;

namespace ixverio
{
    public class Page : IDisposable
    {
        /// <summary>
        /// Created by the first Push or PushDelta and shared by both; it stays null until then,
        /// which LastPushStatusString checks before asking for pending work.
        /// </summary>
        private PushCache _cache;
        /// <summary>
        /// Non-null only between PullStart and PullStop; the interval setters forward changes to it
        /// only while it exists.
        /// </summary>
        private PullScheduler _pull;
        /// <summary>
        /// The interval the caller asked for, kept even when it is below the server minimum;
        /// PullTimerInterval does the clamping.
        /// </summary>
        private int _pullInterval;
        private int _minPullInterval;
        /// <summary>
        /// Maps the metadata item names from the resources to lambdas that read the current
        /// property value at lookup time, so results always reflect the latest server reply; built
        /// once by the constructor.
        /// </summary>
        private Dictionary<string, Func<Object>> metaFunctions;
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public DateTime LastPushHTTPUpdateTime { get; set; }
        public string LastPushHTTPStatus { get; set; }
        public bool LastPushHTTPRequestWasSuccessful { get; set; }
        /// <summary>
        /// Formats the last push time as hours, minutes and seconds followed by the HTTP status,
        /// inserts "ERROR:" after a failed request, and appends a pending marker while the push
        /// cache still holds unsent content or deltas.
        /// </summary>
        public string LastPushStatusString
        {
            get
            {
                string status = "";

                if (LastPushHTTPRequestWasSuccessful)
                {
                    status = LastPushHTTPUpdateTime.ToString("HH:mm:ss") + " " + LastPushHTTPStatus;
                }
                else
                {
                    status = LastPushHTTPUpdateTime.ToString("HH:mm:ss") + " ERROR: " + LastPushHTTPStatus;
                }

                if (_cache != null && _cache.PushPending)
                {
                    status += " (push pending...)";
                }

                return status;
            }
            private set { }
        }

        public DateTime LastPullHTTPUpdateTime { get; set; }
        public string LastPullHTTPStatus { get; set; }
        public bool LastPullHTTPRequestWasSuccessful { get; set; }
        /// <summary>
        /// Same format as the push status, without a pending marker, since pulls are not queued.
        /// </summary>
        public string LastPullStatusString
        {
            get
            {
                string status = "";

                if (LastPullHTTPRequestWasSuccessful)
                {
                    status = LastPullHTTPUpdateTime.ToString("HH:mm:ss") + " " + LastPullHTTPStatus;
                }
                else
                {
                    status = LastPullHTTPUpdateTime.ToString("HH:mm:ss") + " ERROR: " + LastPullHTTPStatus;
                }
                return status;
            }
            private set { }
        }

        /// <summary>
        /// Starts with an empty 0 by 0 Content so HandleServerContent has a sequence number and a
        /// base for deltas on the first reply; both success flags start true so the status strings
        /// show no error before any request has run.
        /// </summary>
        internal Page()
        {
            Content = new Content(0, 0);
            LastPushHTTPRequestWasSuccessful = LastPullHTTPRequestWasSuccessful = true;
            LastPushHTTPUpdateTime = LastPullHTTPUpdateTime = DateTime.Now;
            InitMetaFunctions();
        }

        public Folder Folder { get; internal set; }
        public API API { get; internal set; }

        /// <summary>
        /// Properties marked JsonProperty are filled when a page is deserialized from server JSON;
        /// NullValueHandling.Ignore leaves a property at its default when the JSON value is null.
        /// </summary>
        [JsonProperty(PropertyName = "id", NullValueHandling = NullValueHandling.Ignore)]
        public int Id { get; private set; }

        [JsonProperty(PropertyName = "name", NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; private set; }

        [JsonProperty(PropertyName = "write_access", NullValueHandling = NullValueHandling.Ignore)]
        public bool WriteAccess { get; internal set; }

		[JsonProperty(PropertyName = "special_page_type", NullValueHandling = NullValueHandling.Ignore)]
		public int SpecialPageType { get; private set; }

        [JsonProperty(PropertyName = "encryption_type_to_use", NullValueHandling = NullValueHandling.Ignore)]
        public int EncryptionType { get; private set; }

        [JsonProperty(PropertyName = "encryption_key_to_use", NullValueHandling = NullValueHandling.Ignore)]
        public string EncryptionKeyName { get; private set; }

        /// <summary>
        /// Not mapped from JSON directly; HandleServerContent reads CreatedBy and UpdatedBy from
        /// nested screen_name fields.
        /// </summary>
        [JsonIgnore]
        public string CreatedBy { get; internal set; }

        [JsonIgnore]
        public string UpdatedBy { get; internal set; }

        [JsonProperty(PropertyName = "description", NullValueHandling = NullValueHandling.Ignore)]
        public string Description { get; internal set; }

        [JsonProperty(PropertyName = "is_public", NullValueHandling = NullValueHandling.Ignore)]
        public bool Public { get; internal set; }

        /// <summary>
        /// HandleServerContent overwrites this with content_modified_timestamp from content
        /// replies.
        /// </summary>
        [JsonProperty(PropertyName = "modified_timestamp", NullValueHandling = NullValueHandling.Ignore)]
        public DateTime LastUpdatedTime { get; internal set; }
        
        [JsonProperty(PropertyName = "created_timestamp", NullValueHandling = NullValueHandling.Ignore)]
        public DateTime CreatedTime { get; internal set; }

		[JsonProperty(PropertyName = "website_url", NullValueHandling = NullValueHandling.Ignore)]
		public string WebURL { get; internal set; }

		/// <summary>
		/// Copies only write access, encryption settings and name from a freshly fetched page;
		/// content, intervals and timestamps stay as they are.
		/// </summary>
		internal void UpdateAttributes(Page updatedPage)
        {
            WriteAccess = updatedPage.WriteAccess;
            EncryptionType = updatedPage.EncryptionType;
            EncryptionKeyName = updatedPage.EncryptionKeyName;
            Name = updatedPage.Name;
        }

        internal void ForceRefresh()
        {   
            Content.Invalidate();
        }

        /// <summary>
        /// Uses the requested interval only when it is above the server minimum, otherwise the
        /// minimum. For example, requested 30 with minimum 10 gives 30, requested 5 with minimum 10
        /// gives 10, and requested 0 gives 10.
        /// </summary>
        internal int PullTimerInterval
        {
            get
            {
                if (PullInterval > 0 && PullInterval > MinimumPullInterval)
                    return PullInterval;
                return MinimumPullInterval;
            }
        }

        internal int PushTimerInterval
        {
            get { return PushInterval; }
        }

        /// <summary>
        /// Pull interval in seconds
        /// </summary>
        public int PullInterval
        {
            get { return _pullInterval; }
            set 
            { 
                // The raw value is stored, but the scheduler receives the clamped
                // PullTimerInterval.
                _pullInterval = value;
                if (_pull != null)
                {
                    _pull.Interval = PullTimerInterval;
                }
            }
        }

        /// <summary>
        /// Push interval in seconds
        /// </summary>
        public int PushInterval { get; set; }

        [JsonProperty(PropertyName = "pull_interval", NullValueHandling = NullValueHandling.Ignore)]
        public int MinimumPullInterval
        {
            get { return _minPullInterval; }
            internal set 
            {
                // Only a real change reaches the scheduler, so the same minimum arriving with
                // every server reply does not disturb its wait.
                if (_minPullInterval != value)
                {
                    _minPullInterval = value;
                    if (_pull != null)
                    {
                        _pull.Interval = PullTimerInterval;
                    }
                }
            }
        }

        [JsonProperty(PropertyName = "push_interval", NullValueHandling = NullValueHandling.Ignore)]
        public int MinimumPushInterval { get; internal set; }

        /// <summary>
        /// Creates the scheduler only once, so a second call while pulling does nothing.
        /// ForceRefresh runs before the scheduler starts, and the interval is set before Start so
        /// the first wait already uses it.
        /// </summary>
        public void PullStart()
        {
            this.API.CheckLoggedIn();
            if (_pull == null)
            {
                ForceRefresh();
                _pull = new PullScheduler(this);
                _pull.Interval = PullTimerInterval;
                _pull.Start();
            }
        }

        /// <summary>
        /// Stopping, disposing and clearing the field lets a later PullStart build a fresh
        /// scheduler.
        /// </summary>
        public void PullStop()
        {
            if (_pull != null)
            {
                _pull.Stop();
                _pull.Dispose();
                _pull = null;
            }
        }

        /// <summary>
        /// Sends one full-content push synchronously on the calling thread, bypassing the push
        /// cache and its timing; the request gets true as its final argument, as PullStatic does
        /// for pulls.
        /// </summary>
        public iPPStatus PushStatic(Content updateToPush)
        {
            this.API.CheckLoggedIn();
            updateToPush.Page = this;
            ServerPushRequest request = new ServerPushRequest(this.API, this.Folder, this, updateToPush, true);
            return request.Execute();
        }

        public iPPStatus PullStatic()
        {
            this.API.CheckLoggedIn();
            ServerPullRequest request = new ServerPullRequest(this.API, this.Folder, this, true);
            return request.Execute();
        }

        /// <summary>
        /// Queues content on the push cache, whose thread sends it once NextSendTime has passed.
        /// Only the latest queued content or deltas and the latest callback are kept. Setting Page
        /// makes the pushed content refer back to this page.
        /// </summary>
        public void Push(Content newContent, Action<iPPStatus, Page> callBack)
        {
            if (_cache == null)
            {
                _cache = new PushCache(this);
            }

            this.API.CheckLoggedIn();
            newContent.Page = this;
            _cache.PushNext(newContent, callBack);
        }

        /// <summary>
        /// The cache merges these deltas into any deltas still pending and ignores null or empty
        /// ones.
        /// </summary>
        public void PushDelta(DeltaContent deltas, Action<iPPStatus, Page> callBack)
        {
            if (_cache == null)
            {
                _cache = new PushCache(this);
            }

            this.API.CheckLoggedIn();
            _cache.PushDeltas(deltas, callBack);
        }

        private void InitMetaFunctions()
        {
            metaFunctions = new Dictionary<string, Func<Object>>
            {
                { Resources.IDS_PAGE_METADATA_WHENUPDATED, () => { return LastUpdatedTime.ToLocalTime();} },
                { Resources.IDS_PAGE_METADATA_WHOUPDATED, () => { return UpdatedBy; } },
                { Resources.IDS_PAGE_METADATA_WHENCREATED, () => { return CreatedTime.ToLocalTime(); } },
                { Resources.IDS_PAGE_METADATA_WHOCREATED, () => { return CreatedBy; } },
                { Resources.IDS_PAGE_METADATA_MINPULLINTERVAL, () => { return MinimumPullInterval; } },
                { Resources.IDS_PAGE_METADATA_MINPUSHINTERVAL, () => { return MinimumPushInterval; } },
                { Resources.IDS_PAGE_METADATA_DESCRIPTION, () => { return Description; } },
                { Resources.IDS_PAGE_METADATA_PUBLIC, () => { return Public; } },
                { Resources.IDS_PAGE_METADATA_ROWS, () => { return Content.Rows; } },
                { Resources.IDS_PAGE_METADATA_COLS, () => { return Content.Cols; } },
                { Resources.IDS_PAGE_METADATA_WEB_URL, () => { return WebURL; } },
			};
		}

        /// <summary>
        /// A null or empty item means the last-updated time. An unknown item yields null data and
        /// returns false.
        /// </summary>
        public bool GetMetaData(string item, out Object data)
        {
            // Upper-casing before lookup matches any casing of the item as long as the resource
            // keys are upper-case; the null-conditional lets a null item fall through to the
            // default instead of throwing.
            item = item?.ToUpper();
            if (string.IsNullOrEmpty(item))
                item = Resources.IDS_PAGE_METADATA_WHENUPDATED;

            Func<Object> function;
            if (metaFunctions.TryGetValue(item, out function))
            {
                data = function();
                return true;
            }

            data = null;
            return false;
        }

        [JsonIgnore]
        public Content Content { get; internal set; }

        public event EventHandler<ContentEventArgs> Updates;

        public event EventHandler<DeltaContentEventArgs> DeltaUpdates;
        
        /// <summary>
        /// Exceptions from subscribers are logged rather than rethrown, so a failing handler cannot
        /// abort the request that delivered the content.
        /// </summary>
        public void OnNewContent(iPPStatus status)
        {
            try
            {
                Updates?.Invoke(this, new ContentEventArgs(status));
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// Runs a synchronous preview request and returns null when its status is not OK.
        /// </summary>
        public Image GetPreviewImage()
        {
            Image image = null;

            //Fetch a preview image
            ServerPreviewImageRequest request = new ServerPreviewImageRequest(this.API, this);
            var result = request.Execute();

            if(result.OK)
            {
                image = request.PreviewImage;
            }

            return image;
        }

        public void OnDeltaContent(DeltaContent newContent)
        {
            try
            {
                DeltaUpdates?.Invoke(this, new DeltaContentEventArgs(newContent));
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// Turns a server JSON reply into page state. A reply that deserializes to null returns
        /// false and changes nothing; otherwise the reply is parsed a second time as a JObject to
        /// read fields that Content does not carry.
        /// </summary>
        internal bool HandleServerContent(string responseJson)
        {
            Content newContent = JsonConvert.DeserializeObject<Content>(responseJson);
            if (newContent != null)
            {
                //Note that decryption keys are currently handled at folder level
                newContent.Page = this;

                JObject jsonObject = JObject.Parse(responseJson);
                var encryptionType = jsonObject["encryption_type_used"].ToObject<int>();
                // Encrypted content is decrypted with the folder key of the name the server
                // reports. When the folder has no such key, Content is reset to an empty 0 by 0
                // grid before the exception, so the page holds no content from before the failed
                // update.
                if (encryptionType != (int)global::ixverio.EncryptionType.NO_ENCRYPTION)
                {
                    string keyName = jsonObject["encryption_key_used"].ToString();
                    EncryptionKey key = Folder.Keys.GetByName(keyName);
                    if (key == null)
                    {
                        Content = new Content(0, 0);
                        throw new Exception(string.Format(Resources.IDS_ERROR_DECRYPTION_FAILED, keyName));
                    }

                    newContent.Decrypt(key);
                }

                // Assigning MinimumPullInterval goes through its setter, which retimes a running
                // pull scheduler when the minimum changed. A missing field makes the indexer
                // return null, and the conversion on it then throws.
                MinimumPullInterval = jsonObject["pull_interval"].ToObject<int>();
                MinimumPushInterval = jsonObject["push_interval"].ToObject<int>();
                LastUpdatedTime = jsonObject["content_modified_timestamp"].ToObject<DateTime>();
                CreatedTime = jsonObject["created_timestamp"].ToObject<DateTime>();
                Description = jsonObject["description"].ToString();
                Public = jsonObject["is_public"].ToObject<bool>();
                CreatedBy = jsonObject["created_by"]["screen_name"].ToString();
                UpdatedBy = jsonObject["content_modified_by"]["screen_name"].ToString();

				// Sequence number 0 is always accepted; otherwise only a strictly newer number
				// replaces Content. With a current sequence of 5, a reply numbered 6 is applied,
				// while 5 or 4 is dropped and the method still returns true.
				if (newContent.SequenceNumber == 0 || newContent.SequenceNumber > Content.SequenceNumber)
                {
                    newContent.PopulateFullStyles();
                    newContent.Received = true;
                    // Deltas are computed against the old Content before it is replaced, so they
                    // describe what changed between the two.
                    DeltaContent deltas = Content.CreateDeltas(newContent);
                    Content = newContent;

                    //send out deltas as full content may have a different content type
                    if (!deltas.Empty)
                    {
                        OnDeltaContent(deltas);	
                    }
                }

                return true;
            }
            return false;
        }

		public void Dispose()
        {            
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Ends the pull thread and signals the push thread to stop; either field may be null if
        /// pulling or pushing never started.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                _pull?.Dispose();
                _cache?.Dispose();
            }
        }
    }
}
