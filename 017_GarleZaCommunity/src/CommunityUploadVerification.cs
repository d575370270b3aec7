namespace GarleZa.Community;

public sealed record CommunityUploadCheck(
    string TicketId,
    string BrowserUrl,
    bool Consumed = false);

public sealed class CommunityUploadVerification(CommunityClient client)
{
    public async Task<CommunityUploadCheck> PrepareAsync(
        CancellationToken cancellationToken = default)
    {
        var identity = client.Identity;
        // A saved pending ticket is reused, so repeated calls do not open a new ticket each time;
        // only when none is saved is one created, capped at MaxTicketTotalBytes.
        var ticketId = identity.PendingTicketId ?? (await client.CreateUploadTicketAsync(
                identity.ModTypes,
                ImportPolicy.MaxTicketTotalBytes,
                cancellationToken))
            .TicketId;
        // The Hangar is asked about this ticket every time: its answer carries no address once
        // the check is done, and a saved address would reopen the browser forever.
        var browserUrl = (await client.VerificationUrlAsync(
            ticketId,
            cancellationToken))
            .BrowserUrl;
        if (browserUrl is not null && !IsBrowserUrl(browserUrl))
            throw new InvalidDataException(
                "The community verification address was not secure.");
        SavePending(ticketId, browserUrl);
        return new CommunityUploadCheck(ticketId, browserUrl);
    }

    public void Clear()
    {
        // With both fields null, the next PrepareAsync creates a fresh ticket.
        SavePending(null, null);
    }

    void SavePending(string? ticketId, string? browserUrl)
    {
        var identity = client.Identity;
        var oldTicketId = identity.PendingTicketId;
        var oldBrowserUrl = identity.PendingVerificationUrl;
        identity.PendingTicketId = ticketId;
        identity.PendingVerificationUrl = browserUrl;
        // If saving fails, both fields are restored and the error rethrown, so memory never holds
        // a pending pair that was not stored.
        try { identity.Save(); }
        catch
        {
            identity.PendingTicketId = oldTicketId;
            identity.PendingVerificationUrl = oldBrowserUrl;
            throw;
        }
    }

    static bool IsBrowserUrl(string? value)
    {
        // Plain http is taken only for this machine, where the stand-in Hangar answers.
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && (uri.Scheme is "https" || (uri.Scheme is "http" && uri.IsLoopback));
    }
}
