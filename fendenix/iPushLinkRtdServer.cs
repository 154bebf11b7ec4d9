/*
 * Excel RTD server whose topic connects register and unregister links in the shared
 * Common.Instance.Links collection, rather than streaming data. ConnectData reads five strings. An
 * enabled topic adds a link and records its parameters so DisconnectData can remove that exact
 * link, while a disabled topic removes links by location id only. RefreshData never reports
 * updates, so a cell's value changes only when its topic connects again.
 */
namespace fendenix {
    using AddinExpress.RTD;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.InteropServices;

    [GuidAttribute("5841DEBE-A186-428F-8294-65F52C7A6A86"), ProgId("telnorex.iPushLinkRtd")]
    public class iPushLinkRtdServer : ADXRTDServerModule, IRtdServer
    {
        IRTDUpdateEvent _excelRtdCallback;
        private IContainer components;
        /// <summary>
        /// Only enabled topics are recorded; disabled ones leave nothing for DisconnectData to
        /// undo.
        /// </summary>
        private IDictionary<int, iPushLinkRtdParams> _params = new Dictionary<int, iPushLinkRtdParams>();

        public iPushLinkRtdServer()
        {
            this.InitializeComponent();
        }

        public override IContainer GetContainer()
        {
            if (this.components == null)
            {
                this.components = new Container();
            }
            return this.components;
        }

        [System.Runtime.InteropServices.ComRegisterFunctionAttribute()]
        public static void RTDServerRegister(Type t)
        {
            AddinExpress.RTD.ADXRTDServerModule.ADXRTDServerRegister(t);
        }

        [System.Runtime.InteropServices.ComUnregisterFunctionAttribute()]
        public static void RTDServerUnregister(Type t)
        {
            AddinExpress.RTD.ADXRTDServerModule.ADXRTDServerUnregister(t);
        }

        public static iPushLinkRtdServer CurrentInstance
        {
            get
            {
                return ADXRTDServerModule.CurrentInstance as iPushLinkRtdServer;
            }
        }

        public int ServerStart(IRTDUpdateEvent callback)
        {
            _excelRtdCallback = callback;
            return 1;
        }

        public void ServerTerminate()
        {
            _excelRtdCallback = null;
        }

        /// <summary>
        /// Expected strings: [0] the push-link identifier from resources, [1] location id, [2]
        /// enable flag, [3] external flag, [4] URL. The external flag is parsed before the enable
        /// flag. Any count, identifier or flag failure returns the connect-error text.
        /// </summary>
        public object ConnectData(int topicId, ref Array strings, ref bool newValues)
        {
            if (strings.Length != 5 || (strings.GetValue(0) as string) != Properties.Resources.IPP_RTD_IPUSHLINK_GUID)
            {
                return Properties.Resources.IPP_RTD_ERROR_CONNECT;
            }
            bool external = false;
            if (!Boolean.TryParse(strings.GetValue(3) as string, out external))
            {
                return Properties.Resources.IPP_RTD_ERROR_CONNECT;
            }
            bool enable = false;
            if (!Boolean.TryParse(strings.GetValue(2) as string, out enable))
            {
                return Properties.Resources.IPP_RTD_ERROR_CONNECT;
            }

            string locationId = strings.GetValue(1) as string;
            string url = strings.GetValue(4) as string;

            if (enable)
            {
                StoreParams(topicId, new iPushLinkRtdParams(locationId, external, url));
                Common.Instance.Links.Add(locationId, external, url);
            }
            else
            {
                Common.Instance.Links.Remove(locationId);
            }
            newValues = true;
            // DateTime.ToBinary gives a 64-bit value that differs on each connect, so the cell
            // changes whenever links are registered again.
            return DateTime.Now.ToBinary();
        }

        /// <summary>
        /// Removes the link with the location id, external flag and URL recorded at connect. Topics
        /// never recorded are ignored.
        /// </summary>
        public void DisconnectData(int topicId)
        {
            iPushLinkRtdParams param = FindParams(topicId);
            if (param != null)
            {
                Common.Instance.Links.Remove(param.LocationId, param.External, param.URL);
                DeleteParams(topicId);
            }
        }

        /// <summary>
        /// Reports zero topics, because this server queues no updates.
        /// </summary>
        public Array RefreshData(ref int topicCount)
        {
            topicCount = 0;
            return null;
        }

        public int Heartbeat()
        {
            return 1;
        }

        private void StoreParams(int topicId, iPushLinkRtdParams param)
        {
            _params[topicId] = param;
        }

        private iPushLinkRtdParams FindParams(int topicId)
        {
            iPushLinkRtdParams param = null;
            _params.TryGetValue(topicId, out param);
            return param;
        }

        private void DeleteParams(int topicId)
        {
            _params.Remove(topicId);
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
            this.Interval = 86400000;
        }
    }

    /// <summary>
    /// Read-only record of an enabled link topic's arguments, used to remove the same link on
    /// disconnect.
    /// </summary>
    internal class iPushLinkRtdParams
    {
        public string LocationId
        {
            get;
            private set;
        }
        public bool External
        {
            get;
            private set;
        }
        public string URL
        {
            get;
            private set;
        }
        public iPushLinkRtdParams(string locationId, bool external, string url)
        {
            LocationId = locationId;
            External = external;
            URL = url;
        }
    }
}
