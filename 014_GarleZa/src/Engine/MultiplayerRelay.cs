using System;
using System.Net.Http;
using System.Threading.Tasks;
using GarleZa.Community;
using GarleZa.Net;

namespace GarleZa.Engine;

/// <summary>
/// Reaching a shared world through the Rendezvous relay rather than an address: a player who
/// can't get a public address onto the host (CGNAT, no port forwarding) shares a room code
/// instead, and both ends go through the relay.
///
/// Authentication reuses the community identity. The relay base URL defaults to the community
/// API and can be overridden with <c>--mp-relay URL</c> (testing, or a private relay).
/// </summary>
public static class MultiplayerRelay
{
    /// <summary>The relay's base URL: <c>--mp-relay</c> if given, else the
    /// <c>GARLEZA_API_URL</c> environment variable, else the public community host.</summary>
    public static string BaseUrl =>
        MultiplayerArgs.RelayUrl
        ?? Environment.GetEnvironmentVariable("GARLEZA_API_URL")
        ?? "https://api.game-community.example";

    /// <summary>The join signer built from the community identity, or null if the identity
    /// can't be loaded.</summary>
    public static JoinSigner? JoinSignerOrNull()
    {
        try
        {
            // A fresh CommunityClient is built on every call; nothing is cached here.
            var identity = new CommunityClient().Identity;
            return new JoinSigner(identity.PublicKeySpkiBase64(), identity.Sign);
        }
        catch (Exception)
        {
            // Any failure, including a missing identity, becomes null, the "no identity" answer
            // callers check for.
            return null;
        }
    }

    /// <summary>The community identity's id, or null if it can't be loaded.</summary>
    public static string? IdentityIdOrNull()
    {
        try
        {
            return new CommunityClient().Identity.CreatorId;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The key this client uses to resume into the world behind <paramref name="address"/>,
    /// or null if the community identity can't be loaded. Derived from a secret of that
    /// identity and the address.
    /// </summary>
    public static string? ResumeKeyForAddress(string address)
    {
        try
        {
            var identity =
                new CommunityClient().Identity;
            return ResumeKeys.ForAddress(identity.DeriveSecret("multiplayer-resume"), address);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>A relay client with this game's signed identity. The API rejects unsigned
    /// requests, so an unregistered (first-run) device registers first. When the relay URL is
    /// overridden with <c>--mp-relay</c> (a local or private relay), a failure to set up the
    /// identity is logged and the relay client goes out unsigned; otherwise the failure
    /// propagates to the caller.</summary>
    public static async Task<RelayClient> CreateAsync()
    {
        RelayClient.SignRequest? sign = null;
        try
        {
            // Built against BaseUrl, so registration and signing go to the same host as the relay.
            var community = new CommunityClient(baseUrl: BaseUrl);
            // Reconcile any identity left from an earlier session before deciding whether
            // to register a fresh one.
            PlayerProfileHost.ReconciledIdentity();
            if (!community.IsRegistered)
                await community.RegisterAsync();
            // Finish a pending key change, if its confirmation was lost
            // (CommunityClient.SettlePendingKeyAsync).
            await community.SettlePendingKeyAsync();
            sign = (method, path) => community.SignatureHeaders(method, path);
        }
        catch (Exception e) when (MultiplayerArgs.RelayUrl != null)
        {
            Godot.GD.Print("MP relay: continuing without a signed identity: " + e.Message);
        }
        // A null sign means the relay client sends unsigned requests.
        return new RelayClient(BaseUrl, sign: sign);
    }
}
