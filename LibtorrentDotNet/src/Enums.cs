namespace LibtorrentDotNet
{
    /// <summary>
    /// The state of a torrent, as the engine reports it
    /// </summary>
    public enum TorrentState
    {
        CheckingFiles,
        DownloadingMetadata,
        Downloading,
        Finished,
        Seeding,
        CheckingResumeData
    }

    /// <summary>
    /// Operations reported through TorrentOperationEventArgs
    /// </summary>
    public enum TorrentOperationEvent
    {
        Added,
        Removed,
        Paused,
        Resumed,
        Finished
    }

    /// <summary>
    /// Kind of proxy server the session connects through
    /// </summary>
    public enum ServerProxyType
    {
        None,
        Socks4,
        Socks5,
        Socks5Password,
        Http,
        HttpPassword,
        I2p
    }
}
