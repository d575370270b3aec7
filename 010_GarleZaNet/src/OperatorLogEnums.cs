namespace GarleZa.Net
{
    /// <summary>Origin of a chat line.</summary>
    public enum ChatKind
    {
        /// <summary>
        /// Player is 0, so an uninitialised ChatKind reads as a player line.
        /// </summary>
        Player,
        System
    }

    /// <summary>Main reason behind the current connection quality.</summary>
    public enum ConnectionCause
    {
        /// <summary>
        /// None is 0 and is the default cause.
        /// </summary>
        None,
        SlowLink,
        UnstableLink,
        ServerSlow,
        WaitingForServer,
        HostAway,
        Reconnecting,
        RouteRestoring
    }

    /// <summary>Overall connection quality.</summary>
    public enum ConnectionLevel
    {
        /// <summary>
        /// Declared from best to worst, so a default level is Good. Inserting a member shifts the
        /// values of those after it.
        /// </summary>
        Good,
        Fair,
        Poor,
        Stalled
    }

    /// <summary>Where a joining player is placed.</summary>
    public enum JoinLanding
    {
        /// <summary>
        /// Wait is 0 and therefore the default landing.
        /// </summary>
        Wait,
        Flight,
        Builder
    }

    /// <summary>Outcome of a held launch.</summary>
    public enum LaunchHoldOutcome
    {
        /// <summary>
        /// Hold is 0, so a default outcome still reads as holding.
        /// </summary>
        Hold,
        Launched,
        Refused,
        TimedOut
    }

    /// <summary>Path the session's packets take.</summary>
    public enum NetworkRoute
    {
        Local,
        WebRtcDirect,
        WebRtcTurn,
        RelayWebSocket,
        DirectWebSocket
    }

    /// <summary>Detail of the operator log.</summary>
    public enum OperatorLogLevel
    {
        /// <summary>
        /// Implicit values 0 to 2 rise with detail.
        /// </summary>
        Quiet,
        Normal,
        Verbose
    }

    /// <summary>Permission groups determined by the host.</summary>
    public enum PowerGroup
    {
        Move,
        Craft,
        Mischief,
        Moderate
    }

    /// <summary>Where a draft stage-list reorder executed relative to plugin-engine authority.</summary>
    public enum StageEditRoute
    {
        Local,
        Sent,
        Refused
    }

    /// <summary>Whether the visible flight shares the exact initial checkpoint with its authority.</summary>
    public enum SyncPhase
    {
        /// <summary>Current and contiguous checkpoints have been established and checksummed.</summary>
        InSync,
        /// <summary>The retained body and any graph changes during its bounded dwell are being checked out.</summary>
        Leaving,
        /// <summary>A reconnect has met a gap, checkpoint, or link that cannot support continuity.</summary>
        OutOfSync,
        /// <summary>The client occupies an empty pad while the authority assembles a late-join checkpoint.</summary>
        Syncing
    }
}
