using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// A joint's composition, keyed by the unordered pair of faces it bonds.
///
/// <para><see cref="FuelCompatible"/> says whether fuel flows across the joint, and
/// <see cref="StagingBreakpoint"/> whether a jettison separates it. A pair with neither is still
/// <i>bonded</i>: it holds mechanically without carrying a feed.</para>
/// </summary>
public sealed record FacePair(bool FuelFlow = false, bool Staging = false)
{
    public bool FuelCompatible => FuelFlow;
    public bool StagingBreakpoint => Staging;
}

public static class FacePairing
{
    /// <summary>
    /// List each unordered pair once, in either order, because Lookup tries both. If both orders
    /// were listed with different values, the answer would depend on argument order.
    /// </summary>
    private static readonly Dictionary<(FaceKind, FaceKind), FacePair> Pairs = new()
    {
        [(FaceKind.StackBottom, FaceKind.StackTop)] = new(FuelFlow: true),
        [(FaceKind.StackTop, FaceKind.StackTop)] = new(FuelFlow: true),
        [(FaceKind.StackBottom, FaceKind.StackBottom)] = new(FuelFlow: true),
        [(FaceKind.EngineTop, FaceKind.StackTop)] = new(FuelFlow: true),
        [(FaceKind.EngineTop, FaceKind.StackBottom)] = new(FuelFlow: true),
        [(FaceKind.EngineTop, FaceKind.MountReceiver)] = new(FuelFlow: true),
        // A structural face bonds along without carrying.
        [(FaceKind.EngineTop, FaceKind.Structural)] = new(),
        [(FaceKind.EngineTop, FaceKind.Mount)] = new(),
        [(FaceKind.EngineTop, FaceKind.EngineTop)] = new(),
        [(FaceKind.SeparatorBottom, FaceKind.StackTop)] = new(Staging: true),
        [(FaceKind.SeparatorTop, FaceKind.StackBottom)] = new(Staging: true),
        [(FaceKind.SeparatorBottom, FaceKind.EngineTop)] = new(Staging: true),
        [(FaceKind.Mount, FaceKind.MountReceiver)] = new(),
        [(FaceKind.MountReceiver, FaceKind.MountReceiver)] = new(FuelFlow: true),
        [(FaceKind.Dock, FaceKind.Dock)] = new(),
        // A structural face bonds without a feed and is never staged away.
        [(FaceKind.Structural, FaceKind.Structural)] = new(),
        [(FaceKind.Structural, FaceKind.StackTop)] = new(),
        [(FaceKind.Structural, FaceKind.StackBottom)] = new(),
        [(FaceKind.Structural, FaceKind.Mount)] = new(),
        [(FaceKind.Structural, FaceKind.MountReceiver)] = new(),
        // A fairing stacks onto another fairing or onto a stack top.
        [(FaceKind.FairingStack, FaceKind.FairingStack)] = new(),
        [(FaceKind.FairingStack, FaceKind.StackTop)] = new(),
    };

    /// <summary>
    /// This must stay below Pairs. Static initializers run in text order, and this one reads Pairs.
    /// </summary>
    private static readonly HashSet<FaceKind> FuelFaces = FuelCarryingFaces();

    /// <summary>
    /// Whether a face is one a feed can sit on.
    ///
    /// Derived rather than declared: <see cref="FacePair.FuelFlow"/> is the whole statement of it.
    /// </summary>
    public static bool CarriesFuel(FaceKind kind) => FuelFaces.Contains(kind);

    /// <summary>
    /// The faces that appear in a pair marked <see cref="FacePair.FuelFlow"/>, taken once.
    /// </summary>
    private static HashSet<FaceKind> FuelCarryingFaces()
    {
        var result = new HashSet<FaceKind>();
        // Any face named in a fuel pair counts as carrying fuel. From this table that means
        // StackTop, StackBottom, EngineTop and MountReceiver. Structural and Mount bond but carry
        // nothing.
        foreach (var ((a, b), pair) in Pairs)
            if (pair.FuelFlow)
            {
                result.Add(a);
                result.Add(b);
            }
        return result;
    }

    /// <summary>
    /// The composition of a joint, which names the pair in either orientation.
    ///
    /// <para>Null for a pair with no entry <i>or</i> one that names an inert face.</para>
    /// </summary>
    public static FacePair? Lookup(FaceKind a, FaceKind b)
    {
        // Inert is rejected before the table is read, so even a listed Inert pair would never
        // bond.
        if (a == FaceKind.Inert || b == FaceKind.Inert) return null;
        if (Pairs.TryGetValue((a, b), out var pair)) return pair;
        // Either orientation matches. For example, (StackTop, EngineTop) finds the (EngineTop,
        // StackTop) entry.
        return Pairs.TryGetValue((b, a), out var swapped) ? swapped : null;
    }

    /// <summary>
    /// A pair with no entry reads as false for both questions rather than failing.
    /// </summary>
    public static bool FuelCompatible(FaceKind a, FaceKind b) => Lookup(a, b)?.FuelCompatible == true;
    public static bool StagingBreakpoint(FaceKind a, FaceKind b) => Lookup(a, b)?.StagingBreakpoint == true;

    /// <summary>
    /// Whether two faces will weld at all, with or without a feed.
    /// </summary>
    public static bool BondsMechanically(FaceKind a, FaceKind b) => Lookup(a, b) is not null;
}
