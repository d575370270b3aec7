using GarleZa.Net;

namespace GarleZa.Community;

// The pilot name a multiplayer session sees. A plain display record: every read
// and write goes through the supplied store, so the profile owns the validating
// and naming convention but holds no location or storage of its own. A game,
// which records its pilot name somewhere, adapts that location to
// IPlayerNameStore and leaves identity with its Community Identity.

public interface IPlayerNameStore
{
    string Name { get; }

    // True only after the profile has been connected to the account whose
    // creator id is recorded. Reading "who" is never treated as having done so.
    bool HangarLinked { get; }
    string LinkedCreator { get; }
    void Save(string name, bool hangarLinked, string linkedCreator);
}

public sealed class PlayerProfile(IPlayerNameStore store)
{
    public const int MaxNameLength = 32;

    public string Name => store.Name;

    public static string CleanName(string raw)
    {
        var clean = PlayerNames.Clean(raw);
        // Cleaning and normalizing repeat until the text stops changing, at most three passes; a
        // name still changing after that, or left empty, is rejected.
        for (var i = 0; i < 3 && clean.Length > 0; i++)
        {
            var normalized = PlayerNames.Clean(CommunityTextRules.NormalizeAuthorName(clean));
            if (normalized == clean) return clean;
            clean = normalized;
        }
        if (clean.Length == 0) throw new ArgumentException("Type a name.");
        throw new ArgumentException("That name cannot be used. Try different characters.");
    }

    public static bool TryCleanName(string raw, out string name, out string error)
    {
        try
        {
            name = CleanName(raw);
            error = null;
            return true;
        }
        catch (ArgumentException ex)
        {
            name = "";
            error = ex.Message;
            return false;
        }
    }

    // The visible name may carry decorations (rank, markup), but the multiplayer
    // handshake presents only the pilot name, so a decorated name starts clean.
    public static string MultiplayerForm(string name) => PlayerNames.Clean(name);

    /// <summary>
    /// Needs both the flag and a matching creator id; two null ids compare equal.
    /// </summary>
    bool Linked(CommunityIdentity identity)
        => store.HangarLinked && store.LinkedCreator == identity.CreatorId;

    static bool Chosen(string name) => !PlayerNames.IsPlaceholder(name);

    static bool Same(string settingsName, string identityName)
        => string.Equals(
            settingsName,
            MultiplayerForm(identityName),
            StringComparison.Ordinal);

    public void Reconcile(CommunityIdentity identity)
    {
        var settings = store.Name;
        var accountKnown = identity.CreatorId is not null;
        var settingsChosen = Chosen(settings);
        var identityChosen = Chosen(identity.DisplayName);
        var settingsLinked = Linked(identity);

        // A name written from a build in which settings carried no account
        // link must not be handed to an unrelated account.
        var settingsAuthoritative = settingsChosen
            && (settingsLinked || !accountKnown || !identityChosen);

        // Settings win when chosen and linked to this account, or when there is no account or no
        // chosen account name. Pending is set only with an account, so SyncAsync submits it.
        if (settingsAuthoritative && !Same(settings, identity.DisplayName))
        {
            identity.DisplayName = settings;
            identity.DisplayNamePending = accountKnown;
            identity.Save();
        }
        else if (identityChosen && (!settingsChosen || !settingsLinked))
        {
            // The account name is copied into settings and the link recorded; an empty clean form
            // falls through to the link adoption below.
            var cleanName = MultiplayerForm(identity.DisplayName);
            if (!string.IsNullOrEmpty(cleanName))
            {
                if (!settingsLinked || settings != cleanName)
                    store.Save(cleanName, true, identity.CreatorId);
                return;
            }
        }

        // Adopt an account link a build without one left behind, so an earlier
        // version of that build cannot decide for it afresh.
        if (!settingsLinked && !string.IsNullOrEmpty(settings))
            store.Save(settings, true, identity.CreatorId);
    }

    /// <summary>
    /// The identity is saved first and rolled back if that fails, so the store is written only once
    /// the identity holds the name. Without an identity the existing link is kept.
    /// </summary>
    public string Rename(string raw, CommunityIdentity identity)
    {
        var name = CleanName(raw);
        if (identity is not null && !Same(name, identity.DisplayName))
        {
            var previous = (identity.DisplayName, identity.DisplayNamePending);
            identity.DisplayName = name;
            identity.DisplayNamePending = identity.CreatorId is not null;
            try { identity.Save(); }
            catch
            {
                identity.DisplayName = previous.Item1;
                identity.DisplayNamePending = previous.Item2;
                throw;
            }
        }
        if (identity is not null)
            store.Save(name, true, identity.CreatorId);
        else
            store.Save(name, store.HangarLinked, store.LinkedCreator);
        return name;
    }

    public void AdoptServerName(CommunityIdentity identity, CommunityProfile profile)
    {
        // A server name never replaces a local rename still pending, nor a profile of another
        // creator.
        if (identity.DisplayNamePending || identity.CreatorId != profile.CreatorId
            || identity.DisplayName == profile.DisplayName) return;
        identity.DisplayName = profile.DisplayName;
        identity.Save();
        AdoptIdentityName(identity);
    }

    public void AdoptIdentityName(CommunityIdentity identity)
    {
        var name = MultiplayerForm(identity.DisplayName);
        if (!string.IsNullOrEmpty(name))
            store.Save(name, true, identity.CreatorId);
    }

    public static async Task<string> SyncAsync(
        CommunityClient client,
        CancellationToken cancellationToken = default)
    {
        var identity = client.Identity;
        // Read before the request so the decision matches the state the profile was fetched
        // against.
        var pending = identity.DisplayNamePending;
        var profile = await client.ProfileAsync(cancellationToken);
        // While a name is pending, neither the creator id nor the name is taken from the server.
        var profileChanged = !pending
            && (identity.CreatorId != profile.CreatorId
                || identity.DisplayName != profile.DisplayName);
        if (profileChanged)
        {
            identity.CreatorId = profile.CreatorId;
            identity.DisplayName = profile.DisplayName;
        }

        string name;
        if (pending)
        {
            name = await client.SubmitDisplayNameAsync(
                identity.DisplayName,
                cancellationToken);
        }
        else
            name = profile.DisplayName;

        var changed = profileChanged || identity.DisplayName != name;
        identity.DisplayName = name;
        // The name the server returned is final, so pending is cleared and saved.
        identity.DisplayNamePending = false;
        if (changed || pending) identity.Save();

        var cleanName = MultiplayerForm(name);

        return cleanName;
    }
}
