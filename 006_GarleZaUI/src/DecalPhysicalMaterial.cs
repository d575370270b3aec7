using System;
using GarleZa.Core.Colony;

namespace GarleZa.UI;

/// <summary>
/// One embedded material, with the mass needed against the mass on hand and whether it falls short.
/// </summary>
public readonly record struct EmbeddedMaterial(ResourceKind Kind, double NeedKg, double HaveKg, bool Short);

/// <summary>
/// An action offered for an embedded part, with its group, label, tooltip and whether it can run.
/// </summary>
public sealed record EmbeddedPartAction(string Group, string Label, string Tooltip, bool Enabled, Action Run);
