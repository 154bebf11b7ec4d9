using System.Collections.Generic;
using AddinExpress.MSO;
using Excel = Microsoft.Office.Interop.Excel;

namespace fendenix
{
    /// <summary>
    /// A cell's link as the link functions register it: an external URL, or a "folder/page"
    /// address of a page.
    /// </summary>
    class Link
    {
        public Link(bool external, string url)
        {
            External = external;
            URL = url;
        }

        public bool External { get; private set; }
        public string URL { get; private set; }
    }

    /// <summary>
    /// The links of the cells that hold a link function, keyed by the cell's location string.
    /// </summary>
    class LinkManager
    {
        private readonly Dictionary<string, Link> _links = new Dictionary<string, Link>();

        /// <summary>
        /// The cell's external A1 address, e.g. "[Book1]Sheet1!$A$1".
        /// </summary>
        public static string CreateLocationString(Excel.Range cell)
        {
            return LiveComponentManager.GetRangeAddress(cell, true);
        }

        /// <summary>
        /// The same string as for the Range of the same cell.
        /// </summary>
        public static string CreateLocationString(ADXExcelRef cell)
        {
            return cell.ConvertToA1Style();
        }

        public void Add(string location, bool external, string url)
        {
            lock (_links)
            {
                _links[location] = new Link(external, url);
            }
        }

        public void Remove(string location)
        {
            lock (_links)
            {
                _links.Remove(location);
            }
        }

        /// <summary>
        /// Removes the location only while it still holds this link, so a newer link in the same
        /// cell stays.
        /// </summary>
        public void Remove(string location, bool external, string url)
        {
            lock (_links)
            {
                Link link;
                if (_links.TryGetValue(location, out link) && link.External == external && link.URL == url)
                {
                    _links.Remove(location);
                }
            }
        }

        public bool Get(string location, out Link link)
        {
            lock (_links)
            {
                return _links.TryGetValue(location, out link);
            }
        }
    }
}
