/*
 * Converts simulation state to and from System.Text.Json nodes for multiplayer messages: colony
 * stocks and owners, world items such as ropes, survey, flags and rocks, one-shot effect events,
 * thrown rocks, vessel motion and snapshots. Encoders build a NetProtocol message and set only the
 * fields a receiver needs, often leaving out false or default values. The matching decoders read
 * those fields back with NetProtocol helpers and check ranges and counts against the constants
 * declared here. A bad effect is dropped by returning null, while a bad colony stock or
 * recovered-craft payload throws JsonException before ApplyWorldItems changes anything. Signature
 * and shape methods fold hashes with the multiply-by-31 pattern, and HullKey fingerprints the
 * vessel state whose change calls for a whole-craft resend.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Persistence;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;

namespace GarleZa.Net;

/// <summary>The ship's state as the wire shows it.</summary>
public static class VesselWire
{
    /// <summary>Cap on colony stock rows decoded from one frame.</summary>
    public const int MaxColonyStockRows = 16384;

    /// <summary>How far a resting vessel may be from the sender to serve as its motion anchor.</summary>
    public const double AnchorRangeMetres = 5000d;

    /// <summary>Most crushed part ids carried by one crush effect.</summary>
    public const int MaxCrushedPartIds = 24;

    /// <summary>Longest crushed part id carried on the wire.</summary>
    public const int MaxCrushedPartIdLength = 64;

    /// <summary>Total characters of crushed part ids carried by one crush effect.</summary>
    public const int MaxCrushedPartIdChars = 512;

    public const double HotPartKelvin = 400d;

    /// <summary>
    /// Builds the authority's stock record for the current system. Entries on a body this solar
    /// system cannot find are skipped, but in a shared world an entry with no owner key throws
    /// rather than being dropped. The filtered entries are copied into a fresh ColonyStockBook
    /// through RestoreEntry, so ColonyStockCodec encodes only that set. The system id travels next
    /// to the records so DecodeColonyStocks can refuse records meant for another system.
    /// </summary>
    internal static JsonObject EncodeColonyStocks(WorldState world)
    {
        GarleZa.Core.Colony.ColonyStockBook stocks = new();
        for (int index = 0; index < world.ColonyStocks.Count; index++)
        {
            GarleZa.Core.Colony.ColonyStock entry = world.ColonyStocks.At(index);
            if (world.SolarSystem.TryById(entry.Key.BodyId) == null)
                continue;
            if (world.SharedWorld && entry.Key.OwnerKey == null)
                throw new System.InvalidOperationException(
                    "A shared colony stock needs a canonical owner.");
            stocks.RestoreEntry(entry.Key, entry.Amount, entry.Capacity);
        }
        return new JsonObject
        {
            ["system"] = world.Galaxy.CurrentSystemId,
            ["records"] = GarleZa.Persistence.ColonyStockCodec.Encode(stocks)
        };
    }

    /// <summary>
    /// Reverse of EncodeColonyStocks, and all-or-nothing. The caller gets either a book in which
    /// every entry passed the checks or a JsonException, never a partial book. ApplyWorldItems
    /// relies on this by decoding the stocks before it changes the world.
    /// </summary>
    internal static GarleZa.Core.Colony.ColonyStockBook DecodeColonyStocks(
        WorldState world, JsonNode node)
    {
        JsonObject? root = node as JsonObject;
        // The frame is rejected before decoding if it is not an object, has no string system id,
        // names a system other than the current one, lacks a records array, or holds more than
        // MaxColonyStockRows rows. For example, 16384 rows pass this check and 16385 throw without
        // ColonyStockCodec ever seeing them.
        if (root == null
            || root["system"] is not JsonValue system
            || !system.TryGetValue<string>(out string? systemId)
            || systemId != world.Galaxy.CurrentSystemId
            || root["records"] is not JsonArray records
            || records.Count > MaxColonyStockRows)
            throw new JsonException("Invalid colony stock authority or payload size.");

        var book = GarleZa.Persistence.ColonyStockCodec.Decode(records);
        // Second pass over the decoded book: a single entry on an unknown body, or one without an
        // owner in a shared world, rejects the whole frame.
        for (int index = 0; index < book.Count; index++)
        {
            GarleZa.Core.Colony.ColonyStock entry = book.At(index);
            if (world.SolarSystem.TryById(entry.Key.BodyId) == null
                || (world.SharedWorld && entry.Key.OwnerKey == null))
                throw new JsonException("Colony stock belongs to a different authority.");
        }
        return book;
    }

    /// <summary>Content version of the authority's stocks, for the periodic save record rather than for every tick.</summary>
    public static long ColonyStockSignature(WorldState world)
    {
        // Starts at 17 and folds total * 31 + hash over entries whose body exists, in book order,
        // so the same entries in a different order give a different value. Entries on unknown
        // bodies leave no mark, matching what EncodeColonyStocks would send.
        long total = 17;
        for (int index = 0; index < world.ColonyStocks.Count; index++)
        {
            GarleZa.Core.Colony.ColonyStock entry = world.ColonyStocks.At(index);
            if (world.SolarSystem.TryById(entry.Key.BodyId) != null)
                total = total * 31 + entry.GetHashCode();
        }
        return total;
    }

    /// <summary>One event's visual: the name it's drawn under.</summary>
    public static JsonObject? EncodeFx(SimEvent ev)
    {
        // Tests the event's type in a fixed order and returns the message for the first match.
        // Event types not listed here give null, as do a few listed cases noted below, so callers
        // must treat null as nothing to send. Each message is an "fx" message whose "kind" string
        // selects the branch in DecodeFx. Boolean extras are written only when true, which is why
        // the decoder reads them with a false default.
        if (ev is StageSeparatedEvent stage)
        {
            JsonObject ack = NetProtocol.Message("fx");
            ack["kind"] = "stage";
            ack["id"] = stage.OriginVesselId;
            // "rad" is present only for a radial separator. DecodeFx picks RadialSeparator when it
            // is present and AxialSeparator when it is not.
            if (stage.IsRadialSeparator) ack["rad"] = true;
            return ack;
        }
        if (ev is FairingJettisonedEvent fairing)
        {
            JsonObject message = NetProtocol.Message("fx");
            message["kind"] = "fairing";
            message["id"] = fairing.OriginVesselId;
            return message;
        }
        if (ev is DockedEvent dock)
        {
            JsonObject message = NetProtocol.Message("fx");
            message["kind"] = "dock";
            // The host vessel goes in "id" and the guest in "gid". DecodeFx builds its
            // CraftHeardEvent from "id" alone.
            message["id"] = dock.HostVesselId;
            message["gid"] = dock.GuestVesselId;
            return message;
        }
        if (ev is UndockedEvent undock)
        {
            JsonObject message = NetProtocol.Message("fx");
            message["kind"] = "undock";
            message["id"] = undock.SourceVesselId;
            message["fid"] = undock.FreedVesselId;
            return message;
        }
        if (ev is ParachuteDeployedEvent chute)
        {
            JsonObject o = NetProtocol.Message("fx");
            o["kind"] = "chute";
            o["id"] = chute.VesselId;
            // The three chute flags appear only when true. The speed is always written because
            // DecodeFx reads "spd" for every craft sound kind.
            if (chute.FullDeploy) o["full"] = true;
            if (chute.LowClearance) o["low"] = true;
            if (chute.AutoFullDeploy) o["auto"] = true;
            o["spd"] = chute.SpeedMps;
            return o;
        }
        if (ev is ParachuteCutEvent cut)
        {
            JsonObject snip = NetProtocol.Message("fx");
            snip["kind"] = "chutecut";
            snip["id"] = cut.VesselId;
            return snip;
        }
        if (ev is ParachuteDeployRefusedEvent refused)
        {
            JsonObject no = NetProtocol.Message("fx");
            no["kind"] = "chuterefused";
            no["id"] = refused.VesselId;
            // The refusal reason travels as the enum's integer value, and DecodeFx casts it back
            // to ParachuteDeployResult only for this kind. "lim" is left out when the limit is
            // zero or negative.
            no["why"] = (int)refused.Reason;
            if (refused.Limit > 0) no["lim"] = refused.Limit;
            return no;
        }
        if (ev is EvaExitedEvent eva)
        {
            JsonObject o = NetProtocol.Message("fx");
            o["kind"] = "eva";
            o["id"] = eva.SourceVesselId;
            o["gid"] = eva.AstronautVesselId;
            o["name"] = eva.CrewName;
            return o;
        }
        if (ev is FlagPlantedEvent flag)
        {
            // A flag with no astronaut vessel produces no message at all, because the message is
            // keyed by the suit's id.
            string? suit = flag.AstronautVesselId;
            if (suit == null) return null;
            JsonObject o = NetProtocol.Message("fx");
            o["kind"] = "flag";
            o["id"] = suit;
            o["name"] = flag.FlagName;
            return o;
        }
        if (ev is FlagPlantRefusedEvent planted)
        {
            JsonObject no = NetProtocol.Message("fx");
            no["kind"] = "flagrefused";
            no["id"] = planted.AstronautVesselId;
            no["why"] = (int)planted.Reason;
            return no;
        }
        // All EVA part steps share the single kind "evabuild" and differ only by "step", which
        // DecodeEvaFx switches on. EvaFx writes the name and position only when they are given.
        if (ev is EvaPartTakenEvent took)
            return EvaFx("take", took.VesselId, took.PartName, took.WorldPosition);
        if (ev is EvaPartPlacedEvent placed)
        {
            JsonObject o = EvaFx("place", placed.VesselId, placed.PartName, placed.WorldPosition);
            if (placed.Moved) o["moved"] = true;
            if (placed.Staged) o["staged"] = true;
            return o;
        }
        if (ev is EvaPartDroppedEvent dropped)
            return EvaFx("drop", dropped.VesselId, dropped.PartName, dropped.WorldPosition);
        if (ev is EvaItemMovedEvent moved)
            return EvaFx(moved.Stored ? "store" : "retrieve", moved.VesselId, moved.PartName, null);
        if (ev is EvaWeldedEvent welded)
        {
            // A weld report sends "n" parts welded out of "of" planned, and DecodeEvaFx drops any
            // report that breaks 0 <= n <= of <= 16. The sequence and both bills are written only
            // when non-zero. "made" lists [vesselId, partId] pairs, and DecodeWeldMade accepts it
            // only when it holds exactly n pairs.
            JsonObject o = EvaFx("weld", welded.VesselId, null, null);
            o["n"] = welded.PartCount;
            o["of"] = welded.Planned;
            if (welded.Sequence > 0) o["seq"] = welded.Sequence;
            // A bill is a four-number array in the order metal, rare, exotic, fuel, which
            // DecodeBill reads back by position.
            if (!welded.Cost.IsZero) o["cost"] = Bill(welded.Cost);
            if (!welded.Spent.IsZero) o["spent"] = Bill(welded.Spent);
            if (welded.CratesPaid) o["crates"] = true;
            if (welded.Made.Count > 0)
            {
                var made = new JsonArray();
                foreach (WeldMadePart part in welded.Made)
                    made.Add(new JsonArray { part.VesselId, part.PartId });
                o["made"] = made;
            }
            return o;
        }
        if (ev is EvaParachuteRepackedEvent repacked)
            return EvaFx("repack", repacked.VesselId, null, null);
        if (ev is GarleZa.Core.Colony.DepositRevealedEvent deposit)
        {
            JsonObject o = NetProtocol.Message("fx");
            o["kind"] = "deposit";
            o["id"] = deposit.DepositId;
            o["body"] = deposit.BodyId;
            o["res"] = (int)deposit.Kind;
            // Richness goes out as it stands. DecodeFx accepts only 1 to 3 and uses 1 when the
            // field is missing.
            o["rich"] = deposit.Richness;
            // "how" is left out for Telescope (0), so a missing "how" has to decode as Telescope.
            if (deposit.Method != GarleZa.Core.Colony.RevealMethod.Telescope) o["how"] = (int)deposit.Method;
            return o;
        }
        if (ev is GarleZa.Core.Colony.SectorSampledEvent sampled)
        {
            JsonObject o = NetProtocol.Message("fx");
            o["kind"] = "sampled";
            // "id" is left out when no vessel did the sampling. DecodeFx reads it with OptStr, so
            // the vessel id comes back null.
            if (sampled.VesselId != null) o["id"] = sampled.VesselId;
            o["body"] = sampled.BodyId;
            o["sector"] = sampled.Sector;
            o["found"] = sampled.Found;
            return o;
        }
        if (ev is EvaBuildRefusedEvent refusedBuild)
        {
            JsonObject o = EvaFx("refused", refusedBuild.VesselId, null, null);
            o["op"] = (int)refusedBuild.Op;
            o["why"] = (int)refusedBuild.Refusal;
            if (refusedBuild.Sequence > 0) o["seq"] = refusedBuild.Sequence;
            return o;
        }
        if (ev is ColonyRefueledEvent refueled)
        {
            JsonObject o = NetProtocol.Message("fx");
            o["kind"] = "refuel";
            o["id"] = refueled.VesselId;
            o["kg"] = refueled.Kg;
            return o;
        }
        if (ev is ColonyRefuelRefusedEvent refuelRefused)
        {
            JsonObject o = NetProtocol.Message("fx");
            o["kind"] = "refuelrefused";
            o["id"] = refuelRefused.VesselId;
            o["why"] = (int)refuelRefused.Refusal;
            return o;
        }
        // A bomb refusal is sent only with a non-empty vessel id; a null or empty id yields no
        // message.
        if (ev is BombRefusedEvent bobRefused && bobRefused.VesselId?.Length > 0)
        {
            JsonObject o = NetProtocol.Message("fx");
            o["kind"] = "bombrefused";
            o["id"] = bobRefused.VesselId;
            return o;
        }
        if (ev is CargoBayToggledEvent bay)
        {
            JsonObject o = NetProtocol.Message("fx");
            // One event type maps to two kinds by direction, so the decoder needs no extra field
            // to tell opening from closing.
            o["kind"] = bay.Opening ? "bayopen" : "bayclose";
            o["id"] = bay.OriginVesselId;
            return o;
        }
        if (ev is NukeDetonatedEvent nuke)
        {
            JsonObject o = NetProtocol.Message("fx");
            o["kind"] = "nuke";
            o["b"] = nuke.BodyId;
            o["px"] = nuke.Position.X;
            o["py"] = nuke.Position.Y;
            o["kt"] = nuke.YieldKilotons;
            if (nuke.VesselId != null) o["id"] = nuke.VesselId;
            // "is" is left out when the scale is exactly 1, and DecodeFx's default of 1 restores
            // that value.
            if (nuke.ImpulseScale != 1d) o["is"] = nuke.ImpulseScale;
            if (nuke.Conventional) o["cv"] = true;
            return o;
        }
        if (ev is TerrainRestoredEvent restored)
        {
            JsonObject o = NetProtocol.Message("fx");
            o["kind"] = "restore_terrain";
            var bodies = new JsonArray();
            // Each body id becomes a string element. On decode, any element that is not a string
            // is skipped.
            foreach (string bodyId in restored.BodyIds) bodies.Add(JsonValue.Create(bodyId));
            o["bodies"] = bodies;
            return o;
        }
        if (ev is DigCarvedEvent dug)
        {
            JsonObject o = NetProtocol.Message("fx");
            o["kind"] = "dig";
            o["b"] = dug.BodyId;
            o["id"] = dug.VesselId;
            // The cut start goes in px/py, the same pair DecodeFx reads once as the shared centre
            // for all positioned kinds, and the end goes in ex/ey.
            o["px"] = dug.CutStart.X;
            o["py"] = dug.CutStart.Y;
            o["ex"] = dug.CutEnd.X;
            o["ey"] = dug.CutEnd.Y;
            o["r"] = dug.Radius;
            o["d"] = dug.Depth;
            return o;
        }
        if (ev is VesselShatteredEvent shattered)
        {
            JsonObject o = NetProtocol.Message("fx");
            o["kind"] = "shatter";
            o["id"] = shattered.OriginVesselId;
            o["px"] = shattered.WorldPosition.X;
            o["py"] = shattered.WorldPosition.Y;
            o["span"] = shattered.SpanMetres;
            o["spd"] = shattered.ImpactSpeed;
            o["ivx"] = shattered.ImpactVelocity.X;
            o["ivy"] = shattered.ImpactVelocity.Y;
            o["fuel"] = shattered.ExplodingFuelMassKg;
            o["snd"] = (int)shattered.ExplosionSound;
            // The body id and the part count are optional. "nx"/"ny" are written only when a
            // surface normal exists, and DecodeFx rebuilds the nullable normal from whether "nx"
            // is there.
            if (shattered.BodyId != null) o["b"] = shattered.BodyId;
            if (shattered.ShatteredPartCount > 0) o["n"] = shattered.ShatteredPartCount;
            if (shattered.SurfaceNormal is {} shatteredNormal)
            {
                o["nx"] = shatteredNormal.X;
                o["ny"] = shatteredNormal.Y;
            }
            return o;
        }
        if (ev is VesselSignalLostEvent lost)
        {
            JsonObject o = NetProtocol.Message("fx");
            o["kind"] = "lost";
            o["id"] = lost.VesselId;
            if (lost.Intentional) o["int"] = true;
            // Maps each cause type to a short code plus one text string, and DecodeLost maps the
            // code back to the same type. For example, ImpactWithVessel sends "vessel" with the
            // other vessel's name as text. A cause type not listed here is sent as "body" with no
            // text, which DecodeLost turns into ImpactWithBody with an empty body name.
            var (cause, text) = lost.Cause switch
            {
                GarleZa.Core.Sim.OverheatInAtmosphere heat => ("heat", heat.BodyName),
                ImpactWithBody impact => ("body", impact.BodyName),
                CrossedEventHorizon swallowed => ("horizon", swallowed.BodyName),
                TornApartByTides torn => ("tides", torn.BodyName),
                BurnedByStellarBeam lit => ("beam", lit.BodyName),
                BurnedByStarHeat baked => ("starheat", baked.BodyName),
                ImpactWithVessel hit => ("vessel", hit.OtherVesselName),
                AstronautDied astronaut => ("eva", astronaut.Reason),
                CrewLost manned => ("crew", manned.Reason),
                FlightTerminated => ("fts", null),
                EngineFailedInAir air => ("air", air.EngineName),
                ShotDown downed => ("shot", downed.AttackerName),
                SailTornByAir sail => ("sail", sail.BodyName),
                _ => ("body", null)
            };
            o["cause"] = cause;
            if (text != null) o["text"] = text;
            // EngineFailedInAir needs two strings, so the engine name rides in "text" and the body
            // name goes in a separate "body" field that only the "air" branch of DecodeLost reads.
            if (lost.Cause is EngineFailedInAir airCause) o["body"] = airCause.BodyName;
            return o;
        }
        if (ev is CrewDiedEvent died)
        {
            JsonObject o = NetProtocol.Message("fx");
            o["kind"] = "died";
            o["id"] = died.VesselId;
            o["name"] = died.CrewName;
            // The cause text is always written, even when empty. DecodeFx turns a missing one into
            // "".
            o["text"] = died.Cause;
            if (died.WasEva) o["suit"] = true;
            return o;
        }
        if (ev is PartShotEvent shot)
        {
            JsonObject o = NetProtocol.Message("fx");
            o["kind"] = "shot";
            o["id"] = shot.VesselId;
            // Shot and overheat messages carry the part instance id, the body and the world
            // position. DecodeFx reads "part" with OptStr and uses "" when it is absent.
            o["part"] = shot.PartInstanceId;
            o["b"] = shot.BodyId;
            o["px"] = shot.WorldPosition.X;
            o["py"] = shot.WorldPosition.Y;
            if (shot.Beam) o["beam"] = true;
            return o;
        }
        if (ev is PartDestroyedByOverheatEvent overheated)
        {
            JsonObject o = NetProtocol.Message("fx");
            o["kind"] = "heat";
            o["id"] = overheated.VesselId;
            o["part"] = overheated.PartInstanceId;
            o["b"] = overheated.BodyId;
            o["px"] = overheated.WorldPosition.X;
            o["py"] = overheated.WorldPosition.Y;
            return o;
        }
        if (ev is PartsCrushedEvent crushed)
        {
            JsonObject o = NetProtocol.Message("fx");
            o["kind"] = "crush";
            o["id"] = crushed.VesselId;
            if (crushed.BodyId != null) o["b"] = crushed.BodyId;
            o["px"] = crushed.WorldPosition.X;
            o["py"] = crushed.WorldPosition.Y;
            o["span"] = crushed.SpanMetres;
            o["spd"] = crushed.ImpactSpeed;
            o["ivx"] = crushed.ImpactVelocity.X;
            o["ivy"] = crushed.ImpactVelocity.Y;
            o["fuel"] = crushed.ExplodingFuelMassKg;
            o["snd"] = (int)crushed.ExplosionSound;
            // "blast" appears only when true. The ids and the count are added by
            // EncodeCrushedParts, so a crush with no parts carries neither "n" nor "parts".
            if (crushed.Blast) o["blast"] = true;
            if (crushed.SurfaceNormal is {} normal)
            {
                o["nx"] = normal.X;
                o["ny"] = normal.Y;
            }
            EncodeCrushedParts(o, crushed);
            return o;
        }
        return null;
    }

    /// <summary>Copyable, bounded ids from this crush batch (rest on legacy count).</summary>
    private static void EncodeCrushedParts(JsonObject o, PartsCrushedEvent crushed)
    {
        // Writes nothing for a zero count. Otherwise "n" carries the full PartCount even when only
        // some ids fit, so the receiver still knows the total. At most MaxCrushedPartIds ids of 1
        // to 64 characters are listed, within a 512-character total. Example: ids of 60 characters
        // each fit 8 times (480 characters), because a ninth would need 540.
        int total = crushed.PartCount;
        if (total == 0)
            return;
        o["n"] = total;
        var copies = new JsonArray();
        int charBudget = MaxCrushedPartIdChars;
        foreach (string? id in crushed.CrushedPartIds)
        {
            if (copies.Count >= MaxCrushedPartIds)
                break;
            // Empty or overlong ids are skipped and the loop continues. Running out of character
            // budget stops the loop instead, so after one id fails the budget no later id is
            // added. Example: with 500 characters used, a 20-character id ends the list even if a
            // 5-character id follows it.
            if (string.IsNullOrEmpty(id) || id.Length > MaxCrushedPartIdLength)
                continue;
            if (charBudget - id.Length < 0)
                break;
            charBudget -= id.Length;
            copies.Add(JsonValue.Create(id));
        }
        // "parts" is left out when no id qualified, and DecodeCrushedParts then returns an empty
        // list.
        if (copies.Count > 0)
            o["parts"] = copies;
    }

    /// <summary>
    /// Reads back at most MaxCrushedPartIds string entries of 1 to 64 characters each. Non-string
    /// elements and ids of bad length are skipped, and a missing or non-array "parts" gives an
    /// empty list. The total character budget is not checked again on this side.
    /// </summary>
    private static List<string> DecodeCrushedParts(JsonObject o)
    {
        var copies = new List<string>();
        if (o["parts"] is not JsonArray arr)
            return copies;
        foreach (JsonNode? node in arr)
        {
            if (copies.Count >= MaxCrushedPartIds)
                break;
            if (node is not JsonValue value || !value.TryGetValue<string>(out string? id))
                continue;
            int len = id?.Length ?? 0;
            if (len <= 0 || len > MaxCrushedPartIdLength)
                continue;
            copies.Add(id!);
        }
        return copies;
    }

    /// <summary>
    /// Rebuilds the cause from the code that EncodeFx's "lost" branch wrote. A missing "text"
    /// becomes "", and any unknown or missing code, including "body", falls through to
    /// ImpactWithBody. WasActive comes from the caller rather than from the wire, and "int"
    /// defaults to false.
    /// </summary>
    public static VesselSignalLostEvent DecodeLost(JsonObject o, bool wasActive)
    {
        string text = NetProtocol.OptStr(o, "text") ?? "";
        SignalLossCause cause = NetProtocol.OptStr(o, "cause") switch
        {
            "heat" => new OverheatInAtmosphere { BodyName = text },
            "horizon" => new CrossedEventHorizon { BodyName = text },
            "tides" => new TornApartByTides { BodyName = text },
            "beam" => new BurnedByStellarBeam { BodyName = text },
            "starheat" => new BurnedByStarHeat { BodyName = text },
            "vessel" => new ImpactWithVessel { OtherVesselName = text },
            "eva" => new AstronautDied { Reason = text },
            "crew" => new CrewLost { Reason = text },
            "fts" => new FlightTerminated(),
            "air" => new EngineFailedInAir { EngineName = text, BodyName = NetProtocol.OptStr(o, "body") ?? "" },
            "shot" => new ShotDown { AttackerName = text },
            "sail" => new SailTornByAir { BodyName = text },
            _ => new ImpactWithBody { BodyName = text }
        };
        return new VesselSignalLostEvent
        {
            VesselId = NetProtocol.Str(o, "id"),
            WasActive = wasActive,
            Cause = cause,
            Intentional = NetProtocol.Bool(o, "int", false)
        };
    }

    /// <summary>The message an EVA build step is sent under.</summary>
    private static JsonObject EvaFx(string step, string suitId, string? partName, Vec2D? at)
    {
        JsonObject o = NetProtocol.Message("fx");
        o["kind"] = "evabuild";
        o["step"] = step;
        o["id"] = suitId;
        if (partName != null) o["name"] = partName;
        // The position is optional; both coordinates are written only when the nullable Vec2D has
        // a value.
        if (at is {} p) { o["px"] = p.X; o["py"] = p.Y; }
        return o;
    }

    /// <summary>
    /// Handles the two colony refuel kinds; DecodeFx calls it only for the active viewer. A refuel
    /// is kept only when kg is finite and not negative. A refusal is kept only when "why" lies in 1
    /// to 255 and names a defined ColonyRefuelRefusal, so 0 is rejected too. A bad message gives
    /// null rather than an exception, and the target vessel, which is not on the wire, is set to
    /// "".
    /// </summary>
    private static SimEvent? DecodeRefuelFx(JsonObject o, string fxKind)
    {
        string id = NetProtocol.Str(o, "id");
        if (fxKind == "refuel")
        {
            double kg = NetProtocol.Num(o, "kg");
            return double.IsFinite(kg) && kg >= 0
                ? new ColonyRefueledEvent { VesselId = id, TargetVesselId = "", Kg = kg, WasActive = true }
                : null;
        }
        int why = NetProtocol.Int(o, "why");
        // The range test runs before the byte cast. Without it a value such as 300 would wrap to
        // 44 and could pass Enum.IsDefined.
        return why > 0 && why <= byte.MaxValue
            && Enum.IsDefined((ColonyRefuelRefusal)(byte)why)
            ? new ColonyRefuelRefusedEvent { VesselId = id, Refusal = (ColonyRefuelRefusal)(byte)why, WasActive = true }
            : null;
    }

    /// <summary>A weld report or a refused weld, decoded as an inactive event; anything else is null.</summary>
    public static SimEvent? DecodeWeldReply(JsonObject o)
    {
        // Filters before decoding. Only "evabuild" messages with step "weld", or step "refused"
        // with op 8, get through; every other step, including refusals of other ops, returns null.
        // DecodeEvaFx is called with wasActive false, which the weld and refused branches copy
        // into the event.
        if (NetProtocol.OptStr(o, "kind") != "evabuild") return null;
        string? step = NetProtocol.OptStr(o, "step");
        // The op is read with a default of -1, so a refusal with no op fails the op 8 test.
        if (step == "refused" && NetProtocol.Int(o, "op", -1) != 8) return null;
        if (step is not ("weld" or "refused")) return null;
        return DecodeEvaFx(o, false);
    }

    /// <summary>True for a weld report or a refused weld.</summary>
    public static bool IsWeldReply(JsonObject o)
    {
        if (NetProtocol.OptStr(o, "kind") != "evabuild") return false;
        string? step = NetProtocol.OptStr(o, "step");
        // Applies the same test as DecodeWeldReply, answering yes or no without building the
        // event: any weld report matches, and a refusal matches only with op 8.
        return (step is "weld" or "refused") && (step == "weld" || NetProtocol.Int(o, "op", -1) == 8);
    }

    /// <summary>Decodes EVA relay part steps into wire-safe event records.</summary>
    private static SimEvent? DecodeEvaFx(JsonObject o, bool wasActive = true)
    {
        // Fields shared by the steps are read first, and a missing "name" becomes "". Only the
        // weld and refused branches use the wasActive parameter; the other steps always mark the
        // event active. Target and instance ids that are not on the wire are set to "".
        string id = NetProtocol.Str(o, "id");
        string name = NetProtocol.OptStr(o, "name") ?? "";
        var at = new Vec2D(NetProtocol.Num(o, "px"), NetProtocol.Num(o, "py"));
        switch (NetProtocol.Str(o, "step"))
        {
            case "take":
                return new EvaPartTakenEvent
                {
                    VesselId = id, TargetVesselId = "", PartName = name,
                    WorldPosition = at, WasActive = true
                };
            case "place":
                return new EvaPartPlacedEvent
                {
                    VesselId = id, TargetVesselId = "", PartInstanceId = "", PartName = name,
                    WorldPosition = at,
                    Moved = NetProtocol.Bool(o, "moved", false),
                    Staged = NetProtocol.Bool(o, "staged", false),
                    WasActive = true
                };
            case "drop":
                return new EvaPartDroppedEvent
                {
                    VesselId = id, LooseVesselId = "", PartName = name,
                    WorldPosition = at, WasActive = true
                };
            case "store":
            case "retrieve":
                return new EvaItemMovedEvent
                {
                    VesselId = id, TargetVesselId = "", PartName = name,
                    Stored = NetProtocol.Str(o, "step") == "store", WasActive = true
                };
            case "weld":
                int count = NetProtocol.Int(o, "n");
                int planned = NetProtocol.Int(o, "of");
                // Example: n = 3, of = 5 decodes; n = 6, of = 5 or of = 17 returns null, and so
                // does a negative n.
                return count < 0 || planned < count || planned > 16
                    ? null
                    : new EvaWeldedEvent
                    {
                        VesselId = id, PartCount = count, Planned = planned,
                        Made = DecodeWeldMade(o, count),
                        Sequence = WeldSequenceOf(o),
                        Cost = DecodeBill(o, "cost"), Spent = DecodeBill(o, "spent"),
                        CratesPaid = NetProtocol.Bool(o, "crates", false),
                        WasActive = wasActive
                    };
            case "repack":
                return new EvaParachuteRepackedEvent
                {
                    VesselId = id, TargetVesselId = "", PartInstanceId = "", WasActive = true
                };
            case "refused":
                // Both numbers are worthless out of range, so either one out of range drops the report.
                int op = NetProtocol.Int(o, "op");
                int why = NetProtocol.Int(o, "why");
                return op is < 0 or > byte.MaxValue || why is < 0 or > byte.MaxValue
                    || !Enum.IsDefined((EvaBuildOp)(byte)op)
                    || !Enum.IsDefined((EvaBuildRefusal)(byte)why)
                    ? null
                    : new EvaBuildRefusedEvent
                    {
                        VesselId = id, Op = (EvaBuildOp)(byte)op,
                        Refusal = (EvaBuildRefusal)(byte)why,
                        Sequence = op == 8 ? WeldSequenceOf(o) : 0,
                        WasActive = wasActive
                    };
            default:
                return null;
        }
    }

    /// <summary>A weld bill on the wire: metal, rare, exotic and fuel.</summary>
    private static JsonArray Bill(GarleZa.Core.Colony.MaterialBill bill) => new()
    {
        bill.Metal, bill.Rare, bill.Exotic, bill.Fuel
    };

    /// <summary>
    /// Reads a bill that Bill wrote. A missing key, or an array that does not have exactly four
    /// elements, gives MaterialBill.Zero, which matches the encoder leaving zero bills out. Every
    /// element must be a finite number between 0 and 1e12, and one bad element zeroes the whole
    /// bill rather than leaving it half filled. Example: [1, 2, -3, 4] decodes as Zero.
    /// </summary>
    private static GarleZa.Core.Colony.MaterialBill DecodeBill(JsonObject o, string key)
    {
        if (o[key] is not JsonArray arr || arr.Count != 4) return GarleZa.Core.Colony.MaterialBill.Zero;
        var values = new double[4];
        for (int i = 0; i < 4; i++)
        {
            if (arr[i] is not JsonValue value || !value.TryGetValue(out double amount)
                || !double.IsFinite(amount) || amount < 0 || amount > 1e12)
                return GarleZa.Core.Colony.MaterialBill.Zero;
            values[i] = amount;
        }
        return new GarleZa.Core.Colony.MaterialBill(values[0], values[1], values[2], values[3]);
    }

    private static int WeldSequenceOf(JsonObject o)
    {
        int sequence = NetProtocol.Int(o, "seq", 0);
        // Keeps 1 to 9999. Zero, negatives and anything above 9999 become 0, the same value
        // EncodeFx marks by leaving "seq" out.
        return sequence <= 0 || sequence > 9999 ? 0 : sequence;
    }

    private static IReadOnlyList<GarleZa.Core.Colony.WeldMadePart> DecodeWeldMade(
        JsonObject o, int welded)
    {
        // The list must have exactly as many pairs as parts welded, and both entries of each pair
        // must be strings that PilotAction.IsIdentifier accepts. Any mismatch empties the whole
        // list. Example: welded = 2 with three pairs, or with one pair holding a number, gives an
        // empty list.
        if (o["made"] is not JsonArray made || made.Count != welded)
            return Array.Empty<GarleZa.Core.Colony.WeldMadePart>();
        var parts = new GarleZa.Core.Colony.WeldMadePart[welded];
        for (int index = 0; index < welded; index++)
        {
            if (made[index] is not JsonArray pair || pair.Count != 2
                || pair[0] is not JsonValue vesselValue
                || !vesselValue.TryGetValue(out string? vesselId)
                || !PilotAction.IsIdentifier(vesselId)
                || pair[1] is not JsonValue partValue
                || !partValue.TryGetValue(out string? partId)
                || !PilotAction.IsIdentifier(partId))
                return Array.Empty<GarleZa.Core.Colony.WeldMadePart>();
            parts[index] = new GarleZa.Core.Colony.WeldMadePart(vesselId, partId);
        }
        return parts;
    }

    /// <summary>One effect message off the wire, back into the event it was sent for.</summary>
    public static SimEvent? DecodeFx(JsonObject o, bool wasActive = false)
    {
        // Dispatches on "kind". Staging, refuel, EVA build steps and the craft sound kinds return
        // null unless wasActive is set. Crew deaths, deposits, samples and the positioned kinds
        // below decode for every viewer, and an unknown kind returns null.
        string kind = NetProtocol.Str(o, "kind");
        if (kind == "stage" || kind == "fairing")
        {
            if (!wasActive) return null;
            // Stage and fairing messages become a StagingHeardEvent; fairing wins over the "rad"
            // flag.
            return new StagingHeardEvent
            {
                VesselId = NetProtocol.Str(o, "id"),
                Kind = kind == "fairing" ? StagingSoundKind.Fairing
                    : NetProtocol.Bool(o, "rad", false) ? StagingSoundKind.RadialSeparator : StagingSoundKind.AxialSeparator,
                WasActive = true
            };
        }
        if (kind == "died")
        {
            return new CrewDiedEvent
            {
                VesselId = NetProtocol.Str(o, "id"),
                CrewName = NetProtocol.OptStr(o, "name") ?? "",
                Cause = NetProtocol.OptStr(o, "text") ?? "",
                WasActive = wasActive,
                WasEva = NetProtocol.Bool(o, "suit", false)
            };
        }
        if (kind == "deposit")
        {
            int resource = NetProtocol.Int(o, "res");
            int richness = NetProtocol.Int(o, "rich", 1);
            int how = NetProtocol.Int(o, "how");
            // The resource must lie in 0 to 3 and the richness in 1 to 3, with richness defaulting
            // to 1 when absent. The reveal method must be a defined RevealMethod after the byte
            // cast. Any failure drops the event.
            return resource is < 0 or > 3 || richness is < 1 or > 3
                || !Enum.IsDefined((GarleZa.Core.Colony.RevealMethod)(byte)how)
                ? null
                : new GarleZa.Core.Colony.DepositRevealedEvent
                {
                    DepositId = NetProtocol.Str(o, "id"), BodyId = NetProtocol.Str(o, "body"),
                    Kind = (GarleZa.Core.Colony.ResourceKind)resource, Richness = richness,
                    Method = (GarleZa.Core.Colony.RevealMethod)(byte)how
                };
        }
        if (kind == "sampled")
        {
            int sector = NetProtocol.Int(o, "sector", -1);
            int found = NetProtocol.Int(o, "found");
            // The sector defaults to -1 so a missing one fails the 0 to 31 check. "found" must lie
            // in 0 to MaxCrushedPartIdLength, which is 64.
            return sector is < 0 or >= 32
                || found is < 0 or > MaxCrushedPartIdLength
                ? null : new GarleZa.Core.Colony.SectorSampledEvent
                {
                    BodyId = NetProtocol.Str(o, "body"), Sector = sector, Found = found,
                    VesselId = NetProtocol.OptStr(o, "id"), WasActive = wasActive
                };
        }
        if (kind is "refuel" or "refuelrefused")
            return wasActive ? DecodeRefuelFx(o, kind) : null;
        if (kind == "evabuild")
            return wasActive ? DecodeEvaFx(o) : null;
        // Sound-only kinds become one CraftHeardEvent. "chute" has no arm of its own and falls to
        // the default arm, where the "full" flag chooses between full and reefed.
        if (kind is "dock" or "undock" or "chute" or "chutecut" or "chuterefused" or "eva" or "flag" or "flagrefused"
            or "bayopen" or "bayclose" or "bombrefused")
        {
            if (!wasActive) return null;
            return new CraftHeardEvent
            {
                VesselId = NetProtocol.Str(o, "id"),
                Kind = kind switch
                {
                    "dock" => CraftHeardKind.Docked,
                    "undock" => CraftHeardKind.Undocked,
                    "chutecut" => CraftHeardKind.ParachuteCut,
                    "chuterefused" => CraftHeardKind.ParachuteRefused,
                    "eva" => CraftHeardKind.EvaExited,
                    "flag" => CraftHeardKind.FlagPlanted,
                    "flagrefused" => CraftHeardKind.FlagRefused,
                    "bombrefused" => CraftHeardKind.BombRefused,
                    "bayopen" => CraftHeardKind.CargoBayOpening,
                    "bayclose" => CraftHeardKind.CargoBayClosing,
                    _ => NetProtocol.Bool(o, "full", false) ? CraftHeardKind.ParachuteFull : CraftHeardKind.ParachuteReefed
                },
                WasActive = true,
                SpeedMps = NetProtocol.Num(o, "spd"),
                LowClearance = NetProtocol.Bool(o, "low", false),
                AutoFullDeploy = NetProtocol.Bool(o, "auto", false),
                Name = NetProtocol.OptStr(o, "name"),
                Refusal = (ParachuteDeployResult)(kind == "chuterefused" ? NetProtocol.Int(o, "why") : 0),
                RefusalLimit = NetProtocol.Num(o, "lim"),
                FlagRefusal = (FlagPlantRefusal)(kind == "flagrefused" ? NetProtocol.Int(o, "why") : 0)
            };
        }
        // The centre, normal and sound are read once for all the positioned kinds below. The
        // normal is null when "nx" is absent or JSON null.
        var center = new Vec2D(NetProtocol.Num(o, "px"), NetProtocol.Num(o, "py"));
        Vec2D? normal = o["nx"] is null ? null : new Vec2D(NetProtocol.Num(o, "nx"), NetProtocol.Num(o, "ny"));
        // The sound value is cast straight from its integer form; only shatter and crush use it.
        var sound = (VesselExplosionSoundKind)NetProtocol.Int(o, "snd");
        switch (kind)
        {
            case "nuke":
                return new NukeDetonatedEvent
                {
                    BodyId = NetProtocol.Str(o, "b"),
                    Position = center,
                    YieldKilotons = NetProtocol.Num(o, "kt"),
                    VesselId = NetProtocol.OptStr(o, "id"),
                    ImpulseScale = NetProtocol.Num(o, "is", 1),
                    Conventional = NetProtocol.Bool(o, "cv", false),
                    Replicated = true
                };
            case "restore_terrain":
                // Body ids are collected from string elements only, and a missing array gives an
                // event with no bodies.
                var bodies = new List<string>();
                if (o["bodies"] is JsonArray bodyIds)
                    foreach (JsonNode? node in bodyIds)
                        if (node is JsonValue value && value.TryGetValue(out string? bodyId))
                            bodies.Add(bodyId);
                return new TerrainRestoredEvent { BodyIds = bodies.ToArray(), Replicated = true };
            case "dig":
                return new DigCarvedEvent
                {
                    BodyId = NetProtocol.Str(o, "b"), VesselId = NetProtocol.Str(o, "id"),
                    CutStart = center,
                    CutEnd = new Vec2D(NetProtocol.Num(o, "ex"), NetProtocol.Num(o, "ey")),
                    Radius = NetProtocol.Num(o, "r"),
                    Depth = NetProtocol.Num(o, "d"),
                    Replicated = true
                };
            case "shatter":
                // No fragment ids travel on the wire, so the list starts empty. The explosion is
                // pinned to the sent position, and the part count is clamped to 0 to 4096, so a
                // huge "n" reads as 4096 and a negative one as 0.
                return new VesselShatteredEvent
                {
                    OriginVesselId = NetProtocol.Str(o, "id"),
                    FragmentIds = new List<string>(),
                    WorldPosition = center, WasActive = wasActive, ExplosionSound = sound,
                    ExplodingFuelMassKg = NetProtocol.Num(o, "fuel"),
                    ImpactSpeed = NetProtocol.Num(o, "spd"),
                    ImpactVelocity = new Vec2D(NetProtocol.Num(o, "ivx"), NetProtocol.Num(o, "ivy")),
                    SpanMetres = NetProtocol.Num(o, "span"), SurfaceNormal = normal,
                    PinExplosionToWorldPosition = true,
                    BodyId = NetProtocol.OptStr(o, "b"),
                    ShatteredPartCount = Math.Clamp(NetProtocol.Int(o, "n"), 0, 4096),
                    Replicated = true
                };
            case "shot":
                return new PartShotEvent
                {
                    VesselId = NetProtocol.Str(o, "id"), PartInstanceId = NetProtocol.OptStr(o, "part") ?? "",
                    BodyId = NetProtocol.Str(o, "b"), WorldPosition = center,
                    Beam = NetProtocol.Bool(o, "beam", false), WasActive = wasActive
                };
            case "heat":
                return new PartDestroyedByOverheatEvent
                {
                    VesselId = NetProtocol.Str(o, "id"), PartInstanceId = NetProtocol.OptStr(o, "part") ?? "",
                    BodyId = NetProtocol.Str(o, "b"), WorldPosition = center,
                    OriginShift = Vec2D.Zero, WasActive = wasActive
                };
            case "crush":
                // The listed ids and the reported count are decoded separately. ReportedPartCount,
                // clamped to 0 to 4096, can therefore be larger than the number of ids, as
                // EncodeCrushedParts intends.
                return new PartsCrushedEvent
                {
                    VesselId = NetProtocol.Str(o, "id"), BodyId = NetProtocol.OptStr(o, "b"),
                    CrushedPartIds = DecodeCrushedParts(o),
                    ReportedPartCount = Math.Clamp(NetProtocol.Int(o, "n"), 0, 4096),
                    WorldPosition = center,
                    OriginShift = Vec2D.Zero, WasActive = wasActive,
                    ExplosionSound = sound, ExplodingFuelMassKg = NetProtocol.Num(o, "fuel"),
                    ImpactSpeed = NetProtocol.Num(o, "spd"),
                    ImpactVelocity = new Vec2D(NetProtocol.Num(o, "ivx"), NetProtocol.Num(o, "ivy")),
                    SpanMetres = NetProtocol.Num(o, "span"), SurfaceNormal = normal,
                    Blast = NetProtocol.Bool(o, "blast", false),
                    Replicated = true
                };
            default:
                return null;
        }
    }

    // One motion reader per thread, reused by every ApplyMotion call.
    [ThreadStatic]
    private static MotionRecord? _motion;

    /// <summary>One vessel's motion report.</summary>
    public static JsonObject EncodeMotion(Vessel v, double simTime)
        => EncodeMotion(v, simTime, null);

    /// <summary>The overload a peer's relay uses: the anchor travels with the motion, so the receiver reads the same packet as the owner.</summary>
    public static JsonObject EncodeMotion(Vessel v, double simTime, Vessel? anchor)
    {
        // MotionWriter writes straight to UTF-8, and the bytes are parsed back into a JsonObject
        // so motion travels like any other message. MotionAnchor.Between runs only when an anchor
        // is given; otherwise no anchor is written.
        var buffer = new System.Buffers.ArrayBufferWriter<byte>();
        using (var writer = new System.Text.Json.Utf8JsonWriter(buffer))
            MotionWriter.Write(writer, v, simTime,
                anchor != null ? MotionAnchor.Between(v, anchor) : null, default);
        return (JsonObject)JsonNode.Parse(buffer.WrittenSpan)!;
    }

    public static RailsState? ApplyMotion(Vessel v, JsonObject m, GarleZa.Core.Bodies.SolarSystem system)
    {
        // Creates this thread's reader on first use. The message is turned back into UTF-8 because
        // MotionRecord reads bytes. If TryRead fails the method returns null without reaching
        // ApplyTo, so the vessel is not changed here.
        if (!(_motion ??= new MotionRecord()).TryRead(Utf8(m))) return null;
        return _motion.ApplyTo(v, system, false);
    }

    /// <summary>The node written out as UTF-8 JSON bytes.</summary>
    public static byte[] Utf8(JsonNode node)
    {
        var buffer = new System.Buffers.ArrayBufferWriter<byte>();
        // Disposing the writer flushes it into the buffer before the written span is copied into a
        // new array.
        using (var writer = new System.Text.Json.Utf8JsonWriter(buffer))
            node.WriteTo(writer);
        return buffer.WrittenSpan.ToArray();
    }

    public static string? AnchorOf(JsonObject m, out Vec2D rel, out Vec2D relVel)
    {
        // rel and relVel are filled even when "anc" is absent, so callers must check the returned
        // id before trusting them.
        rel = new Vec2D(NetProtocol.Num(m, "ax"), NetProtocol.Num(m, "ay"));
        relVel = new Vec2D(NetProtocol.Num(m, "avx"), NetProtocol.Num(m, "avy"));
        return NetProtocol.OptStr(m, "anc");
    }

    /// <summary>The nearest sleeping or on-rails persistent vessel around the same primary within <see cref="AnchorRangeMetres"/> that
    /// <paramref name="mayAnchorTo"/> accepts, or null. A vessel that is itself on rails or asleep gets no anchor.</summary>
    public static Vessel? SelectAnchor(
        WorldState world,
        Vessel v,
        Func<Vessel, bool> mayAnchorTo)
    {
        // Only a free-flying, awake vessel is anchored; one on rails or asleep returns null at
        // once.
        if (v.Rails != null || v.Sleeping)
            return null;

        Vessel? best = null;
        double reach = AnchorRangeMetres;
        foreach (Vessel o in world.Vessels)
        {
            // Candidates must be another vessel that is not a ghost, is resting (asleep or on
            // rails), shares the primary body, is persistent and passes the caller's filter.
            if (o == v || o.Ghost)
                continue;
            if (!o.Sleeping && o.Rails == null)
                continue;
            if (o.PrimaryBody != v.PrimaryBody || !VesselKindPolicy.IsPersistent(o)
                || !mayAnchorTo(o))
                continue;
            double distance = (o.State.Position - v.State.Position).Length;
            // The strict less-than against a shrinking reach keeps the nearest vessel. On a tie
            // the one met first in world.Vessels wins, and a vessel at exactly 5000 m is never
            // chosen. Example: candidates at 4200 m and 1300 m give the 1300 m one.
            if (distance < reach)
            {
                reach = distance;
                best = o;
            }
        }
        return best;
    }

    /// <summary>Same parts on the same separators, in the same order.</summary>
    public static bool SameStages(IReadOnlyList<StageSpec> a, IReadOnlyList<StageSpec> b)
    {
        // Stage lists are compared by order: the same stages in a different order count as
        // different.
        if (a.Count != b.Count)
            return false;
        for (int i = 0; i < a.Count; i++)
        {
            // The same stage object on both sides is taken as equal without looking inside it.
            if (ReferenceEquals(a[i], b[i]))
                continue;
            IReadOnlyList<string> parts = a[i].PartIds, otherParts = b[i].PartIds;
            // OffIds and ForceOnIds are compared only by count here. Part counts and
            // SasCalibration must match exactly.
            if (parts.Count != otherParts.Count || a[i].OffIds.Count != b[i].OffIds.Count
                || a[i].ForceOnIds.Count != b[i].ForceOnIds.Count
                || a[i].SasCalibration != b[i].SasCalibration)
                return false;
            for (int k = 0; k < parts.Count; k++)
            {
                // Part ids must agree position by position, and ActionFor must give the same
                // result for each part.
                if (parts[k] != otherParts[k])
                    return false;
                if (a[i].ActionFor(parts[k]) != b[i].ActionFor(otherParts[k]))
                    return false;
            }
        }
        return true;
    }
    /// <summary>Sets this craft's motion to where its current pass puts it now.</summary>
    public static void EvaluateRails(Vessel v, RailsState rails, double simTime)
    {
        // Elapsed time is counted from the rails epoch; the angle below is extrapolated over it.
        double dt = simTime - rails.Epoch;
        PreciseOrbitState state = rails.PreciseStateAt(simTime);
        // A non-finite position leaves the state and the rails signatures exactly as they were.
        if (!state.Position.IsFinite)
            return;
        VesselState current = v.State;
        current.PrecisePosition = state.Position;
        // The velocity is replaced only when the rails give a non-zero one or the elements carry
        // an epoch state; otherwise the vessel keeps its current velocity.
        if (state.Velocity.X != 0 || state.Velocity.Y != 0 || rails.Elements.EpochState != null)
        {
            current.Velocity = state.Velocity;
        }
        // Constant spin: Angle0 = 1 rad, AngularVelocity0 = 0.1 rad/s and dt = 10 s give an angle
        // of 2 rad.
        current.Angle = rails.Angle0 + rails.AngularVelocity0 * dt;
        current.AngularVelocity = rails.AngularVelocity0;
        // The rails signatures are set to exactly the values just written into the state.
        rails.PositionSignature = current.PrecisePosition;
        rails.VelocitySignature = current.Velocity;
        rails.AngleSignature = current.Angle;
        rails.AngularVelocitySignature = current.AngularVelocity;
    }


    /// <summary>World-level state shared between players: colony owners, ropes, the resource survey, colony stocks, and, with items, recovered crafts, planted flags, dropped rocks and collected rock cells.</summary>
    public static JsonObject EncodeWorldItems(
        WorldState world,
        bool items = true,
        bool ropes = true,
        bool? survey = null,
        JsonObject? colonyOwners = null,
        bool? colonyStocks = null)
    {
        // The survey and colonyStocks flags follow items when left null. Example: items false with
        // survey null sends no survey, while items false with survey true sends it alone with the
        // ropes.
        JsonObject msg = NetProtocol.Message("world_items");
        if (colonyOwners != null)
            msg["owners"] = colonyOwners;
        if (ropes)
            msg["ropes"] = SavegameCodec.EncodeRopePairs(world.RopePairs);
        if (survey ?? items)
            msg["survey"] = SavegameCodec.EncodeResourceSurvey(world.Survey) ?? new JsonObject();
        if (colonyStocks ?? items)
            msg["stocks"] = EncodeColonyStocks(world);
        // With items off the message ends here; the recovered crafts, flags, rocks and collected
        // cells go only in the full form.
        if (!items)
            return msg;

        // The service revision counter is sent so ApplyWorldItems can restore it through
        // RestoreRecoveredServiceSequence.
        msg["nextRecoveredServiceRevision"] =
            world.NextRecoveredServiceRevision;
        // Only recovered crafts of the current star system are captured.
        msg["recovered"] = RecoveredCraftCodec.Encode(
            SavegameAdapter.CaptureRecoveredCrafts(world, world.Galaxy.CurrentSystemId));
        msg["flags"] = SavegameCodec.EncodePlantedFlags(world.PlantedFlags);
        msg["rocks"] = SavegameCodec.EncodeDroppedRocks(world.DroppedRocks);
        var collected = new JsonArray();
        // Collected cells are grouped per body as {bodyId, cells}, the shape ApplyWorldItems reads
        // back.
        foreach ((string bodyId, HashSet<long> cells) in world.CollectedRockCells)
        {
            var arr = new JsonArray();
            foreach (long c in cells) arr.Add(c);
            collected.Add(new JsonObject { ["bodyId"] = bodyId, ["cells"] = arr });
        }
        msg["collected"] = collected;
        return msg;
    }

    public static void ApplyWorldItems(WorldState world, JsonObject o)
    {
        // The parts that can throw are decoded and checked before any world state changes: stocks,
        // recovered crafts and the revision. A bad frame therefore fails without half applying.
        // Each section is applied only when its key is present, so a reduced message from
        // EncodeWorldItems leaves the missing parts alone.
        GarleZa.Core.Colony.ColonyStockBook? stocks = o.ContainsKey("stocks")
            ? DecodeColonyStocks(world, o["stocks"]!) : null;
        var recoveredCrafts = o.ContainsKey("recovered")
            ? DecodeRecoveredCraftItems(world, o["recovered"]!) : null;
        long? recoveredRevision = null;
        if (o.ContainsKey("nextRecoveredServiceRevision"))
        {
            // The revision must be an integer value that is not negative; anything else throws.
            if (o["nextRecoveredServiceRevision"] is not JsonValue value
                || !value.TryGetValue(out long revision) || revision < 0)
                throw new JsonException(
                    "Invalid recovered service sequence.");
            recoveredRevision = revision;
        }

        // Ropes are replaced as a whole list when the array is present and kept as they are when
        // it is absent.
        if (o["ropes"] is JsonArray ropes)
        {
            world.RopePairs.Clear();
            world.RopePairs.AddRange(
                SavegameCodec.DecodeRopePairs(ropes));
        }

        if (o.ContainsKey("survey"))
            ApplySurvey(world, o["survey"]!);

        if (o["owners"] is JsonObject owners)
            ApplyColonyOwners(world, owners);

        // Adoption is limited to bodies this solar system can find.
        if (stocks != null)
            world.ColonyStocks.AdoptFrom(
                stocks,
                bodyId => world.SolarSystem.TryById(bodyId) != null);
        if (recoveredCrafts != null)
            world.AdoptRecoveredCrafts(
                recoveredCrafts,
                world.Galaxy.CurrentSystemId);
        if (recoveredRevision.HasValue)
            world.RestoreRecoveredServiceSequence(recoveredRevision.Value);

        // The "flags" key gates the whole item set. Flags, rocks and collected cells are replaced
        // together, matching EncodeWorldItems, which writes all three only in its full form.
        if (!o.ContainsKey("flags"))
            return;

        world.PlantedFlags.Clear();
        foreach (PlantedFlag flag in SavegameCodec.DecodePlantedFlags(o["flags"]!))
            world.PlantedFlags.Add(flag);

        world.DroppedRocks.Clear();
        foreach (DroppedRock rock in SavegameCodec.DecodeDroppedRocks(o["rocks"]!))
            world.DroppedRocks.Add(rock);

        // Collected cells are cleared even when the "collected" array is missing, so that case
        // leaves the set empty.
        world.CollectedRockCells.Clear();
        if (o["collected"] is JsonArray collected)
        {
            foreach (JsonNode? node in collected)
            {
                if (node is not JsonObject group)
                    continue;
                string? bodyId = NetProtocol.OptStr(group, "bodyId");
                // Malformed groups and cells that are not integers are skipped silently rather
                // than throwing.
                if (bodyId == null || group["cells"] is not JsonArray cells)
                    continue;
                foreach (JsonNode? cellNode in cells)
                    if (cellNode is JsonValue value && value.TryGetValue(out long cell))
                        world.MarkRockCollected(bodyId, cell);
            }
        }

        // A thrown rock that has already landed as a dropped rock is no longer in flight; matching ids
        // keep the same sample from being present twice.
        for (int thrown = world.ThrownRocks.Count - 1; thrown >= 0; thrown--)
        {
            // Walks backwards so that RemoveAt at the current index leaves the lower, still
            // unvisited indices in place. The break stops after the first dropped rock with the
            // same sample id.
            string id = world.ThrownRocks[thrown].Sample.Id;
            for (int dropped = 0; dropped < world.DroppedRocks.Count; dropped++)
                if (world.DroppedRocks[dropped].Sample.Id == id)
                {
                    world.ThrownRocks.RemoveAt(thrown);
                    break;
                }
        }
    }

    internal static void ApplySurvey(WorldState world, JsonNode node)
    {
        // Called from ApplyWorldItems whenever "survey" is present. Only bodies this system can
        // find survive, first in Sanitize and then through the AdoptFrom filter.
        SolarSystem system = world.SolarSystem;
        // Ids of bodies this system lacks are dropped by Sanitize and AdoptFrom below.
        ResourceSurvey decoded = SavegameCodec.DecodeResourceSurvey(node);
        decoded.Sanitize(system.TryById, false, null);
        world.Survey.AdoptFrom(decoded, bodyId => system.TryById(bodyId) != null);
    }

    /// <summary>A cheap content version of the world items, so the periodic save record need not re-encode them every tick.</summary>
    public static long WorldItemsSignature(WorldState world)
        => (ItemsSignature(world) * 31L + SurveySignature(world)) * 31L + ColonyStockSignature(world);

    public static long ItemsSignature(WorldState world)
    {
        // Builds on the recovered-craft signature, then folds flag ids and rock sample ids in list
        // order. For collected cells it adds the body hash times 7 plus the number of cells, so it
        // counts cells rather than hashing which ones they are. String hashes in .NET vary between
        // processes, so these signatures compare only within one run.
        long total = RecoveredCraftSignature(world);
        foreach (PlantedFlag flag in world.PlantedFlags)
            total = total * 31 + flag.Id.GetHashCode();
        foreach (DroppedRock rock in world.DroppedRocks)
            total = total * 31 + rock.Sample.Id.GetHashCode();
        foreach ((string bodyId, HashSet<long> cells) in world.CollectedRockCells)
            total = total * 31 + bodyId.GetHashCode() * 7 + cells.Count;
        return total;
    }

    /// <summary>Content version of the survey.</summary>
    public static long SurveySignature(WorldState world) => world.Survey.Signature();

    /// <summary>Cap on colony owner entries encoded into or applied from one message.</summary>
    public const int MaxColonyOwners = 16384;

    /// <summary>Longest part key or owner key accepted from the wire.</summary>
    private const int MaxOwnerKeyLength = 512;

    /// <summary>
    /// Builds the owner table to send, keyed by lineage and colony part, from player vessels that
    /// have a blueprint with colony parts. Only keys already present in owners are copied, and each
    /// key only once. The table stops growing at MaxColonyOwners entries in total, across all
    /// vessels.
    /// </summary>
    public static JsonObject EncodeColonyOwners(WorldState world, IReadOnlyDictionary<string, string> owners)
    {
        var encoded = new JsonObject();
        int encodedCount = 0;
        GarleZa.Core.Sim.WorldVesselCollection vessels = world.Vessels;
        for (int index = 0; index < vessels.Count && encodedCount < MaxColonyOwners; index++)
        {
            Vessel vessel = vessels[index];
            if (vessel.Kind != VesselKind.Player)
                continue;
            GridBlueprint? blueprint = vessel.Blueprint;
            if (blueprint == null)
                continue;
            ColonyPart[] parts = ColonyOwnership.ColonyParts(blueprint);
            if (parts.Length == 0)
                continue;
            CelestialBody location = vessel.PrimaryBody;
            bool member = ColonyBudget.IsColonyMember(world, vessel, location);
            // home is true only on the home body while the home system is current; there, non-pad
            // and non-infrastructure parts give no evidence.
            bool home = location.Id == world.HomeBodyId
                && world.Galaxy.CurrentSystemId == world.Galaxy.HomeSystemId;

            // Every launch lineage of the vessel is paired with every colony part, so a vessel
            // with two lineages and three parts tries six keys.
            foreach (string lineage in vessel.LaunchLineageIds)
            {
                for (int part = 0; part < parts.Length && encodedCount < MaxColonyOwners; part++)
                {
                    // A launch pad always counts as evidence. Infrastructure needs the vessel
                    // to be a colony member. Any other role also needs it to be away from the home
                    // body in the home system.
                    bool evidence = parts[part].Role switch
                    {
                        ColonyPartRole.LaunchPad => true,
                        ColonyPartRole.Infrastructure => member,
                        _ => member && !home
                    };
                    if (!evidence)
                        continue;
                    // Key format: the lineage id, the U+001F unit separator, then the part id.
                    string key = lineage + "\u001F" + parts[part].Id;
                    if (owners.TryGetValue(key, out string? owner) && !encoded.ContainsKey(key))
                    {
                        encoded[key] = owner;
                        encodedCount++;
                    }
                }
            }
        }
        return encoded;
    }

    /// <summary>A cheap shape of the owner table and the rocket hulls and lineages it is encoded from; it changes when owners are added or a hull or lineage changes.</summary>
    public static long ColonyOwnersShape(
        WorldState world,
        IReadOnlyDictionary<string, string> owners)
    {
        // Starts from the owner count and folds each player vessel that has a blueprint. The
        // lineage hashes are summed, so the order of lineage ids does not matter, while the order
        // of vessels does. Replacing a blueprint object changes the shape even when its content is
        // the same.
        long shape = owners.Count;
        GarleZa.Core.Sim.WorldVesselCollection vessels = world.Vessels;
        for (int index = 0; index < vessels.Count; index++)
        {
            Vessel vessel = vessels[index];
            if (vessel.Kind != VesselKind.Player)
                continue;
            GridBlueprint? blueprint = vessel.Blueprint;
            if (blueprint == null)
                continue;
            long lineage = 0;
            foreach (string entry in vessel.LaunchLineageIds)
                lineage += entry.GetHashCode();
            // Reference identity of the blueprint, not a content hash.
            shape = shape * 31 + RuntimeHelpers.GetHashCode(blueprint) + lineage * 7;
        }
        return shape;
    }

    /// <summary>Content version of an encoded owner table.</summary>
    public static long ColonyOwnersSignature(JsonObject encoded)
    {
        // The sum is order-independent, so the same entries in any order give the same value. Each
        // value is read as a string.
        long sum = encoded.Count;
        foreach ((string key, JsonNode? value) in encoded)
            sum += key.GetHashCode() * 31L + (value?.GetValue<string>().GetHashCode() ?? 0);
        return sum;
    }

    internal static void ApplyColonyOwners(WorldState world, JsonObject owners)
    {
        // The counter rises before the checks, so invalid entries also count toward the
        // MaxColonyOwners cap. Keys and owner keys must be 1 to 512 characters long. A valid entry
        // overwrites world.PartOwners, and owners not named in the message are kept.
        int applied = 0;
        foreach ((string key, JsonNode? value) in owners)
        {
            if (++applied > MaxColonyOwners)
                break;
            if (key.Length == 0 || key.Length > MaxOwnerKeyLength
                || value is not JsonValue text || !text.TryGetValue(out string? ownerKey)
                || ownerKey!.Length == 0 || ownerKey.Length > MaxOwnerKeyLength)
                continue;
            world.PartOwners[key] = ownerKey;
        }
    }

    /// <summary>Content version of the rope pairs: ends, commands and maximum lengths.</summary>
    public static long RopesSignature(WorldState world)
    {
        // MaxLength is rounded to steps of 0.5 with Math.Round's default round-half-to-even.
        // Example: 10.2 gives 20, 10.3 gives 21, and 10.25 gives 20.
        long total = 17L;
        foreach (RopePair pair in world.RopePairs)
            total = total * 31 + pair.VesselIdA.GetHashCode() * 3 + pair.VesselIdB.GetHashCode() * 5
                + (int)pair.CommandA * 7 + (int)pair.CommandB * 11 + (long)Math.Round(pair.MaxLength * 2.0);
        return total;
    }

    /// <summary>One thrown sample in flight, position and velocity as doubles so a picture taken on one side replays on the other.</summary>
    public static JsonObject EncodeThrownRock(in ThrownRock rock)
    {
        // The message carries the full sample record, the body, position, velocity and age, which
        // ApplyThrownRock needs to rebuild the rock.
        JsonObject msg = NetProtocol.Message("rock_thrown");
        msg["sample"] = SavegameCodec.EncodeRockSample(rock.Sample);
        msg["b"] = rock.BodyId;
        msg["px"] = rock.Position.X;
        msg["py"] = rock.Position.Y;
        msg["vx"] = rock.Velocity.X;
        msg["vy"] = rock.Velocity.Y;
        msg["age"] = rock.AgeSeconds;
        return msg;
    }

    public static void ApplyThrownRock(WorldState world, JsonObject o)
    {
        // A null sample adds nothing. A sample whose id is already in flight is ignored, so a
        // repeated message cannot put the same rock in twice.
        RockSample? sample = SavegameCodec.DecodeRockSample(o["sample"]!);
        if (sample == null)
            return;
        for (int i = 0; i < world.ThrownRocks.Count; i++)
            if (world.ThrownRocks[i].Sample.Id == sample.Id)
                return;
        world.ThrownRocks.Add(new ThrownRock
        {
            Sample = sample, BodyId = NetProtocol.Str(o, "b"),
            Position = new Vec2D(NetProtocol.Num(o, "px"), NetProtocol.Num(o, "py")),
            Velocity = new Vec2D(NetProtocol.Num(o, "vx"), NetProtocol.Num(o, "vy")),
            AgeSeconds = NetProtocol.Num(o, "age")
        });
    }

    /// <summary>True when a and b describe the same hull: the same <see cref="HullKey"/> signature and the same blueprint, by reference or by encoding.</summary>
    public static bool SameHull(Vessel a, Vessel b)
    {
        // A vessel without a blueprint never matches. The signature test runs first because it is
        // the cheaper one; encoding both blueprints is left for last, and skipped when they are
        // the same object.
        if (a.Blueprint == null || b.Blueprint == null)
            return false;
        if (new HullKey(a).Signature != new HullKey(b).Signature)
            return false;
        return ReferenceEquals(a.Blueprint, b.Blueprint)
               || BlueprintCodec.Encode(a.Blueprint) == BlueprintCodec.Encode(b.Blueprint);
    }

    /// <summary>Carriage of an exact mission snapshot.</summary>
    public static JsonObject EncodeSnapshot(WorldState world, Vessel v)
        => SavegameCodec.EncodeVessel(SavegameAdapter.SnapshotVessel(world, v));

    /// <summary>The snapshot's model, decoded.</summary>
    public static VesselSnapshot DecodeSnapshot(JsonObject o)
        => SavegameCodec.DecodeVessel(o);

    /// <summary>A snapshot that carries its part art alongside it.</summary>
    internal static VesselArtWire.EncodedVessel EncodeSnapshotWithArt(WorldState world, Vessel v)
        => VesselArtWire.Encode(world, v);

    /// <summary>The snapshot's model, decoded against the given part art table.</summary>
    internal static VesselSnapshot DecodeSnapshot(JsonObject o, IReadOnlyList<string> art)
        => SavegameCodec.DecodeVessel(o, art);

    /// <summary>Content version of the recovered-pad list (attach retagging changes it without a new SaveId).</summary>
    internal static long RecoveredCraftSignature(WorldState world, bool allSystems = false)
    {
        // Starts from the next service revision, then folds the id, service revision and owner of
        // each recovered craft. Crafts of other star systems are left out unless allSystems is
        // set. The order is whatever RecoveredCrafts.Values enumerates.
        long total = 17L + world.NextRecoveredServiceRevision;
        foreach (RecoveredCraft craft in world.RecoveredCrafts.Values)
        {
            if (!allSystems && craft.StarSystemId != world.Galaxy.CurrentSystemId)
                continue;
            total = total * 31 + craft.Id.GetHashCode()
                + craft.ServiceRevision * 7
                + (craft.OwnerKey?.GetHashCode() ?? 0);
        }
        return total;
    }

    private static List<RecoveredCraft> DecodeRecoveredCraftItems(
        WorldState world, JsonNode node)
    {
        IReadOnlyList<RecoveredCraftSave> saves =
            RecoveredCraftCodec.Decode(node);
        // Rejects the whole batch if any save belongs to another star system, names an unknown
        // body, has no owner in a shared world, or reuses the id of a live vessel. Only then are
        // the saves turned into crafts.
        foreach (RecoveredCraftSave save in saves)
            if (save.StarSystemId != world.Galaxy.CurrentSystemId
                || world.SolarSystem.TryById(save.BodyId) == null
                || (world.SharedWorld && save.OwnerKey == null)
                || world.ById(save.Id) != null)
                throw new JsonException(
                    "Stored craft publication has an invalid authority or live identity.");
        return SavegameAdapter.DecodeRecoveredCrafts(
            world, SavegameAdapter.EnvelopeOf(world, "network storage"), saves);
    }

    /// <summary>Vessel state properties that the motion message does not carry, each with the reason no receiver needs it from there.</summary>
    internal static readonly IReadOnlyDictionary<string, string> NotInMotion = new Dictionary<string, string>
    {
        ["ActiveDrillIds"] = "Drawn from DiggingDrillIds; the pilot's own toggle comes from its prediction.",
        ["BatteryChargeKwh"] = "Per-battery charge is the pilot's HUD; ChargeKwh carries the total everyone sees.",
        ["BatteryIsolationVersion"] = "Derived bookkeeping for the battery network.",
        ["ContactCorrectionUsedMetres"] = "Per-tick contact solver budget.",
        ["ControlClaimByPart"] = "Changes only when craft dock or split, which resend the whole craft.",
        ["BuilderByPart"] = "The host's craft-lock record; guests hear owners with each craft (owners).",
        ["CrewByPart"] = "Changes only with boarding, EVA and crew manager edits, which resend the whole craft.",
        ["CrewHealth"] = "The occupants' life-support HUD, from the pilot's prediction and checkpoints.",
        ["ElectricNetKwByGroup"] = "Per-tick electrical telemetry for the pilot's HUD.",
        ["GrabberAnchors"] = "Physics constraint held by the host; the jaws are drawn from DeployableFraction.",
        ["GeneratorOffIds"] = "The pilot's generator switches, from its prediction and checkpoints.",
        ["IsolatedBatteryIds"] = "The pilot's battery management, from its prediction and checkpoints.",
        ["LastElectricNetKw"] = "Per-tick electrical telemetry for the pilot's HUD.",
        ["LastFuelCellKw"] = "Per-tick electrical telemetry for the pilot's HUD.",
        ["LastRopeTensionNewtons"] = "Per-tick rope telemetry.",
        ["ManeuverNodes"] = "The pilot's own planning.",
        ["OverheatScannedSettled"] = "Thermal solver cache.",
        ["ParachuteRigging"] = "Canopy cloth each viewer runs from ParachuteState and ParachuteDeployedAt.",
        ["PartScorchVisualVersion"] = "Rebuilt on the receiver from the burn marks written as \"sc\".",
        ["PistonOutIds"] = "The direction a piston's next tap or a hinge's next staged toggle sends it; the owner's simulation decides it and the lengths and angles are sent.",
        ["ReactionWheelTorqueUsedNm"] = "Per-tick telemetry.",
        ["SasRcsDeadbandActive"] = "Per-tick SAS solver latch.",
        ["ServoJointDrawKw"] = "Per-tick electrical telemetry.",
        ["ServoJointId"] = "Per-tick joint servo bookkeeping; the angles are sent.",
        ["StoredRocksByPart"] = "Cabin cargo for the pilot's HUD; changes resend with world items and checkpoints.",
        ["InventoryByPart"] = "Cabin storage and suit bags change only by EVA steps and boarding, which resend the whole craft (HullKey).",
        ["ThermalSettledFluxWPerM2"] = "Thermal solver cache.",
        ["WeaponShots"] = "Damage carriers resolved by the authority; viewers draw bolts from WeaponStartedAt.",
        ["WheelDriveTorqueUsedNm"] = "Per-tick telemetry.",
    };

    /// <summary>
    /// Fingerprint of the vessel state that changes only with a whole-craft resend: name, map icon
    /// and colour, crew per part, inventory per part and grabber anchors. The blueprint is kept by
    /// reference and compared in Matches rather than hashed, and the kind is kept beside the
    /// signature.
    /// </summary>
    public readonly struct HullKey
    {
        public readonly GridBlueprint? Blueprint;
        public readonly long Signature;
        public readonly VesselKind Kind;

        public HullKey(Vessel v)
        {
            Blueprint = v.Blueprint;
            Kind = v.Kind;
            // Each value is folded as total * 31 + hash in dictionary and list order, so moving
            // the same crew or items between parts changes the signature.
            long total = 17;
            total = total * 31 + v.Name.GetHashCode();
            total = total * 31 + (v.MapIconOverride?.GetHashCode() ?? 0);
            total = total * 31 + (v.MapColorArgb?.GetHashCode() ?? 0);
            foreach ((string key, IReadOnlyList<CrewMember> members) in v.State.CrewByPart)
            {
                total = total * 31 + key.GetHashCode();
                for (int i = 0; i < members.Count; i++)
                {
                    total = total * 31 + members[i].Id.GetHashCode();
                    total = total * 31 + members[i].Name.GetHashCode();
                    total = total * 31 + (members[i].SidearmDamage ? 1 : 0);
                }
            }
            foreach ((string part, IReadOnlyList<InventoryItem> items) in v.State.InventoryByPart)
            {
                total = total * 31 + part.GetHashCode();
                for (int i = 0; i < items.Count; i++)
                {
                    InventoryItem item = items[i];
                    total = total * 31 + item.Id.GetHashCode();
                    total = total * 31 + item.Count;
                    total = total * 31 + PartTemplateComparer.Hash(item.Part);
                }
            }
            foreach ((string module, GrabberAnchor anchor) in v.State.GrabberAnchors)
            {
                total = total * 31 + module.GetHashCode();
                total = total * 31 + (int)anchor.Kind;
                total = total * 31 + (anchor.BodyId?.GetHashCode() ?? 0);
                total = total * 31 + (anchor.TargetVesselId?.GetHashCode() ?? 0);
                // Doubles enter by their exact bit patterns, so 0.0 and -0.0 count as different,
                // as do values differing only in the last bit.
                total = total * 31 + BitConverter.DoubleToInt64Bits(anchor.SurfaceAngle);
                total = total * 31 + BitConverter.DoubleToInt64Bits(anchor.SurfaceRadius);
                total = total * 31 + BitConverter.DoubleToInt64Bits(anchor.TargetLocalPoint.X);
                total = total * 31 + BitConverter.DoubleToInt64Bits(anchor.TargetLocalPoint.Y);
                total = total * 31 + BitConverter.DoubleToInt64Bits(anchor.OwnerMinusTargetAngle);
            }
            Signature = total;
        }

        /// <summary>
        /// The blueprint must be the same object and the kind the same before the full signature of
        /// v is computed and compared.
        /// </summary>
        public bool Matches(Vessel v)
        {
            if (!ReferenceEquals(Blueprint, v.Blueprint))
                return false;
            if (v.Kind != Kind)
                return false;
            var other = new HullKey(v);
            return other.Signature == Signature;
        }
    }
}
