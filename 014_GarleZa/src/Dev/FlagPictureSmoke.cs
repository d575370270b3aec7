using Godot;
using Rocket = GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Net;
using GarleZa.Persistence;

namespace GarleZa.Dev;

/// Test-mode driver for the flag-and-picture smoke test. The save and import steps only run headless
/// with RF_DATA_ROOT set, so they work inside a sandboxed profile.
///
/// Imports a picture DIRECTLY into the DecalLibrary, bypassing the browser/decal-editor UI, then plants
/// a flag and checks that picture flags render their banner cloth at the picture's own size.
public partial class FlagPictureSmoke : Node {
    private const int PictureWidth = 200;
    private const int PictureHeight = 100;
    private static GameSession Session => Bootstrap.Session;

    private static bool Headless() {
        return DisplayServer.GetName() == "headless" && !string.IsNullOrEmpty(OS.GetEnvironment("RF_DATA_ROOT"));
    }

    /// Host seam, step 1: a save to resume (so no in-process fresh-NewGame rebuild wipes the decal). Call before NewGame.
    public bool PrepareHostPadSave(string name) {
        if (!Headless()) return false;
        var starter = Rocket.DefaultBlueprints.Starter();
        var world = SavegameAdapter.FreshLaunchWorld(starter, "earth");
        new SavegameStore(null).Save(SavegameAdapter.ToSavegame(world, name, "earth", starter));
        return true;
    }

    /// Imports a real picture through the same DecalLibrary the browser uses, rich in the given tone.
    /// The picture is 200x100.
    public string ImportPicture(int tone) {
        // The empty result, unlike a real one, lacks the "import:" prefix.
        if (!Headless()) return "";
        using var image = Image.CreateEmpty(PictureWidth, PictureHeight, false, Image.Format.Rgba8);
        for (int y = 0; y < PictureHeight; y++) {
            // Red rises across x (0 to 199/200), green down y (0 to 99/100), and blue is fixed by
            // tone; tone 255 gives blue 1.
            for (int x = 0; x < PictureWidth; x++) image.SetPixel(x, y, new Color(x / 200f, y / 100f, tone / 255f, 1f));
        }
        var library = new DecalLibrary(AppPaths.Root);
        var decal = library.Import(image.SavePngToBuffer(), "Smoke " + tone, 8);
        return "import:" + decal.Id;
    }

    /// Requests planting a flag with the given id (a picture); an empty id plants the default flag.
    public bool Plant(string chosenId) {
        var session = Session;
        if (session == null) return false;
        session.Sim.Input.PlantFlagRequested = true;
        session.Sim.Input.PlantFlagDecalId =
            FlagPlanting.PlantableId(session.World, session, chosenId.Length == 0 ? null : chosenId);
        return true;
    }

    /// <summary>
    /// -1 means there is no session, kept apart from a real count of zero.
    /// </summary>
    public int FlagCount() => Session?.World.PlantedFlags.Count ?? -1;
    public int PictureCount() => Session?.World.FlagPictures.Count ?? -1;

    /// Dump of the world's flags + the cloth texture each renders with, for the assertion harness.
    public string Report() {
        var session = Session;
        if (session == null) return "no session";
        var field = Find(GetTree().Root);
        var s = new System.Text.StringBuilder();
        foreach (var f in session.World.PlantedFlags) {
            Vector2I? cloth = field?.ClothSizeOf(f.Id);
            s.Append(f.Id).Append(" decal=").Append(f.FlagDecalId ?? "default").Append(" cloth=")
                .Append(cloth.HasValue ? $"{cloth.Value.X}x{cloth.Value.Y}" : "not drawn").Append(';');
        }
        s.Append(" pictures=").Append(session.World.FlagPictures.Count);
        return s.ToString();
    }

    /// True if every PICTURE flag renders a banner as the picture's own 200x100, and at least one.
    public bool EveryPictureFlagShowsItsPicture() {
        var session = Session;
        if (session == null) return false;
        var field = Find(GetTree().Root);
        if (field == null) return false;
        int count = 0;
        foreach (var f in session.World.PlantedFlags) {
            if (!FlagPictureStore.IsPictureId(f.FlagDecalId)) continue;
            Vector2I? cloth = field.ClothSizeOf(f.Id);
            // A picture flag whose cloth is not drawn fails the whole check, as does any size
            // other than exactly 200x100.
            if (!cloth.HasValue || cloth.Value != new Vector2I(PictureWidth, PictureHeight)) return false;
            count++;
        }
        // With no picture flags among those planted, the result is false, so a plant that fell
        // back to the default flag does not pass.
        return count > 0;
    }

    /// <summary>
    /// Depth-first from the given node, returning the first FlagField met, or null if the tree
    /// holds none.
    /// </summary>
    private static FlagField Find(Node node) {
        if (node is FlagField field) return field;
        foreach (Node child in node.GetChildren()) {
            FlagField found = Find(child);
            if (found != null) return found;
        }
        return null;
    }
}
