/*
 * Describes one player power: its kind, display text, icon, group and usage flags.
 */
namespace GarleZa.Net;

public sealed record PlayerPower(string Kind, string Label, string Icon, string Tooltip, PowerGroup Group,
   bool Destructive = false, bool Everyone = true, bool NeedsCraft = true, string? EveryoneLabel = null);
