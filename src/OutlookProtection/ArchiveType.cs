namespace OutlookProtection
{
    /// <summary>Archive kinds that GetActualArchiveType tells apart by a file's header.</summary>
    public enum ArchiveType
    {
        None,
        Zip,
        Rar,
        SevenZip,
        Xz,
        GZip,
        Lzh
    }
}
