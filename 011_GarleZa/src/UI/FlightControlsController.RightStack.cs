/*
 * Builds the touch rail once: a bottom-pinned column of sidearm, SAS, RCS, staging, engine,
 * throttle, EVA and map keys, several of them hidden until Process decides they apply. Taps reach
 * the simulator through TouchTapHandler children added by HookTap, and the climb keys through the
 * hold Hook. The throttle bar records guidance and then writes an absolute throttle into the
 * simulator input. KeyHintTooltip and RecordThrottleGuidance are shared with the cockpit strip.
 */
using Godot;
using GarleZa.Core.Sim;
using GarleZa.Core.Sim.Readout;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Maths;
using GarleZa.Core.Galaxy;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.UI.Hud;
using GarleZa.Persistence;
namespace GarleZa.UI;

internal sealed partial class FlightControlsController
{
    private void BuildRightStack()
    {
        _rightStack = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Pass };
        _host.AddChild(_rightStack);

        // Stretchy filler that pins the keys to the bottom of the rail.
        _rightStackTopSpacer = new Control
        {
            SizeFlagsVertical = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _rightStack.AddChild(_rightStackTopSpacer);

        // EVA sidearm: FIRE above GUN, one tap = one shot / one draw or holster.
        _fireButton = RailKey(Loc.T("FIRE"), Loc.T("Fire"));
        _fireButton.Visible = false;
        UiAudio.MutePressSound(_fireButton);
        // Each tap adds one to a press counter, so quick taps are counted separately.
        HookTap(_fireButton, () => _sim.Input.FireSidearmPresses++);
        _rightStack.AddChild(_fireButton);

        _sidearmButton = RailLamp(Loc.T("GUN"), Loc.T("Sidearm"));
        _sidearmButton.Visible = false;
        HookTap(_sidearmButton, () => AstronautHud.RequestSidearmToggle(_sim.State, _sim));
        _rightStack.AddChild(_sidearmButton);

        _sasButton = RailLamp(Loc.T("SAS"), Loc.T("SAS"));
        HookTap(_sasButton, () => _sim.Input.SasToggle = true);
        // The SAS rail key starts hidden on mobile.
        _sasButton.Visible = !AppTheme.IsMobile;
        _rightStack.AddChild(_sasButton);

        _rcsButton = RailLamp(Loc.T("RCS"), Loc.T("RCS"));
        HookTap(_rcsButton, OnRcsTapped);
        _rightStack.AddChild(_rcsButton);

        _stagingButton = RailKey(Loc.T("STG"), Loc.T("Staging"));
        HookTap(_stagingButton, () => ToggleStagingRequested?.Invoke());
        _rightStack.AddChild(_stagingButton);

        // Engine toggle (on/off), above the throttle on desktop.
        _engineButton = RailLamp(Loc.T("ENG"), Loc.T("Engine"));
        UiAudio.MutePressSound(_engineButton);
        HookTap(_engineButton, RequestEngineToggle);
        // On mobile ENG goes below the throttle bar instead.
        if (!AppTheme.IsMobile) _rightStack.AddChild(_engineButton);

        // Tall vertical throttle bar.
        _throttleBar = new FlightThrottleBar { Value = 1, SizeFlagsVertical = Control.SizeFlags.ShrinkBegin };
        _throttleBar.ValueChanged += v =>
        {
            RecordThrottleGuidance(v);
            // Locking is handled through InteractionLocked, which Process sets.
            if (_activeVessel != null) _sim.Input.ThrottleAbsolute = v;
        };
        _rightStack.AddChild(_throttleBar);

        if (AppTheme.IsMobile) _rightStack.AddChild(_engineButton);

        // FPS EVA run toggle (latched).
        _runButton = RailLamp(Loc.T("RUN"), Loc.T("Run"));
        _runButton.Visible = false;
        HookTap(_runButton, () => { _runLatched = !_runLatched; });
        _rightStack.AddChild(_runButton);

        // FPS EVA jump.
        _jumpButton = RailKey(Loc.T("JUMP"), Loc.T("Jump"));
        _jumpButton.Visible = false;
        HookTap(_jumpButton, OnJumpTapped);
        _rightStack.AddChild(_jumpButton);

        // FPS EVA ladder UP/DOWN keys, shown while a ladder is in reach.
        _climbUpButton = RailStackKey(Loc.T("CLIMB"), DeckChrome.Direction.Up, Loc.T("Climb up"));
        _climbUpButton.Visible = false;
        Hook(_climbUpButton, OnClimbUpHeld);
        _rightStack.AddChild(_climbUpButton);

        _climbDownButton = RailStackKey(Loc.T("CLIMB"), DeckChrome.Direction.Down, Loc.T("Climb down"));
        _climbDownButton.Visible = false;
        Hook(_climbDownButton, OnClimbDownHeld);
        _rightStack.AddChild(_climbDownButton);

        _mapButton = RailLamp(Loc.T("MAP"), Loc.T("Map view"));
        ((DeckAnnunciator)_mapButton).InkWhenOff = true;  // the label stays readable while off
        HookTap(_mapButton, () =>
        {
            GuidanceAction?.Invoke("map");
            ToggleMapRequested?.Invoke();
        });
        _rightStack.AddChild(_mapButton);
    }

    private void RecordThrottleGuidance(double value)
    {
        if (_activeVessel != null)
        {
            double current = _activeVessel.State.Throttle;
            // A change of more than 0.001 either way reports throttle_up or throttle_down, and
            // every call also reports throttle.
            if (value > current + 0.001)
                GuidanceAction?.Invoke("throttle_up");
            else if (value < current - 0.001)
                GuidanceAction?.Invoke("throttle_down");
        }
        GuidanceAction?.Invoke("throttle");
    }

    /// Caption plus the caller's bound key ("Staging [Tab]"); just the caption when
    /// unbound. Labels come in as captions, already localized.
    private static string KeyHintTooltip(string label, string actionId)
    {
        var host = FrontendHost.Current;
        if (host == null) return label;
        // The first binding with a matching action id wins; an unknown id or a missing host gives
        // the bare label.
        foreach (var binding in GameKeyMap.All)
            if (binding.ActionId == actionId)
                return TooltipKeys.Compose(label, GameKeyMap.BindingLabel(host.Settings, binding));
        return label;
    }

    private static void HookTap(BaseButton b, System.Action onTap)
    {
        // The handler is added as a child of the button, so it is freed along with it.
        b.AddChild(new TouchTapHandler(b, onTap));
    }
}
