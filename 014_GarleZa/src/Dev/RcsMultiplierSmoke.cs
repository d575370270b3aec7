/*
 * Checks the builder's cluster-multiplier slider for RCS parts headlessly, using a blueprint with
 * two RCS parts, an engine and a fuel tank that is swapped in by reflection. Each RCS part is
 * first edited alone, testing slider bounds, horizontal fit, the edit itself, undo and redo. A
 * mixed selection of all four parts then checks the shown starting value and that an edit reaches
 * only the propulsion parts. Finally it puts the controller in Story mode and expects the private
 * setter to refuse an edit. Failures throw and are logged; Finished is always set, Passed only at
 * the end.
 */
using Godot;
using System;
using System.Linq;
using System.Reflection;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.UI;

namespace GarleZa.Dev;

/// <summary>Headless editor/Undo/layout smoke. Scratch datasets only; no network.</summary>
public partial class RcsMultiplierSmoke : Node
{
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    public bool Finished { get; private set; }
    public bool Passed { get; private set; }
    private static void Expect(bool value, string why) { if (!value) throw new InvalidOperationException(why); }
    /// <summary>
    /// Depth-first search that returns the first HSlider, starting with the node itself, or null
    /// when the subtree has none.
    /// </summary>
    private static HSlider Slider(Node node) { if (node is HSlider s) return s; foreach (Node child in node.GetChildren()) { var result = Slider(child); if (result is not null) return result; } return null; }

    public async void Check(BuilderScene scene)
    {
        Finished = Passed = false;
        try
        {
            Expect(DisplayServer.GetName() == "headless" && !string.IsNullOrEmpty(OS.GetEnvironment("RF_DATA_ROOT")), "Scratch headless only");
            var builder = scene.Controller; var type = builder.GetType();
            type.GetProperty("_blueprint", Private).SetValue(builder, new GridBlueprint { Name = "RCS multiplier inputs", Parts = new[] { new GridPart { InstanceId = "a", CatalogId = "rcs_2_3", GridX = 0 }, new GridPart { InstanceId = "b", CatalogId = "rcs_4_4", GridX = 10 }, new GridPart { InstanceId = "c", CatalogId = "engine_hawk", GridX = 20 }, new GridPart { InstanceId = "tank", CatalogId = "fuel_tank", GridX = 40 } } });
            type.GetMethod("RefreshAll", Private).Invoke(builder, null);
            Control Popup() => (Control)type.GetField("_partSettingsPopup", Private).GetValue(builder);
            // Finds the node named EngineMultiplier in the popup, then the first slider inside it.
            HSlider ClusterSlider() => Slider(Popup().FindChild("EngineMultiplier", true, false));
            foreach (string id in new[] { "a", "b" })
            {
                builder.Select(id); type.GetMethod("OpenPartSettingsPopup", Private).Invoke(builder, null);
                // The popup is reopened for each part, so its layout needs frames again before it
                // is measured.
                for (int i = 0; i < 8; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                // The slider must cover cluster sizes 1 to 9 in whole steps.
                var cluster = ClusterSlider(); Expect(cluster is not null && cluster.MinValue == 1 && cluster.MaxValue == 9 && cluster.Step == 1, "Missing RCS cluster slider or wrong bounds");
                Expect(cluster.Size.X > 40 && cluster.GlobalPosition.X >= Popup().GlobalPosition.X && cluster.GetGlobalRect().End.X <= Popup().GetGlobalRect().End.X, "Cluster slider clipped horizontally");
                // Setting Value is expected to update the part at once, with no frame wait.
                cluster.Value = 9; Expect(builder.Blueprint.ByInstanceId(id).EngineMultiplier == 9, "Slider did not edit RCS");
                // Undo must restore both the model and the rebuilt slider to 1.
                builder.Undo(); Expect(builder.Blueprint.ByInstanceId(id).EngineMultiplier == 1 && ClusterSlider().Value == 1, "Undo did not restore RCS multiplier and slider");
                builder.Redo(); Expect(ClusterSlider().Value == 9, "Redo left stale slider");
            }
            // After the loop, redo has left a and b at 9, while c and the tank are still at 1.
            builder.SelectMany(new[] { "a", "b", "c", "tank" });
            type.GetMethod("OpenPartSettingsPopup", Private).Invoke(builder, null);
            // With values 9, 9 and 1 on the propulsion parts, the slider must show the minimum, 1.
            Expect(ClusterSlider().Value == 1, "Mixed engine/RCS selection did not use minimum multiplier");
            // Setting 4 must reach a, b and c but leave the tank at 1.
            ClusterSlider().Value = 4; Expect(builder.Blueprint.Parts.Where(p => p.InstanceId != "tank").All(p => p.EngineMultiplier == 4), "Mixed selection missed propulsion hardware"); Expect(builder.Blueprint.ByInstanceId("tank").EngineMultiplier == 1, "Edited non-propulsion part");
            // The original progression state is saved so it can be restored after the Story-mode
            // check.
            var stateField = type.GetField("_progressionState", Private); var oldState = stateField.GetValue(builder); stateField.SetValue(builder, new ProgressionState { Mode = GameMode.Story });
            // SetSelectedEngineMultiplier returns false when it refuses the edit, which Story mode
            // is expected to cause.
            Expect(!(bool)type.GetMethod("SetSelectedEngineMultiplier", Private).Invoke(builder, new object[] { 7 }), "Career accepted cluster edits"); stateField.SetValue(builder, oldState);
            GD.Print($"RCS_MULTIPLIER_LAYOUT_PASS {AppTheme.ViewportSize}"); Passed = true;
        }
        catch (Exception ex) { GD.PushError(ex.ToString()); }
        finally { Finished = true; }
    }
}
