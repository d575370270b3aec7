/*
 * Drives the builder's part-settings popup headlessly to check the piston extend and retract speed
 * fields. It swaps a two-piston blueprint into the controller's private state by reflection,
 * refreshes, selects both parts, opens the popup and waits for layout. It then checks each field's
 * keyboard type and horizontal fit, and scripts commits, undo/redo, invalid text, clamping and a
 * mid-edit selection change, asserting both pistons after every step. A failed expectation throws
 * and is logged; Passed is set only after the pass marker prints.
 */
using Godot;
using System;
using System.Linq;
using System.Reflection;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.UI;

namespace GarleZa.Dev;

/// <summary>Headless layout/undo smoke. Scratch datasets only; no network.</summary>
public partial class PistonSettingsSmoke : Node
{
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    public bool Finished { get; private set; }
    public bool Passed { get; private set; }
    private static void Expect(bool value, string why) { if (!value) throw new InvalidOperationException(why); }
    /// <summary>
    /// Being async void, callers cannot await this and must poll Finished, which the finally block
    /// sets on success or failure.
    /// </summary>
    public async void Check(BuilderScene scene)
    {
        // Reset first so a repeated run never reports the previous result while still in progress.
        Finished = Passed = false;
        try
        {
            Expect(DisplayServer.GetName() == "headless" && !string.IsNullOrEmpty(OS.GetEnvironment("RF_DATA_ROOT")), "Scratch headless only");
            var builder = scene.Controller;
            var type = builder.GetType();
            // Both pistons start with no speeds set, so the fields begin from their unset display.
            type.GetProperty("_blueprint", Private).SetValue(builder, new GridBlueprint { Name = "Piston speed inputs", Parts = new[] { new GridPart { InstanceId = "a", CatalogId = "piston", GridX = 0 }, new GridPart { InstanceId = "b", CatalogId = "piston", GridX = 10 } } });
            type.GetMethod("RefreshAll", Private).Invoke(builder, null);
            builder.SelectMany(new[] { "a", "b" });
            type.GetMethod("OpenPartSettingsPopup", Private).Invoke(builder, null);
            // Eight process frames give the popup time to lay out before sizes and global
            // positions are measured.
            for (int i = 0; i < 8; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // The popup field is read again on every call instead of being cached.
            Control Popup() => (Control)type.GetField("_partSettingsPopup", Private).GetValue(builder);
            Func<bool, LineEdit> field = extend => (LineEdit)Popup().FindChild(extend ? "PistonExtendSpeed" : "PistonRetractSpeed", true, false);
            // Checks every part in the blueprint, which here is exactly the two selected pistons.
            Action<double?, double?> expect = (extend, retract) => { foreach (var p in builder.Blueprint.Parts) Expect(p.PistonExtendSpeed == extend && p.PistonRetractSpeed == retract, "Speed edit did not preserve both selected pistons"); };
            // The blur flag picks between the two commit paths, focus loss or Enter, so both are
            // exercised.
            Action<bool, string, bool> submit = (extend, text, blur) => { var f = field(extend); f.Text = text; if (blur) f.EmitSignal(Control.SignalName.FocusExited); else f.EmitSignal(LineEdit.SignalName.TextSubmitted, text); };
            foreach (var f in new[] { field(true), field(false) })
            {
                Expect(f.VirtualKeyboardType == LineEdit.VirtualKeyboardTypeEnum.NumberDecimal, "Speed field does not request decimal keyboard");
                Expect(f.Size.X > 40 && f.GlobalPosition.X >= Popup().GlobalPosition.X && f.GetGlobalRect().End.X <= Popup().GetGlobalRect().End.X, "Speed field clipped horizontally");
            }
            submit(true, "0.012345", false); expect(0.012345, null);
            // The single undo below must restore null, so this extra blur with unchanged text must
            // not add another history step.
            field(true).EmitSignal(Control.SignalName.FocusExited);
            // With no speed set, the field is expected to show 0.5.
            builder.Undo(); expect(null, null); Expect(field(true).Text == "0.5", "Undo left stale speed text");
            builder.Redo(); expect(0.012345, null);
            // A comma decimal separator is accepted: "0,001" commits as 0.001.
            submit(false, "0,001", true); expect(0.012345, .001);
            // Empty, non-numeric, NaN, infinite, zero and negative text must each leave both
            // speeds at 0.001 and restore that text in the field.
            foreach (var invalid in new[] { "", "oops", "NaN", "Infinity", "0", "-1" }) { submit(false, invalid, false); expect(0.012345, .001); Expect(field(false).Text == "0.001", "Invalid input was not restored"); }
            // 100 clamps to an upper limit of 5, and the field must show the clamped value.
            submit(true, "100", false); expect(5, .001); Expect(field(true).Text == "5", "Maximum clamp not displayed");
            // 0.0001 is raised to the 0.001 minimum.
            submit(true, "0.0001", false); expect(.001, .001);
            // Text typed before the selection changes to b alone must not be committed by the
            // later blur.
            var extend = field(true); extend.Text = "3"; builder.Select("b"); extend.EmitSignal(Control.SignalName.FocusExited); expect(.001, .001);
            GD.Print($"PISTON_SETTINGS_LAYOUT_PASS {AppTheme.ViewportSize}"); Passed = true;
        }
        catch (Exception ex) { GD.PushError(ex.ToString()); }
        finally { Finished = true; }
    }
}
