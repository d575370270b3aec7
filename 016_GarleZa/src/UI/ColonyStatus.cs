using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Sim;

namespace GarleZa.UI;

/// <summary>The Explore panel's colony section: this body's resources as the player's
/// colony sees them, its pads, refuelling and sharing. VIEW.md §16.</summary>
public sealed class ColonyStatus
{
    public string BodyId { get; private init; } = "";
    public string BodyName { get; private init; } = "";
    public IReadOnlyList<ColonyStatusRow> Rows { get; private init; } = Array.Empty<ColonyStatusRow>();
    public int HousingSeats { get; private init; }
    /// <summary>True when the player pays for supplies out of stored stock.</summary>
    public bool ResourceLimits { get; private init; }
    public bool ShowsMinesHint
    {
        get
        {
            foreach (var r in Rows)
                if (r.Mines > 0 && !r.Unlimited) return true;
            return false;
        }
    }
    /// <summary>True when housing places no limit here.</summary>
    public bool HousingUnlimited { get; private init; }
    /// <summary>Launch pads at this body.</summary>
    public int PadCount { get; private init; }
    /// <summary>The pad nearest the active craft: the one its next launch would use.</summary>
    public ColonyPad? NearestPad { get; private init; }
    /// <summary>What can be supplied onto that pad right now.</summary>
    public MaterialBill PadSupply { get; private init; }
    /// <summary>Material an EVA pack can weld with; null for any other craft.</summary>
    public MaterialBill? WeldSupply { get; private init; }
    public string PadSupplyLine
    {
        // With no nearest pad the line is empty even though PadSupply is zero.
        get => NearestPad == null ? "" : SupplyLine(Loc.T("Launch pad bins: "), PadSupply);
    }
    public string WeldSupplyLine => WeldSupply is { } w ? SupplyLine(Loc.T("Weld reach: "), w) : "";
    /// <summary>The craft a refuel would go to, or null when there is none.</summary>
    public string? RefuelTargetId { get; private init; }
    /// <summary>The refuel that source would allow: amount plus the budget it draws on.</summary>
    public ColonyRefuelQuote Refuel { get; private init; }
    /// <summary>
    /// Arm order matters. The stock-specific arms must precede the bare None arm. Without
    /// ResourceLimits, DepotEmpty and DepotThin fall through to the generic refusal text.
    /// </summary>
    public string RefuelLine => Refuel.Refusal switch
    {
        ColonyRefuelRefusal.NoFuelBudget when ResourceLimits => Loc.T("No stored fuel. Mine fuel or transfer it from a tanker."),
        ColonyRefuelRefusal.OverFuelBudget when ResourceLimits => Loc.T("Too little stored fuel for another refill."),
        ColonyRefuelRefusal.None when ResourceLimits => Loc.F("Refuel {0} from {1} stored fuel", Tonnes(Refuel.AddedKg), Tonnes(Refuel.BudgetKg)),
        ColonyRefuelRefusal.None => double.IsPositiveInfinity(Refuel.BudgetKg)
            ? Loc.F("Refuel {0}", Tonnes(Refuel.AddedKg))
            : Loc.F("Refuel {0}, up to the {1} fuel budget", Tonnes(Refuel.AddedKg), Tonnes(Refuel.BudgetKg)),
        ColonyRefuelRefusal.NoCraft => Loc.T("No craft nearby needs fuel."),
        _ => Loc.T(ColonyRefuel.Text(Refuel.Refusal)),
    };
    /// <summary>What the colony still needs, in the player's vocabulary.</summary>
    public string NextStepLine { get; private init; } = "";
    /// <summary>Why the nearest pad is blocked; empty when nothing blocks it.</summary>
    public string PadObstacleLine { get; private init; } = "";
    public string NearestFoundLine { get; private init; } = "";
    /// <summary>What is stored here, or how stored supplies are used when paying from stock.</summary>
    public string StorageLine { get; private init; } = "";

    /// <summary>Null when sharing does not apply to this body for the player; otherwise the
    /// player's current choice (VIEW.md section 16).</summary>
    public bool? SharesResources { get; private init; }
    public string SharingLine { get; private init; } = "";
    /// <summary>Why the sharing choice cannot be changed, or null when it can.</summary>
    public string? SharingLocked { get; private init; }
    /// <summary>Whether other players' mines and warehouses count toward this body's budget.</summary>
    public string OthersLine { get; private init; } = "";

    /// <summary>Whether you can actually send propellant over from here. The numbers under
    /// Refuel show what nearby craft would draw on, so they still appear while a source is
    /// unavailable; this decides whether the command works. VIEW.md §16.7.</summary>
    public bool CanRefuel => RefuelTargetId != null
        && Refuel.Refusal == ColonyRefuelRefusal.None;

    /// <summary>A body other than home with something of the player's on it: a founded
    /// colony, mines, pads, or anything in storage.</summary>
    public static bool IsColony(ColonyBudget colony)
    {
        // Home is never a colony here. Of decides home by its pads instead.
        if (colony.IsHome) return false;
        if (ColonyFounding.IsFounded(colony) || colony.Mines.Count > 0 || colony.Pads.Count > 0)
            return true;
        foreach (var k in ResourceKinds.All)
            if (colony.StorageKg(k) > 0) return true;
        return false;
    }

    /// <summary>The colony on the body the active craft is near, or null when there is
    /// nothing of the player's there to show.</summary>
    public static ColonyStatus? Of(WorldState world, Vessel active, string? playerKey,
        Func<string, string?>? nameOf = null, string? sharingLocked = null)
    {
        var body = ColonyBudget.NearBody(world, active);
        if (body == null) return null;
        var live = world.SolarSystem.TryById(body.Id);
        // The body found near the craft must be the same object the solar system holds under its
        // id. If the lookup returns a different instance or nothing, no status is shown.
        if (!ReferenceEquals(live, body)) return null;

        bool paysStock = ColonyStockPayment.Required(world, playerKey);
        ColonyStockSummary stock = paysStock
            ? ColonyStockPayment.Summary(world, body.Id, playerKey)
            : default;
        bool showsStock = paysStock && !stock.Amount.IsZero;

        // This skips measuring when there is neither hardware nor stock to show.
        if (!showsStock && !ColonyBudget.AnyHardwareOn(world, body)) return null;
        var colony = ColonyBudget.Measure(world, body, playerKey);
        // Home shows only once it has a pad. Other bodies show when IsColony holds. Stock to show
        // overrides both.
        if (!showsStock && (BodyResourceSummary.IsHomeWorld(body, world)
            ? colony.Pads.Count == 0
            : !IsColony(colony)))
            return null;

        var step = NextStep(colony);
        // Only a program whose rules explicitly set ResourceLimits to false gets this. A null
        // Program compares as null, not false, so the step above stays.
        if (!world.Progression.IsTraining && world.Progression.Program?.Rules.ResourceLimits == false)
            step = NextStep(0, null, colony.Pads.Count, unlimited: true);
        // When paying from stock, this overrides both earlier steps. Mines of every kind are
        // counted, including infinite ones. A kind counts as unstored when its stock capacity, not
        // its StorageKg, is zero.
        if (paysStock)
        {
            int deliveredMines = 0;
            ResourceKind? unstoredStock = null;
            foreach (var k in ResourceKinds.All)
            {
                deliveredMines += colony.MineCount(k);
                if (unstoredStock == null && colony.MineCount(k) > 0
                    && stock.Capacity[k] <= 0)
                    unstoredStock = k;
            }
            step = NextStep(deliveredMines, unstoredStock, colony.Pads.Count, false);
        }

        // The array has four slots, so ResourceKinds.All must have no more than four entries or
        // the loop below throws.
        var rows = new ColonyStatusRow[4];
        for (int i = 0; i < ResourceKinds.All.Length; i++)
        {
            var k = ResourceKinds.All[i];
            // Stock mode shows stored stock. Otherwise it shows the launch budget, which may be
            // positive infinity, and then the row is marked unlimited with no note.
            double amount = paysStock
                ? stock.Amount[k]
                : ColonyLaunch.BudgetOf(world, colony, playerKey)[k];
            var best = BodyResourceSummary.BestRegion(colony, k);
            rows[i] = new ColonyStatusRow(k, BodyResourceSummary.FormatBudget(amount),
                colony.MineCount(k),
                paysStock
                    ? StockNote(stock, k, colony.MinedKg(k))
                    : double.IsPositiveInfinity(amount) ? null : Note(colony, k, best, step),
                double.IsPositiveInfinity(amount),
                best.HasValue ? best.Value.Mines : 0,
                best.HasValue ? best.Value.Deposit.MineCap : 0,
                best.HasValue ? best.Value.Deposit.FullYieldMines : 0,
                best.HasValue ? best.Value.SharedMines : 0);
        }

        var pad = ColonyLaunch.NearestPad(world, colony, active.State.Position);
        var padSupply = pad == null
            ? MaterialBill.Zero
            : ColonyLaunch.Supply(world, pad, playerKey)?.Available ?? MaterialBill.Zero;
        // An obstacle is read only when there is a pad and ColonyLaunch.Site finds a site for it.
        var padObstacle = pad == null
            ? (PadObstacle?)null
            : ColonyLaunch.Site(world, pad)?.OnDeck();
        // Weld supply exists only for EVA packs; every other craft gets null.
        MaterialBill? weldSupply = active.Kind != VesselKind.Astronaut
            ? (MaterialBill?)null
            : GarleZa.Core.Sim.EvaConstruction.WeldSupply(world, active, playerKey).Available;

        var refuelTarget = ColonyRefuel.TargetFor(world, active, playerKey);
        // With no target, the quote carries zero amounts and a refusal: PrivateTimeline on a private
        // timeline, otherwise NoCraft (worded as no craft needing fuel).
        var refuel = refuelTarget != null
            ? ColonyRefuel.Quote(world, active, refuelTarget, playerKey)
            : new ColonyRefuelQuote(0, 0, 0,
                world.PrivateTimeline ? ColonyRefuelRefusal.PrivateTimeline : ColonyRefuelRefusal.NoCraft);

        // Sharing applies only in a shared world, for a player key other than the placeholder
        // tested here. Home counts only when paying from stock, and the player must have mines or
        // storage here. Null hides the choice.
        bool? sharesHere = world.SharedWorld && playerKey != null
                           && playerKey != "\0nobody"
                           && (!colony.IsHome || paysStock)
                           && colony.HasOwnMinesOrStorage
            ? world.ColonySharing.Shares(playerKey, body.Id) : null;

        return new ColonyStatus
        {
            ResourceLimits = paysStock,
            SharesResources = sharesHere,
            SharingLocked = sharesHere is null ? null : sharingLocked,
            SharingLine = sharesHere is bool s
                ? sharingLocked ?? SharingText(s, Loc.T(body.DisplayName))
                : "",
            OthersLine = colony.IsHome && !paysStock ? "" : paysStock
                ? OthersText(colony, nameOf ?? world.ColonySharing.NameOf, stockWording: true)
                : OthersText(colony, nameOf ?? world.ColonySharing.NameOf),
            BodyId = body.Id,
            BodyName = Loc.T(body.DisplayName),
            Rows = rows,
            HousingSeats = colony.HousingSeats,
            HousingUnlimited = ColonyLaunch.HousingUnlimited(world, colony),
            PadCount = colony.Pads.Count,
            NearestPad = pad,
            NextStepLine = step,
            NearestFoundLine = NearestFound(world, body, colony, active),
            StorageLine = paysStock ? Loc.T("Stored supplies are consumed by building, launches and refueling.") : StorageLineOf(colony),
            PadObstacleLine = padObstacle == null ? "" : ColonyLaunch.PadBlockedText(padObstacle.Value.Name),
            PadSupply = padSupply,
            WeldSupply = weldSupply,
            RefuelTargetId = refuelTarget?.Id,
            Refuel = refuel,
        };
    }

    /// <summary>The next step for a colony: counts its mines, finds the first finite
    /// resource whose mines have no storage, and whether every resource is unlimited.</summary>
    public static string NextStep(ColonyBudget colony)
    {
        int mines = 0;
        ResourceKind? unstored = null;
        bool unlimited = true;
        foreach (var k in ResourceKinds.All)
        {
            mines += colony.MineCount(k);
            // Infinite kinds still add to the mine count. They never make the colony limited and
            // never ask for storage.
            if (colony.IsInfinite(k)) continue;
            unlimited = false;
            if (unstored == null && colony.MineCount(k) > 0
                && colony.StorageKg(k) <= 0) unstored = k;
        }
        return NextStep(mines, unstored, colony.Pads.Count, unlimited);
    }

    /// <summary>What the colony still needs, in the player's vocabulary (VIEW.md §15).
    /// When unlimited, only the missing launch pad is reported.</summary>
    public static string NextStep(int countedMines, ResourceKind? unstored, int pads, bool unlimited = false)
    {
        // Order gives the player one step at a time: a mine first, then its storage, then a pad.
        // Unlimited skips the first two.
        if (!unlimited && countedMines == 0) return Loc.T("Next: deploy a Mining Rig in a found ore region");
        if (!unlimited && unstored is { } kind) return StorageStep(kind);
        if (pads == 0) return Loc.T("Next: weld a Launch Pad to BUILD ROCKET");
        return "";
    }

    private static string StorageStep(ResourceKind kind)
        => Loc.F("Next: land or weld {0}", ProspectText.StorageNeeded(kind));

    private static string NearestFound(WorldState world, CelestialBody body,
        ColonyBudget colony, Vessel active)
    {
        if (colony.IsHome || colony.IsCheat) return "";
        var deposits = ResourceDeposits.Of(body, world.SurveyView);
        double craft = Math.Atan2(active.State.Position.Y, active.State.Position.X);
        Span<int> best = stackalloc int[4];
        Span<double> bestAway = stackalloc double[4];
        best.Fill(-1);
        for (int i = 0; i < deposits.Count; i++)
        {
            var deposit = deposits[i];
            // The kind's numeric value indexes the four-slot spans, so kinds must fit in 0 to 3. A
            // slot holding -1 means no candidate yet.
            int slot = (byte)deposit.Kind;
            // Skipped: kinds already mined or infinite, unrevealed deposits, and deposits that
            // already carry a mine.
            if (colony.MineCount(deposit.Kind) > 0 || colony.IsInfinite(deposit.Kind)
                || !world.SurveyView.IsRevealed(deposit) || Mined(colony, deposit))
                continue;
            double away = Math.Abs(ResourceDeposits.Delta(craft, deposit.CenterAngle));
            if (best[slot] < 0 || away < bestAway[slot])
            {
                best[slot] = i;
                bestAway[slot] = away;
            }
        }

        string? text = null;
        // Output follows ResourceKinds.All order, not deposit order. Parts after the first are
        // joined with a middle dot under a single caption.
        for (int i = 0; i < ResourceKinds.All.Length; i++)
        {
            int slot = (byte)ResourceKinds.All[i];
            if (best[slot] < 0) continue;
            var deposit = deposits[best[slot]];
            // The angular offset times the radius gives surface distance, less the deposit's
            // half-width. For example, 0.01 rad on a 600000 m radius is 6000 m; less a 1000 m
            // half-width, that leaves 5000 m. The clamp at zero makes a craft inside a deposit
            // read "here".
            double meters = Math.Max(0,
                bestAway[slot] * body.Radius - deposit.HalfWidthMeters);
            var part = $"{ProspectText.RowLabel(deposit.Kind, deposit.Richness)} {Away(meters)}";
            text = text == null ? Loc.F("Nearest found: {0}", part) : $"{text} · {part}";
        }
        return text ?? "";
    }

    private static string Away(double meters)
    {
        // The negated test also sends NaN to "here".
        if (!(meters > 0)) return Loc.T("here");
        ProspectText.Distance(meters, out var value, out var unit);
        return $"{value} {unit}";
    }

    private static bool Mined(ColonyBudget colony, ResourceDeposit deposit)
    {
        for (int i = 0; i < colony.Mines.Count; i++)
            if (colony.Mines[i].Deposit.Id == deposit.Id) return true;
        return false;
    }

    /// <summary>Storage and yield notes for a row. The storage note is dropped when the
    /// next-step line already asks for that storage.</summary>
    private static string? Note(ColonyBudget colony, ResourceKind kind,
        ColonyRegion? region, string nextStep)
    {
        string? storage = StorageNote(colony, kind);
        // This compares the localized sentence itself. If NextStep already asks for this kind's
        // storage and none is stored, the row would repeat it.
        if (nextStep == StorageStep(kind) && colony.StorageKg(kind) <= 0) storage = null;
        string? yield = null;
        // The yield note appears only on finite kinds whose best region holds more mines than full
        // yield allows.
        if (region is { } r && r.Mines > r.Deposit.FullYieldMines
            && !colony.IsInfinite(kind))
            yield = Loc.F("Mines past {0} on a region yield less, the newest {1}",
                r.Deposit.FullYieldMines,
                ProspectText.Percent(ResourceDeposits.MineYield(r.Deposit, r.Mines)));
        if (storage == null) return yield;
        return yield == null ? storage : $"{storage}\n{yield}";
    }

    /// <summary>What storage does for one resource's next mines, or null when
    /// there is nothing to say.</summary>
    public static string? StorageNote(ColonyBudget colony, ResourceKind kind)
    {
        if (colony.IsInfinite(kind)) return null;
        double stored = colony.StorageKg(kind);
        double mined = colony.MinedKg(kind);
        double short_ = colony.StorageShortKg(kind);
        // A storage shortfall at the mine cap outranks the other notes. Mined at or below stored,
        // including both zero, gives no note.
        if (short_ > 0)
            return Loc.F("Mine cap reached: {0} more storage makes it unlimited", Tonnes(short_));
        if (mined <= stored) return null;
        return stored > 0
            ? Loc.F("Storage holds {0} of the {1} mined", Tonnes(stored), Tonnes(mined))
            : Loc.F("Mines add nothing until you land or weld {0}", ProspectText.StorageNeeded(kind));
    }

    private static string StorageLineOf(ColonyBudget colony)
    {
        if (colony.IsHome) return "";
        List<string>? parts = null;
        foreach (var k in ResourceKinds.All)
        {
            double kg = colony.StorageKg(k);
            if (kg <= 0) continue;
            (parts ??= new List<string>()).Add($"{Loc.T(ResourceKinds.Name(k))} {Tonnes(kg)}");
        }
        return parts == null ? "" : Loc.F("Storage: {0}", string.Join(" · ", parts));
    }

    private static string SupplyLine(string caption, MaterialBill supply)
    {
        var parts = new List<string>();
        foreach (var k in ResourceKinds.Materials)
        {
            // Amounts under 1 are left out. If nothing reaches 1, the caption is dropped too and
            // the line is empty.
            if (supply[k] >= 1)
                parts.Add($"{Loc.T(ResourceKinds.Name(k))} {Tonnes(supply[k])}");
        }
        return parts.Count == 0 ? "" : caption + string.Join(" · ", parts);
    }

    /// <summary>Stored stock against its capacity, naming any overflow and the production
    /// rate (VIEW.md §16, MATERIALS.md §8).</summary>
    public static string? StockNote(ColonyStockSummary stock, ResourceKind kind,
        double potentialKgPerHour)
    {
        // Null only when amount, capacity and rate are all non-positive.
        if (stock.Amount[kind] <= 0 && stock.Capacity[kind] <= 0 && potentialKgPerHour <= 0)
            return null;
        var text = Loc.F("Capacity {0}", Tonnes(stock.Capacity[kind]));
        // Overflow outranks the full message. Zero capacity never reads as full.
        if (stock.Overflow[kind] > 0)
            text += Loc.F(" Over capacity by {0}; surplus is retained. Use supplies or restore storage.", Tonnes(stock.Overflow[kind]));
        else if (stock.FreeCapacity[kind] <= 0 && stock.Capacity[kind] > 0)
            text += Loc.T(" Storage full; production paused.");
        if (potentialKgPerHour > 0)
            text += Loc.F(" · up to {0}/sim h", Tonnes(potentialKgPerHour));
        return text;
    }

    /// <summary>The per-body sharing choice the panel shows and the command
    /// sets; shared so the sentence cannot drift between the two.</summary>
    public static string SharingText(bool shares, string bodyName) => shares
        ? Loc.F("Share resources on: other players on {0} can use your mines and warehouses.", bodyName)
        : Loc.F("Share resources off: only you can use your mines and warehouses on {0}.", bodyName);

    /// <summary>Which other players count here, phrased for what was asked (VIEW.md §16):
    /// a propellant budget, or available stock. Empty when there is nobody to mention;
    /// at most two private players are named, the rest are counted.</summary>
    public static string OthersText(ColonyBudget colony,
        Func<string, string?> nameOf, bool stockWording = false)
    {
        string? sharing = colony.SharingPlayers.Count == 0
            ? null
            : stockWording
            ? Loc.P(colony.SharingPlayers.Count,
                "Available stock here includes {0} other player's mines and warehouses.",
                "Available stock here includes {0} other players' mines and warehouses.")
            : Loc.P(colony.SharingPlayers.Count,
                "Your budget here includes {0} other player's mines and warehouses.",
                "Your budget here includes {0} other players' mines and warehouses.");

        var private_ = colony.PrivatePlayers;
        if (private_.Count == 0) return sharing ?? "";

        var names = new List<string>();
        int unnamed = 0;
        foreach (var key in private_)
        {
            // At most two players are named. Any whose lookup gives null or empty text are
            // counted, as are all past the first two. For example, A named, B unnamed, C and D
            // named gives "A, C and 2 more".
            if (names.Count < 2 && nameOf(key) is { Length: > 0 } name) names.Add(name);
            else unnamed++;
        }
        // No names with one unnamed player reads "Another player". Names with none unnamed reads
        // one or both names.
        string privateText = names.Count == 0
            ? unnamed == 1 ? Loc.T("Another player keeps their mines and warehouses private.") : Loc.F("{0} other players keep their mines and warehouses private.", unnamed)
            : unnamed == 0
                ? names.Count == 1 ? Loc.F("{0} keeps their mines and warehouses private.", names[0])
                    : Loc.F("{0} and {1} keep their mines and warehouses private.", names[0], names[1])
                : Loc.F("{0} and {1} more keep their mines and warehouses private.", string.Join(", ", names), unnamed);
        return sharing == null ? privateText : $"{sharing}\n{privateText}";
    }

    public static string Tonnes(double kg) => BodyResourceSummary.FormatBudget(kg);
    public string HousingLine => HousingUnlimited ? Loc.T("Unlimited") : Seats(HousingSeats);
    public static string Seats(int seats) => Loc.P(seats, "{0} seat", "{0} seats");

    /// <summary>Everything the panel reads off this model, folded into one
    /// number: the surface skips a full redraw when it matches last paint.</summary>
    public int Signature()
    {
        // HashCode is seeded per process, so signatures are only comparable within one run. Any
        // new property the panel reads must be added here, or changes to it will not redraw.
        var h = new HashCode();
        h.Add(BodyId);
        foreach (var r in Rows) h.Add(r);
        h.Add(HousingSeats);
        h.Add(HousingUnlimited);
        h.Add(ResourceLimits);
        h.Add(PadCount);
        h.Add(NearestPad);
        h.Add(PadSupplyLine);
        h.Add(PadObstacleLine);
        h.Add(NextStepLine);
        h.Add(NearestFoundLine);
        h.Add(StorageLine);
        h.Add(WeldSupplyLine);
        h.Add(RefuelTargetId);
        h.Add(RefuelLine);
        h.Add(CanRefuel);
        h.Add(SharesResources);
        h.Add(SharingLocked);
        h.Add(SharingLine);
        h.Add(OthersLine);
        return h.ToHashCode();
    }
}
