/*
 * Passes at most one session through a static slot that Consume reads once and clears.
 */
using GarleZa.Persistence;

namespace GarleZa.UI;

public static class SponsoredAssignmentHandoff
{
    public static SponsoredAssignmentSession? PendingSession { get; set; }

    public static SponsoredAssignmentSession? Consume()
    {
        var session = PendingSession;
        // Clearing means a second Consume returns null until PendingSession is set again.
        PendingSession = null;
        return session;
    }
}
