/*
 * Downloads one page's preview image and keeps it in PreviewImage as a Bitmap that does not depend
 * on the network stream. The URL comes from the configured preview base rather than MainURL. The
 * request has a 10-second timeout and no token renewal or retry: every failure is logged and
 * reported as status code 0.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;

namespace ixverio
{
    class ServerPreviewImageRequest : ServerRequest
    {
        private Page _page;
        protected override string Method
        {
            get { return "GET"; }
        }

        protected override string URL
        {
            get
            {
                return string.Format(sollaDorConfig.Current.PreviewUrl + Properties.Resources.IDS_URL_PREVIEW_IMG, _page.Id);
            }
        }

        /// <summary>
        /// Set only after a successful download. After a failed Execute it keeps its earlier value,
        /// which is null if no download has ever succeeded.
        /// </summary>
        internal System.Drawing.Image PreviewImage { get; private set; }

        internal ServerPreviewImageRequest(API api, Page page) : base(api)
        {
            _page = page;
        }

        public override iPPStatus Execute()
        {
            log.InfoFormat("ServerPreviewImageRequest.Execute: user:{0}" , API.Username);
            iPPStatus status = null;
            try
            {
                HttpWebRequest request = CreateWebRequest();
                // Timeout is in milliseconds, so 10000 limits the wait to 10 seconds.
                request.Timeout = 10000;
                var response = request.GetResponse();

                using (Stream stream = response.GetResponseStream())
                using (System.Drawing.Image image = System.Drawing.Image.FromStream(stream))
                {
                    // GDI+ needs the stream to stay open for the Image's lifetime, so the image
                    // kept is a copy that does not depend on the stream.
                    PreviewImage = new System.Drawing.Bitmap(image);
                }
                response.Close();

                status = new iPPStatus(HttpStatusCode.OK, true, null);
            }
            catch (Exception ex)
            {
                log.Error(ex);
                status = new iPPStatus(default(HttpStatusCode), API.LoggedIn, null);
                log.Error(status);
            }

            return status;
        }
    }
}
