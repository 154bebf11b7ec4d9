namespace ixverio
{
    /// <summary>
    /// Values of a page's encryption_type_to_use; anything but NO_ENCRYPTION is encrypted.
    /// </summary>
    public enum EncryptionType
    {
        NO_ENCRYPTION = 0,
    }

    /// <summary>
    /// Values of a page's special_page_type, compared with the int the server sends.
    /// </summary>
    public static class PageSpecialType
    {
        public const int PST_OverviewPage = 1;
    }
}
