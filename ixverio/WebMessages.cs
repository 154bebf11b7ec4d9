/*
 * Data shapes for deserializing a server messages payload. A top-level object holds a messages
 * array of WebMessage entries, and each entry may carry a nested WebMessageData object. Only JSON
 * mapping attributes appear here.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

namespace ixverio
{
    internal class WebMessages
    {
        /// <summary>
        /// If messages is absent or null, List stays null rather than empty, so callers must check
        /// it before iterating.
        /// </summary>
        [JsonProperty(PropertyName = "messages", NullValueHandling = NullValueHandling.Ignore)]
        public List<WebMessage> List { get; internal set; }
    }

    public class WebMessageData
    {
        /// <summary>
        /// A missing or null breaking value leaves Breaking false.
        /// </summary>
        [JsonProperty(PropertyName = "breaking", NullValueHandling = NullValueHandling.Ignore)]
        public Boolean Breaking { get; internal set; }

        [JsonProperty(PropertyName = "download_url", NullValueHandling = NullValueHandling.Ignore)]
        public string DownloadURL { get; internal set; }

        [JsonProperty(PropertyName = "url", NullValueHandling = NullValueHandling.Ignore)]
        public string URL { get; internal set; }

    }

    public class WebMessage
    {
        [JsonProperty(PropertyName = "closeable", NullValueHandling = NullValueHandling.Ignore)]
        public Boolean Closeable { get; internal set; }

        [JsonProperty(PropertyName = "html", NullValueHandling = NullValueHandling.Ignore)]
        public string HTML { get; internal set; }

        [JsonProperty(PropertyName = "data", NullValueHandling = NullValueHandling.Ignore)]
        public WebMessageData Data { get; internal set; }

        /// <summary>
        /// Id stays 0 when the key is missing or null.
        /// </summary>
        [JsonProperty(PropertyName = "id", NullValueHandling = NullValueHandling.Ignore)]
        public int Id { get; internal set; }

        [JsonProperty(PropertyName = "level", NullValueHandling = NullValueHandling.Ignore)]
        public string Level { get; internal set; }

        [JsonProperty(PropertyName = "sticky", NullValueHandling = NullValueHandling.Ignore)]
        public Boolean Sticky { get; internal set; }

        [JsonProperty(PropertyName = "title", NullValueHandling = NullValueHandling.Ignore)]
        public string Title { get; internal set; }

        [JsonProperty(PropertyName = "type", NullValueHandling = NullValueHandling.Ignore)]
        public string Type { get; internal set; }
    }
}
