using System;
using System.Collections.Generic;

namespace GarleZa.Core.Scripting;

/// <summary>
/// A declarative flight program: phases hold conditional rules (conditions +
/// actions) and the physics sim evaluates them on its clock — deterministic,
/// rewindable, survives save/load. The player writes these programs in the
/// action browser (staging, abort logic, cycles); sequence scripts lower into
/// them.
/// </summary>
public sealed class MissionProgram
{
    /// <summary>
    /// Hard caps checked at construction; exceeding any one throws ArgumentException.
    /// </summary>
    public const int MaxPhases = 12;
    public const int MaxRulesPerPhase = 8;
    public const int MaxGlobalRules = 8;
    public const int MaxActionsPerRule = 4;
    public const int MaxRoles = 24;

    public string Name { get; }
    public IReadOnlyList<ProgramPhase> Phases { get; }
    public IReadOnlyList<ProgramRule> GlobalRules { get; }
    public IReadOnlyList<RoleBinding> Roles { get; }

    /// <summary>
    /// True while this program flies with player controls locked.
    /// </summary>
    public bool CinematicLock { get; }

    /// <summary>True when any rule carries the voyage task: the host needs the
    /// live heliocentric ephemeris to aim it.</summary>
    public bool UsesAutoVoyage
    {
        get
        {
            // Scans top-level phase rules and global rules only.
            foreach (var phase in Phases)
            foreach (var rule in phase.Rules)
                if (rule.Guidance?.Kind == GuidanceTaskKind.AutoVoyage)
                    return true;
            foreach (var rule in GlobalRules)
                if (rule.Guidance?.Kind == GuidanceTaskKind.AutoVoyage)
                    return true;
            return false;
        }
    }

    public MissionProgram(
        string name,
        IReadOnlyList<ProgramPhase> phases,
        IReadOnlyList<ProgramRule> globalRules = null,
        IReadOnlyList<RoleBinding> roles = null,
        bool cinematicLock = false)
    {
        // Blank names become "Program"; others are trimmed.
        Name = string.IsNullOrWhiteSpace(name) ? "Program" : name.Trim();
        // Capped throws on a null list, so phases is required; the cap is checked before
        // emptiness, so 13 phases report the cap.
        Phases = Capped(phases, MaxPhases, nameof(phases));
        GlobalRules = Capped(globalRules ?? Array.Empty<ProgramRule>(),
            MaxGlobalRules, nameof(globalRules));
        Roles = Capped(roles ?? Array.Empty<RoleBinding>(), MaxRoles, nameof(roles));
        CinematicLock = cinematicLock;
        if (Phases.Count == 0)
            throw new ArgumentException("a program needs at least one phase");
        // Rules per phase are capped here, not by ProgramPhase.
        foreach (var phase in Phases)
            if (phase.Rules.Count > MaxRulesPerPhase)
                throw new ArgumentException(
                    $"phase '{phase.Name}' exceeds {MaxRulesPerPhase} rules");
        // Names compare ordinally, so "Booster" and "booster" are distinct; 24 roles need at most
        // 276 comparisons.
        for (var i = 0; i < Roles.Count; i++)
        for (var j = i + 1; j < Roles.Count; j++)
            if (string.Equals(Roles[i].Name, Roles[j].Name, StringComparison.Ordinal))
                throw new ArgumentException(
                    $"duplicate role name '{Roles[i].Name}'");
        // Runs last so gotos are checked against the final phase count.
        ValidateTransitions();
    }

    void ValidateTransitions()
    {
        foreach (var phase in Phases)
        foreach (var rule in phase.Rules)
            ValidateGoto(rule);
        foreach (var rule in GlobalRules)
            ValidateGoto(rule);
    }

    void ValidateGoto(ProgramRule rule)
    {
        CheckGoto(rule.Then);
        CheckGoto(rule.OnFailure);
        // The handoff's own gotos were already checked against its own phases when that program
        // was constructed.
        if (rule.Handoff is not null)
        {
            // A handed-off program may not itself wait on a handoff; that
            // keeps the replacement chain flat and inspectable.
            foreach (var phase in rule.Handoff.Phases)
            foreach (var inner in phase.Rules)
                if (inner.Handoff is not null)
                    throw new ArgumentException(
                        "handoff programs cannot nest further handoffs");
            foreach (var inner in rule.Handoff.GlobalRules)
                if (inner.Handoff is not null)
                    throw new ArgumentException(
                        "handoff programs cannot nest further handoffs");
        }
    }

    void CheckGoto(RuleTransition t)
    {
        // PhaseIndex is zero-based: with three phases only 0, 1 and 2 pass.
        if (t.Kind == TransitionKind.GotoPhase &&
            (t.PhaseIndex < 0 || t.PhaseIndex >= Phases.Count))
            throw new ArgumentException(
                $"goto targets phase {t.PhaseIndex} but the program " +
                $"has {Phases.Count} phases");
    }

    /// <summary>Position of a named instance group, or -1.</summary>
    public int RoleIndex(string roleName)
    {
        // Null or empty names never match.
        if (string.IsNullOrEmpty(roleName))
            return -1;
        for (var i = 0; i < Roles.Count; i++)
            if (string.Equals(Roles[i].Name, roleName, StringComparison.Ordinal))
                return i;
        return -1;
    }

    /// <summary>
    /// Copies into a fresh array, so later changes to the caller's list do not reach the program.
    /// </summary>
    static IReadOnlyList<T> Capped<T>(
        IReadOnlyList<T> items,
        int max,
        string what)
    {
        if (items.Count > max)
            throw new ArgumentException($"{what} exceeds cap of {max}");
        var list = new T[items.Count];
        for (var i = 0; i < items.Count; i++)
            list[i] = items[i];
        return list;
    }
}

public sealed class ProgramPhase
{
    /// <summary>
    /// Copies the rules without capping them; MissionProgram enforces MaxRulesPerPhase.
    /// </summary>
    public ProgramPhase(string name, IReadOnlyList<ProgramRule> rules)
    {
        Name = string.IsNullOrWhiteSpace(name) ? "Phase" : name.Trim();
        var r = new ProgramRule[rules.Count];
        for (var i = 0; i < rules.Count; i++)
            r[i] = rules[i];
        Rules = r;
    }

    public string Name { get; }
    public IReadOnlyList<ProgramRule> Rules { get; }
}

public sealed class ProgramRule
{
    public ProgramRule(
        string label,
        ProgramTrigger trigger,
        IReadOnlyList<ProgramAction> actions = null,
        GuidanceTaskSpec guidance = null,
        RuleTransition? then = null,
        RuleTransition? onFailure = null,
        MissionProgram handoff = null)
    {
        Handoff = handoff;
        Label = string.IsNullOrWhiteSpace(label) ? "rule" : label.Trim();
        Trigger = trigger;
        var acts = actions ?? Array.Empty<ProgramAction>();
        if (acts.Count > MissionProgram.MaxActionsPerRule)
            throw new ArgumentException(
                $"rule '{Label}' exceeds {MissionProgram.MaxActionsPerRule} actions");
        var a = new ProgramAction[acts.Count];
        for (var i = 0; i < acts.Count; i++)
            a[i] = acts[i];
        Actions = a;
        Guidance = guidance;
        // Unset transitions stay in the current phase.
        Then = then ?? RuleTransition.Stay;
        OnFailure = onFailure ?? RuleTransition.Stay;
    }

    public string Label { get; }
    public ProgramTrigger Trigger { get; }
    public IReadOnlyList<ProgramAction> Actions { get; }
    public GuidanceTaskSpec Guidance { get; }

    /// <summary>
    /// When the rule fires, this program is replaced by the handoff, and the
    /// handed-off sequence takes the vessel.
    /// </summary>
    public MissionProgram Handoff { get; }

    public RuleTransition Then { get; }
    public RuleTransition OnFailure { get; }
}

public readonly struct RuleTransition
{
    /// <summary>
    /// PhaseIndex is only read for GotoPhase; the other kinds keep -1.
    /// </summary>
    public RuleTransition(
        TransitionKind kind,
        int phaseIndex = -1,
        string message = null)
    {
        Kind = kind;
        PhaseIndex = phaseIndex;
        Message = message;
    }

    public static RuleTransition Stay { get; } =
        new RuleTransition(TransitionKind.Stay);

    public static RuleTransition Next { get; } =
        new RuleTransition(TransitionKind.NextPhase);

    public static RuleTransition Goto(int phaseIndex) =>
        new RuleTransition(TransitionKind.GotoPhase, phaseIndex);

    public static RuleTransition Success(string message = null) =>
        new RuleTransition(TransitionKind.EndSuccess, message: message);

    public static RuleTransition Failure(string message = null) =>
        new RuleTransition(TransitionKind.EndFailure, message: message);

    public TransitionKind Kind { get; }
    public int PhaseIndex { get; }
    public string Message { get; }
}

/// <summary>
/// A named instance group (role) the program acts on. Identity is the
/// binding, not the catalog: a role may name several parts of one type, and
/// its members are instance ids, so stage decomposition stays represented.
/// An empty <see cref="PartInstanceIds"/> with a non-empty CatalogId means
/// "bind at fire time to whatever this catalog id has remaining on the craft"
/// — the fallback used when the program is authored before decomposition.
/// </summary>
public sealed class RoleBinding
{
    /// <summary>
    /// The duplicate check below is pairwise, so a full 256-part role costs 32,640 comparisons.
    /// </summary>
    public const int MaxPartsPerRole = 256;

    public RoleBinding(
        string name,
        IReadOnlyList<string> partInstanceIds,
        string catalogId)
    {
        // Blank names become "role", which must still be unique within a program.
        Name = string.IsNullOrWhiteSpace(name) ? "role" : name.Trim();
        if (partInstanceIds.Count > MaxPartsPerRole)
            throw new ArgumentException(
                $"role '{Name}' exceeds {MaxPartsPerRole} parts");
        var ids = new string[partInstanceIds.Count];
        for (var i = 0; i < partInstanceIds.Count; i++)
        {
            ids[i] = partInstanceIds[i];
            for (var j = 0; j < i; j++)
                if (string.Equals(ids[j], ids[i], StringComparison.Ordinal))
                    throw new ArgumentException(
                        $"role '{Name}' binds part '{ids[i]}' twice");
        }
        PartInstanceIds = ids;
        CatalogId = catalogId;
    }

    public string Name { get; }
    public IReadOnlyList<string> PartInstanceIds { get; }
    public string CatalogId { get; }
}
