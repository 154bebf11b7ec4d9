/*
 * Event argument types that pass either a request's iPPStatus or a DeltaContent payload to
 * handlers, exactly as the constructor received it.
 */
using System;

namespace ixverio
{
    public class ContentEventArgs : EventArgs
    {
        public iPPStatus Status { get; set; }

        public ContentEventArgs(iPPStatus status)
        {
            this.Status = status;
        }
    }

    public class DeltaContentEventArgs : EventArgs
    {
        public DeltaContent Content { get; set; }

        public DeltaContentEventArgs(DeltaContent content)
        {
            this.Content = content;
        }
    }
}
