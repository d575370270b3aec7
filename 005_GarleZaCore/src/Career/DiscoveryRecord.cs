namespace GarleZa.Core.Career
{
    // The ledger's key is `"{bodyId}:{kind}"`, as stored in `Progression.DiscoveryKeys`.
    public readonly record struct DiscoveryRecord(string BodyId, DiscoveryKind Kind)
    {
        public string Key => KeyOf(BodyId, Kind);

        /// <summary>
        /// The kind is written by its enum name.
        /// </summary>
        public static string KeyOf(string bodyId, DiscoveryKind kind) => bodyId + ":" + kind;

        // The split is the LAST colon, not the first: body ids in a dormant system carry the system's
        // prefix (`"system:body"`), and the Kind has no colon in it.
        public static bool TryParse(string value, out DiscoveryRecord record)
        {
            record = default;
            var split = value.LastIndexOf(':');
            // Rejects an empty body id and an empty kind.
            if (split <= 0 || split == value.Length - 1) return false;
            // Enum.TryParse is case-sensitive and also accepts digits, including values no kind
            // names.
            if (!System.Enum.TryParse(value.Substring(split + 1), out DiscoveryKind kind)) return false;
            record = new DiscoveryRecord(value[..split], kind);
            return true;
        }
    }
}
