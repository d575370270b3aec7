/*
 * Carries one peer's galactic position over the network. Of samples a local craft from the world
 * state, Encode packs a list into a "player_positions" message, and Decode rebuilds the list on
 * the receiving side. Each entry has one live coordinate: LightYears when Interstellar is set,
 * RootMetres otherwise, with the other left at zero. The wire format carries only the live one as
 * x/y. Non-finite positions are dropped when sampling and when decoding.
 */
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Net;

public readonly record struct PlayerGalacticPosition(string PeerId, string Name, string SystemId, bool Interstellar, bool Journey, Vec2D LightYears, Vec2D RootMetres, string VesselId = "") {
   internal const string Message = "player_positions";

   /// <summary>The live craft of a player on a journey — sampled along its own trajectory, not at the peer's journey-start snapshot. Null for idle players and once arrived.</summary>
   public Vessel? LiveCraftIn(WorldState world, bool viewerOnJourney)
      => Journey && viewerOnJourney && VesselId.Length > 0 ? world.ById(VesselId) : null;

   /// <summary>Both coordinates come from the same simulated instant: a player on a journey is where their craft is.</summary>
   public static PlayerGalacticPosition? Of(string peerId, string name, bool journey, WorldState world, string vesselId) {
      // An unknown vessel id yields null, so the player is left out rather than sent at a default
      // spot.
      var craft = world.ById(vesselId);
      if (craft is null)
         return null;
      var system = world.Galaxy.CurrentSystemId;
      var ship = world.Galaxy.StateFor(craft.Id);
      // A galaxy ship state for the craft marks it as interstellar, and its position is sampled at
      // SimTime.
      if (ship is not null) {
         var position = ship.PositionAt(world.SimTime);
         // NaN or infinite coordinates give null, so they are never put into a message.
         return Finite(position) ? new PlayerGalacticPosition(peerId, name, system, true, journey, position, Vec2D.Zero, craft.Id) : null;
      }
      var evalTime = world.EvalTime;
      // The craft position relative to its primary body is raised to a sun-relative position, with
      // both bodies taken at EvalTime. For example, a craft at (100, 0) around a primary at (1e11,
      // 0), with the sun at the origin, gives (1e11 + 100, 0).
      var global = craft.State.Position + craft.PrimaryBody.PositionAtTime(evalTime, world.BodyMotion) - world.SolarSystem.Sun.PositionAtTime(evalTime, world.BodyMotion);
      return Finite(global) ? new PlayerGalacticPosition(peerId, name, system, false, journey, Vec2D.Zero, global, craft.Id) : null;
   }

   private static bool Finite(Vec2D v) => double.IsFinite(v.X) && double.IsFinite(v.Y);

   internal static JsonObject Encode(IReadOnlyList<PlayerGalacticPosition> positions) {
      var players = new JsonArray();
      foreach (var p in positions) {
         var entry = new JsonObject { ["id"] = p.PeerId, ["name"] = p.Name, ["sys"] = p.SystemId, ["inter"] = p.Interstellar, ["journey"] = p.Journey };
         // Only the coordinate that Interstellar selects is written; the receiver uses the "inter"
         // flag to know which one it was.
         var at = p.Interstellar ? p.LightYears : p.RootMetres;
         entry["x"] = at.X;
         entry["y"] = at.Y;
         // An empty vessel id is omitted, and Decode turns a missing "v" back into "".
         if (p.VesselId.Length > 0)
            entry["v"] = p.VesselId;
         AotJson.Add(players, entry);
      }
      var message = NetProtocol.Message(Message);
      message["p"] = players;
      return message;
   }

   internal static void Decode(JsonObject message, List<PlayerGalacticPosition> output) {
      output.Clear();
      if (message["p"] is not JsonArray players)
         return;
      foreach (var node in players) {
         if (node is not JsonObject p)
            continue;
         // A missing x or y falls back to NaN, so the Finite check below rejects the entry.
         var at = new Vec2D(NetProtocol.Num(p, "x", double.NaN), NetProtocol.Num(p, "y", double.NaN));
         var id = NetProtocol.Str(p, "id");
         var sys = NetProtocol.Str(p, "sys");
         if (id.Length == 0 || sys.Length == 0 || !Finite(at))
            continue;
         var interstellar = NetProtocol.Bool(p, "inter", false);
         // The single x/y pair goes into the field Interstellar selects, and the other field is
         // zero, matching what Of produces.
         output.Add(new PlayerGalacticPosition(id, NetProtocol.Str(p, "name"), sys, interstellar, NetProtocol.Bool(p, "journey", false), interstellar ? at : Vec2D.Zero, interstellar ? Vec2D.Zero : at, NetProtocol.OptStr(p, "v") ?? ""));
      }
   }
}
