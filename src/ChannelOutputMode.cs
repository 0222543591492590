namespace CynoVik.Client
{
    // Where a net's received audio plays. The names are stored in client.ini (OutputMode.* keys)
    // and used in control names, so they must not change. Radio is the default.
    internal enum ChannelOutputMode
    {
        Radio,
        Left,
        Both,
        Right
    }
}
