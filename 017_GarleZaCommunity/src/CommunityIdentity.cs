using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json;
using GarleZa.Core.Assets;
using GarleZa.Persistence;
using System.Threading;

namespace GarleZa.Community;

/// <summary>
/// A player's Community identity: a P-256 key plus the creator id the service assigned to it.
/// The private key never leaves the machine except as a signature or an exported backup.
/// <see cref="Key"/> and <see cref="CreatorId"/> are the only things publishing touches, so
/// swapping who signs is a change of these two values and nothing upstream of the signature.
/// Persisted beside the save, plainly marked as the player's.
/// </summary>
public sealed class CommunityIdentity
{
    public string CreatorId { get; internal set; }
    public string DisplayName { get; set; } = "Rocket Builder";

    /// <summary>Set while the display name still follows a default rather than a name the
    /// player chose.</summary>
    public bool DisplayNamePending { get; set; }

    public ECDsa Key { get; private set; }

    /// <summary>A key replacement the server has been asked about but not yet accepted, kept
    /// on disk so an interrupted requirement survives a restart.</summary>
    public ECDsa PendingKey { get; private set; }
    internal DateTime? PendingKeySince { get; private set; }

    /// <summary>The challenge the service returned with the replacement requirement, retained
    /// with its key so the exact signed message can be presented again after an interruption.</summary>
    public string PendingTicketId { get; set; }
    public string PendingVerificationUrl { get; set; }

    /// <summary>What this creator's upload tickets admit: one rocket or one mod upload.</summary>
    public IReadOnlyList<string> ModTypes { get; } = ["rocket", "mod"];

    /// <summary>When this identity's key was last exported. Shown as reassurance only; it is
    /// deliberately never used to gate anything.</summary>
    public string BackedUpAt { get; set; }

    /// <summary>Held across key generation, export, restore, and a signing that can rotate the
    /// key, so no operation ever saw a half-changed identity.</summary>
    internal SemaphoreSlim KeyGate { get; } = new(1, 1);

    /// <summary>The settled identity used by the shared Community services. A rotation saves
    /// through <see cref="Save"/>, so every screen that later asks sees the replacement key;
    /// this keeps that promise from resting on each screen loading the file itself.</summary>
    private static readonly object LoadGate = new();

    private CommunityIdentity(ECDsa key, string path)
    {
        Key = key;
        _path = path;
    }

    public static CommunityIdentity LoadOrCreate()
    {
        lock (LoadGate)
            return LoadFile();
    }

    public static CommunityIdentity Shared()
    {
        lock (LoadGate)
        {
            string path = IdentityPath();
            // A cached identity is reused only while it still sits at the current identity path.
            // If the data folder now resolves elsewhere, the file there is loaded instead.
            // RefuseForeignOverwrite clears this cache, which also forces a reload here.
            if (_shared != null && StoragePaths.SameFile(_shared._path, path))
                return _shared;
            _shared = LoadFile();
            return _shared;
        }
    }

    private static string IdentityPath()
    {
        try
        {
            return Path.Combine(AppPaths.Root, FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The path is all that can fail here: the folder does not exist until the first thing
            // that writes into it, and it is what every Community screen stands on.
            throw new CommunityIdentityRecoveryException(
                Loc.T("The game cannot access your Community identity folder. Check access to the application-data folder and retry. See MORE → Guide → Your files for its location."));
        }
    }

    private static CommunityIdentity LoadFile()
    {
        string path = IdentityPath();
        byte[] contents;
        try
        {
            contents = File.ReadAllBytes(path);
        }
        catch (FileNotFoundException)
        {
            // With no file yet, a new P-256 key is made and written with overwrite: false, so this
            // first save cannot replace a file some other caller created meanwhile.
            var fresh = new CommunityIdentity(ECDsa.Create(ECCurve.NamedCurves.nistP256), path);
            try
            {
                fresh.Save(overwrite: false);
                return fresh;
            }
            catch (IOException) when (File.Exists(path))
            {
                // Another caller, in this process or another, installed an identity between
                // the missing-file read and the first save.  Use that settled file instead
                // of overwriting it with a freshly generated key.
                fresh.Key.Dispose();
                // Starts again from the top, so the other caller's file is parsed like any other
                // and the generated key is never used.
                return LoadFile();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                fresh.Key.Dispose();
                throw new CommunityIdentityRecoveryException(
                    Loc.T("Your Community identity could not be saved. Check access to the application-data folder and retry. See MORE → Guide → Your files for its location."));
            }
            catch
            {
                fresh.Key.Dispose();
                throw;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Any other read failure leaves the file where it is and generates nothing, so an
            // unreadable identity is never silently swapped for a new one.
            throw new CommunityIdentityRecoveryException();
        }

        try
        {
            // Parse reports every unusable content as FormatException, and only that is turned
            // into the recovery refusal here.
            return Parse(contents, path);
        }
        catch (FormatException)
        {
            throw new CommunityIdentityRecoveryException();
        }
    }

    /// <summary>Reads the identity format without touching the key path or write access.  The
    /// private key and rotation copy are imported into one exception boundary, whether the caller
    /// is the game's per-file read or a player-chosen backup.</summary>
    private static CommunityIdentity Parse(byte[] contents, string path)
    {
        // Created before the try so the catch below can dispose it whichever step fails. Once
        // returned, it belongs to the identity.
        var primary = ECDsa.Create();
        ECDsa pending = null;
        try
        {
            // A leading UTF-8 byte order mark is dropped before parsing. A top level that is not a
            // JSON object is refused.
            var json = JsonNode.Parse(Encoding.UTF8.GetString(contents).TrimStart('\uFEFF')) as JsonObject
                ?? throw new FormatException();
            // privateKey must be present and a non-blank string. creatorId may be absent or null,
            // but if present it must also be a non-blank string.
            string privateKey = ReadCredential(json, "privateKey", required: true);
            ImportKey(primary, privateKey);
            var identity = new CommunityIdentity(primary, path)
            {
                CreatorId = ReadCredential(json, "creatorId", required: false),
                _persistedKey = privateKey,
            };
            bool repaired = false;
            identity.DisplayName = ReadOptional(json, "displayName", ref repaired) ?? DefaultDisplayName;
            try
            {
                // This is only a check, and the normalized name is not kept. A name the rules
                // reject falls back to the default and marks the file for repair.
                CommunityTextRules.NormalizeAuthorName(identity.DisplayName);
            }
            catch (ArgumentException)
            {
                identity.DisplayName = DefaultDisplayName;
                repaired = true;
            }
            identity.PendingTicketId = ReadOptional(json, "pendingTicketId", ref repaired);
            identity.PendingVerificationUrl = ReadOptional(json, "pendingVerificationUrl", ref repaired);
            identity.BackedUpAt = ReadOptional(json, "backedUpAt", ref repaired);
            identity.DisplayNamePending = ReadFlag(json, "displayNamePending", ref repaired);
            // A pending key that fails to import is dropped instead of failing the whole load. The
            // active key stays usable, and the repair flag keeps the original bytes.
            string persistedPending = ReadOptional(json, "pendingPrivateKey", ref repaired);
            if (persistedPending != null)
            {
                identity._persistedPendingKey = persistedPending;
                pending = ECDsa.Create();
                try
                {
                    ImportKey(pending, persistedPending);
                    identity.PendingKey = pending;
                }
                catch (Exception ex) when (ex is FormatException or CryptographicException)
                {
                    pending.Dispose();
                    repaired = true;
                }
                // From here the pending key is either owned by the identity or already disposed,
                // so the outer catch must not dispose it.
                pending = null;
            }
            // The unrepaired bytes are held so the next save writes them aside as a recovery file
            // before the repaired version replaces them.
            if (repaired)
                identity._recoveryContents = contents;
            return identity;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or CryptographicException or ArgumentException or InvalidOperationException)
        {
            primary.Dispose();
            pending?.Dispose();
            throw new FormatException("Not a usable identity.", ex);
        }
        catch
        {
            primary.Dispose();
            pending?.Dispose();
            throw;
        }
    }

    private static void ImportKey(ECDsa key, string base64)
    {
        byte[] encoded = Convert.FromBase64String(base64);
        key.ImportPkcs8PrivateKey(encoded, out int consumed);
        // Trailing bytes after the PKCS#8 structure are refused, as is a key on any curve other
        // than P-256.
        if (consumed != encoded.Length || key.ExportParameters(false).Curve.Oid.Value
            != ECCurve.NamedCurves.nistP256.Oid.Value)
            throw new FormatException();
    }

    /// <summary>An absent field and explicit <c>null</c> both mean <c>null</c>. A value that is
    /// not a string also reads as <c>null</c>, and marks the file as needing repair.</summary>
    private static string ReadOptional(JsonObject root, string name, ref bool repaired)
    {
        // JsonObject's indexer gives null both for a missing property and for a JSON null.
        if (root[name] == null)
            return null;
        if (root[name] is JsonValue value && value.TryGetValue<string>(out string text))
            return text;
        repaired = true;
        return null;
    }

    private static bool ReadFlag(JsonObject root, string name, ref bool repaired)
    {
        if (root[name] == null)
            return false;
        if (root[name] is JsonValue value && value.TryGetValue<bool>(out bool flag))
            return flag;
        repaired = true;
        return false;
    }

    /// <summary>Missing and <c>null</c> are the same, so both are refused the same way.</summary>
    private static string ReadCredential(JsonObject root, string name, bool required)
    {
        if (root[name] == null && !required)
            return null;
        // Blank text and non-string values both throw. A required field that is missing or null
        // falls through to the last branch and throws too.
        return root[name] is JsonValue value && value.TryGetValue<string>(out string text) && string.IsNullOrWhiteSpace(text)
            ? throw new FormatException()
            : root[name] is JsonValue value2 && value2.TryGetValue<string>(out string text2)
                ? text2
                : throw new FormatException();
    }

    public string PublicKeySpkiBase64() => Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());

    /// <summary>Saves a completed registration's identity.</summary>
    public void CompleteRegistration(string creatorId)
    {
        CreatorId = creatorId;
        Save();
    }

    /// <summary>
    /// The signature is SHA-256 over the data, written as fixed-width r followed by s rather than
    /// DER. For a P-256 key it is always 64 bytes.
    /// </summary>
    public byte[] Sign(byte[] data) => SignWith(Key, data);

    /// <summary>Signs with the given key, so a caller can sign with the key it captured even if a
    /// rotation replaces <see cref="Key"/> meanwhile.</summary>
    public static byte[] SignWith(ECDsa key, byte[] data) =>
        key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    /// <summary>Deterministic secret for the given purpose, derived from the same player-controlled
    /// P-256 identity.</summary>
    public byte[] DeriveSecret(string purpose)
    {
        // D is the private scalar, 32 bytes for P-256. The result is HMAC-SHA256 keyed with it: 32
        // bytes, the same for the same key and purpose, and different once a rotation replaces
        // Key.
        byte[] privateKey = Key.ExportParameters(true).D ?? throw new CryptographicException();
        try
        {
            return HMACSHA256.HashData(privateKey, Encoding.UTF8.GetBytes(purpose));
        }
        finally
        {
            // The exported copy of the scalar is wiped even when hashing throws.
            CryptographicOperations.ZeroMemory(privateKey);
        }
    }

    /// <summary>Begins a pending replacement without letting the server replace the active
    /// local key, and persists it before the caller sends its public key. Repeating the call
    /// is idempotent so an interrupted request can be challenged without discarding the proof.</summary>
    public ECDsa BeginKeyRotation()
    {
        // A pending key already present is returned as is, so a retried request keeps proving with
        // the same key.
        if (PendingKey != null)
            return PendingKey;
        var next = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        PendingKey = next;
        // Saved before the key is returned, so no public key goes out for a key not yet on disk. A
        // failed save leaves no pending key behind.
        try { Save(); } catch { PendingKey = null; next.Dispose(); throw; }
        // Set only after the save succeeds. It is not written to the file, so a pending key read
        // back from disk has none.
        PendingKeySince = DateTime.UtcNow;
        return next;
    }

    /// <summary>Adopts a pending replacement only after the server reports success. The replacement
    /// object remains alive while the previous key is disposed, so requests already under way
    /// can finish their signature instead of faulting on a disposed key.</summary>
    public void CompleteKeyRotation()
    {
        ECDsa next = PendingKey;
        if (next == null)
            return;
        ECDsa previous = Key;
        // Swapped before saving so the file records the new key as active. If the save fails, both
        // properties go back as they were and completing can be tried again.
        Key = next;
        PendingKey = null;
        try { Save(); } catch { PendingKey = next; Key = previous; throw; }
        PendingKeySince = null;
        // The old key is disposed only once the new one is on disk.
        previous.Dispose();
    }

    public void AbandonKeyRotation()
    {
        ECDsa previous = PendingKey;
        if (previous == null)
            return;
        PendingKey = null;
        // On a failed save the pending key is put back, so memory still matches the file.
        try { Save(); } catch { PendingKey = previous; throw; }
        PendingKeySince = null;
        previous.Dispose();
    }

    /// <summary>
    /// The identity, packed for safekeeping off the machine: the account and key on this device are
    /// otherwise the only copy, and losing both leaves every upload signed by them unrevocable.
    ///
    /// Read back by the same parser as the identity file rather than through a second format.
    /// </summary>
    public const string BackupFormat = "garleza-hangar-identity-1";
    public const string BackupFileName = "garleza-hangar-identity.json";

    /// <summary>A real identity is about half a kilobyte; anything larger is cheap to refuse rather
    /// than read.</summary>
    public const int MaxBackupBytes = 64 * 1024;

    public byte[] ExportBackup()
    {
        // An unregistered identity has no profile to restore, and a pending key is not carried in
        // the backup, so both cases are refused.
        if (CreatorId == null)
            throw new InvalidOperationException("Only a registered identity can be backed up.");
        if (PendingKey != null)
            throw new InvalidOperationException("Finish the key reset before backing up.");
        // Only these four fields go out. The pending key, ticket, verification URL and backup time
        // are left out.
        var packed = new JsonObject
        {
            ["format"] = BackupFormat,
            ["creatorId"] = CreatorId,
            ["displayName"] = DisplayName,
            ["privateKey"] = Convert.ToBase64String(Key.ExportPkcs8PrivateKey()),
        };
        return Encoding.UTF8.GetBytes(packed.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    public static CommunityIdentity ReadBackup(byte[] contents)
    {
        // Size is checked before parsing, so an empty file or one over 65,536 bytes is refused
        // unread.
        if (contents.Length == 0 || contents.Length > MaxBackupBytes)
            throw new CommunityIdentityBackupException(Loc.T(NotABackup));
        CommunityIdentity restored;
        // Parsed against the live identity path so Install can check the backup was read for this
        // same data folder.
        try { restored = Parse(contents, IdentityPath()); }
        catch (FormatException) { throw new CommunityIdentityBackupException(Loc.T(NotABackup)); }
        if (restored.CreatorId == null)
        {
            restored.Dispose();
            throw new CommunityIdentityBackupException(Loc.T(
                "This identity never published anything, so there is no Hangar profile to restore."));
        }
        // Recovery state describes a request that another device may have resolved in the
        // meantime. Carrying it into the restored account would point that account back at a
        // challenge that settled without this copy ever learning. Losing it costs the old device
        // a fresh request; keeping it would cost the key.
        restored.PendingTicketId = null;
        restored.PendingVerificationUrl = null;
        // With no persisted key, RefuseForeignOverwrite skips its check, so Install can replace
        // whatever file is on disk.
        restored._recoveryContents = null;
        restored._persistedKey = null;
        // While detached, any Save before Install writes nothing.
        restored._detached = true;
        return restored;
    }

    /// <summary>
    /// Installs a restored identity as the one the game signs with, keeping the current file as
    /// <c>community_identity.recovery-*.json</c> rather than overwriting it.
    /// </summary>
    public static void Install(CommunityIdentity restored)
    {
        lock (LoadGate)
        {
            string live = IdentityPath();
            if (!StoragePaths.SameFile(restored._path, live))
                throw new InvalidOperationException("The backup was read for another data folder.");
            try
            {
                // The current file is copied aside under a fresh recovery name before the backup
                // is written over it.
                if (File.Exists(live))
                    AppPaths.WriteAllBytesAtomic(RecoveryPath(live), File.ReadAllBytes(live));
                restored._detached = false;
                // Write is called directly rather than Save, so the foreign-overwrite check does
                // not block replacing the file this install means to replace.
                restored.Write(overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Set back to detached so a failed install cannot later be saved over the live
                // file.
                restored._detached = true;
                throw new CommunityIdentityRecoveryException(Loc.T(
                    "The backup could not be installed. Check access to the application-data folder and retry. Your current identity was kept."));
            }
            // The shared identity is switched only after the write succeeded.
            _shared = restored;
        }
    }

    /// <summary>The Key and PendingKey are the only disposable members; the file's fields are
    /// plain data. Lets a restored copy this class built itself be let go unused.</summary>
    private void Dispose()
    {
        Key.Dispose();
        PendingKey?.Dispose();
    }

    /// <summary>
    /// Guid format N is 32 hex digits without dashes, so each call gives a fresh name beside the
    /// original, such as community_identity.recovery-&lt;32 hex digits&gt;.json. An earlier
    /// recovery file is never replaced.
    /// </summary>
    private static string RecoveryPath(string path) => Path.Combine(
        Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + ".recovery-" + Guid.NewGuid().ToString("N") + ".json");

    public void Save() => Save(overwrite: true);

    /// <summary>Only the first save of a freshly created identity uses <c>overwrite: false</c>, so
    /// it never replaces a file another caller installed in the meantime.</summary>
    private void Save(bool overwrite)
    {
        // A backup that was read but not installed never touches the disk.
        if (_detached)
            return;
        // The check runs only on overwriting saves, because a first save has nothing persisted to
        // compare.
        if (overwrite)
            RefuseForeignOverwrite();
        byte[] recovery = _recoveryContents;
        if (recovery != null)
        {
            // The aside copy is written first and cleared only after that succeeds. A failure here
            // keeps the bytes for the next attempt and leaves the identity file untouched.
            AppPaths.WriteAllBytesAtomic(RecoveryPath(_path), recovery);
            _recoveryContents = null;
        }
        Write(overwrite);
    }

    private void Write(bool overwrite = true)
    {
        string privateKey = Convert.ToBase64String(Key.ExportPkcs8PrivateKey());
        var json = new JsonObject
        {
            ["creatorId"] = CreatorId,
            ["displayName"] = DisplayName,
            ["pendingTicketId"] = PendingTicketId,
            ["pendingVerificationUrl"] = PendingVerificationUrl,
            ["privateKey"] = privateKey,
        };
        string pendingPrivateKey = PendingKey == null
            ? null
            : Convert.ToBase64String(PendingKey.ExportPkcs8PrivateKey());
        if (pendingPrivateKey != null)
            json["pendingPrivateKey"] = pendingPrivateKey;
        if (DisplayNamePending)
            json["displayNamePending"] = true;
        // Omitted rather than written as a null field: an absent property and a null one are the
        // same reading on the way back, so the two had no reason to be different.
        if (BackedUpAt != null)
            json["backedUpAt"] = BackedUpAt;
        AppPaths.WriteAllTextAtomic(_path, json.ToJsonString(), overwrite);
        // Updated only after the write returns, so after a failed write the overwrite check still
        // compares against what the disk last held.
        _persistedKey = privateKey;
        _persistedPendingKey = pendingPrivateKey;
    }

    private void RefuseForeignOverwrite()
    {
        // With no record of what the disk held there is nothing to compare. This is the case for a
        // fresh identity before its first write, and for a restored backup.
        if (_persistedKey == null)
            return;
        string currentPrimary = null;
        string currentPending = null;
        try
        {
            if (!File.Exists(_path))
                return;
            var current = JsonNode.Parse(File.ReadAllText(_path).TrimStart('\uFEFF')) as JsonObject;
            if (current != null)
            {
                if (current["privateKey"] is JsonValue currentValue && currentValue.TryGetValue<string>(out string currentKey))
                    currentPrimary = currentKey;
                if (current["pendingPrivateKey"] is JsonValue pendingValue && pendingValue.TryGetValue<string>(out string currentPendingKey))
                    currentPending = currentPendingKey;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // If the disk copy is non-authoritative and this object can repair it, the normal
            // atomic overwrite is the recovery route. Never let a transient read suppress it.
            return;
        }
        // A file with no string private key is not treated as another identity and may be
        // overwritten.
        if (currentPrimary == null)
            return;
        // The file still counts as this session's if its active key matches and its pending key is
        // either gone or the one last written here.
        if (currentPrimary == _persistedKey && (currentPending == null || currentPending == _persistedPendingKey))
            return;
        // The cached shared instance is dropped so the next Shared() call loads the replacement
        // file.
        lock (LoadGate)
        {
            if (ReferenceEquals(_shared, this))
                _shared = null;
        }
        throw new CommunityIdentityRecoveryException(Loc.T(
            "Your Community identity file was replaced outside the game. Close and reopen this screen to use it."));
    }

    private readonly string _path;
    /// <summary>The file's own bytes, held only when the read had to repair something, and
    /// written aside as a recovery file on the next save. Null once written.</summary>
    private byte[] _recoveryContents;

    /// <summary>What the identity file on disk said when this session read it or last wrote it.
    /// Without this a window still open from before a restore would write over the file with a
    /// key the file moved on from, which is what the overwrite refusal exists to end.</summary>
    private string _persistedKey;
    private string _persistedPendingKey;

    /// <summary>Set on a backup that has been read but not installed, so saving it writes nothing
    /// until <see cref="Install"/> takes it over.</summary>
    private bool _detached;
    private static readonly string NotABackup = Loc.Mark("This file is not a GarleZa identity backup.");
    private const string FileName = "community_identity.json";
    private const string DefaultDisplayName = "Rocket Builder";
    private static CommunityIdentity _shared;
}

/// <summary>A chosen file that is not a usable backup; the installed identity is untouched.</summary>
public sealed class CommunityIdentityBackupException : Exception
{
    public CommunityIdentityBackupException(string message) : base(message) { }
}

/// <summary>Refused because the identity file can neither be used nor overwritten safely.</summary>
public sealed class CommunityIdentityRecoveryException : IOException
{
    /// <summary>
    /// Derives from IOException, so handlers that filter on IOException catch it as well.
    /// </summary>
    public CommunityIdentityRecoveryException(string message = null)
        : base(message ?? Loc.T("Your Community identity could not be read. Its file has been kept. Restore your backup with RESTORE FROM BACKUP in the Community Hangar under MY UPLOADS, or put back a copy of community_identity.json (MORE → Guide → Your files shows where it is)."))
    {
    }
}
