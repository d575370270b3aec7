using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Sim;
using GarleZa.Persistence;

namespace GarleZa.Engine;

/// <summary>
/// One rebindable control: a stable <paramref name="ActionId"/>, a player-facing
/// <paramref name="Label"/>, the settings <paramref name="Category"/> that lists it (Flight /
/// RCS / View / Builder), and the built-in default key (physical keycode — layout-independent).
/// </summary>
public sealed record GameKeyBinding(string ActionId, string Label, string Category, Key[] Defaults);

/// <summary>
/// Rebindable keyboard controls.
///
/// Every binding is a Godot InputMap action whose events are
/// <see cref="InputEventKey.PhysicalKeycode"/> keys — matched by key position, not by the
/// active keyboard layout.
/// </summary>
public static class GameKeyMap
{
 public static readonly string CategoryFlight = "Flight";
 public static readonly string CategoryRcs = "RCS";
 public static readonly string CategoryView = "View";
 public static readonly string CategoryBuilder = "Builder";
 public static readonly string CategoryHud = "HUD";

 public const string HudEditAction = "hud_edit";
 public const string HudArrangeAction = "hud_arrange";
 public const string FreeCameraAction = "free_camera";
 public const string ZoomInAction = "zoom_in";
 public const string ZoomOutAction = "zoom_out";
 public const string EvaBuildRotateAction = "eva_build_rotate";
 public const string EvaBuildRotateBackAction = "eva_build_rotate_ccw";
 public const string EvaBuildFlipAction = "eva_build_flip";
 public const string EvaBuildFlipVerticalAction = "eva_build_flip_v";
 public const string EvaBuildSmallerAction = "eva_build_smaller";
 public const string EvaBuildLargerAction = "eva_build_larger";
 public const string EvaBuildPlaceAction = "eva_build_place";

 /// Shift, Alt, Meta and Ctrl modifier bits of a chord.
 const long ModifierBits = (long)(KeyModifierMask.MaskShift | KeyModifierMask.MaskAlt | KeyModifierMask.MaskMeta | KeyModifierMask.MaskCtrl);

 public static readonly GameKeyBinding[] All = new GameKeyBinding[]
 {
 // ---- Flight: throttle ---------------------------------------------------------
 new("throttle_zero", "Throttle to zero", CategoryFlight, new[] { Key.Key0, Key.Kp0 }),
 new("throttle_hard_arm", "Throttle full (arm)", CategoryFlight, new[] { Key.Key9 }),
 new("throttle_arm", "Throttle incremental (arm)", CategoryFlight, new[] { Key.Key1, Key.Key2, Key.Key3, Key.Key4, Key.Key5, Key.Key6, Key.Key7, Key.Key8, Key.Kp1, Key.Kp2, Key.Kp3, Key.Kp4, Key.Kp5, Key.Kp6, Key.Kp7, Key.Kp8 }),

 // ---- Flight: RCS ----------------------------------------------------------------
 new("rcs_toggle", "RCS toggle", CategoryRcs, new[] { Key.C }),
 new("rcs_rotation", "RCS rotation", CategoryRcs, new[] { Key.X }),
 new("rcs_color_cycle", "RCS colour mode cycle", CategoryRcs, new[] { Key.Z }),
 new("rcs_translation", "RCS translation", CategoryRcs, new[] { Key.V }),

 // ---- Flight: pointing (hold to steer) -----------------------------------------
 new("prograde", "Prograde", CategoryFlight, new[] { Key.W }),
 new("retrograde", "Retrograde", CategoryFlight, new[] { Key.S }),
 new("normal", "Normal", CategoryFlight, new[] { Key.J }),
 new("anti_normal", "Anti-normal", CategoryFlight, new[] { Key.K }),
 new("radial_in", "Radial in", CategoryFlight, new[] { Key.I }),
 new("radial_out", "Radial out", CategoryFlight, new[] { Key.O }),

 // ---- Flight: EVA, lasers, mirror, joints ---------------------------------------
 new("eva_board", "EVA: board", CategoryFlight, new[] { Key.H }),
 new("eva_jump", "EVA: jump", CategoryFlight, new[] { Key.Tab }),
 new("eva_run", "EVA: run (hold)", CategoryFlight, new[] { Key.Slash }),
 new("eva_build", "EVA: build", CategoryFlight, new[] { Key.I }),
 new("eva_sidearm", "EVA: draw or holster sidearm", CategoryFlight, new[] { Key.F7 }),
 new("eva_fire", "EVA: fire sidearm", CategoryFlight, new[] { Key.F8 }),
 new("eva_clip", "EVA: clip through hulls", CategoryFlight, new[] { Key.Insert }),
 new("eva_plant_flag", "EVA: plant flag", CategoryFlight, new[] { Key.Pagedown }),
 new("fire_lasers", "Fire lasers", CategoryFlight, new[] { Key.F4 }),
 new("mirror_vessel", "Mirror vessel", CategoryFlight, new[] { Key.F3 }),
 new("joint_left", "Rotate joint left", CategoryFlight, new[] { Key.Home }),
 new("joint_right", "Rotate joint right", CategoryFlight, new[] { Key.End }),

 // ---- Flight: SAS ----------------------------------------------------------------
 new("sas_toggle", "SAS toggle", CategoryFlight, new[] { Key.T }),
 new("sas_cycle", "SAS cycle mode", CategoryFlight, new[] { Key.Y }),
 new("sas_hold", "SAS hold rotation", CategoryRcs, new[] { Key.Q }),

 // ---- View ----------------------------------------------------------------------
 new("camera_pan_home", "Pan camera home", CategoryView, new[] { Key.R }),
 new("camera_align_prograde", "Align camera to prograde", CategoryView, new[] { Key.P }),
 new("camera_grid", "Cycle camera grid", CategoryView, new[] { Key.G }),

 // ---- Builder ---------------------------------------------------------------------
 new("space", "Recenter / Take off / Dock", CategoryBuilder, new[] { Key.Space }),
 new("asset_placer", "Asset placer", CategoryBuilder, new[] { Key.B }),

 // ---- HUD ---------------------------------------------------------------------------
 new("hud_edit", "Edit HUD — resize with arrows", CategoryHud, new[] { Key.Semicolon }),
 new("hud_arrange", "Arrange HUD", CategoryHud, new[] { Key.Backslash }),

 // ---- Camera (free camera + keyboard zoom) ------------------------------------
 new("free_camera", "Free camera", CategoryView, new[] { Key.F }),
 new("zoom_in", "Zoom in (keyboard)", CategoryView, new[] { Key.Equal }),
 new("zoom_out", "Zoom out (keyboard)", CategoryView, new[] { Key.Minus }),
 new("speed_limit_toggle", "Toggle speedometer limit", CategoryFlight, new[] { Key.L }),

 // ---- EVA: build a new part (while holding the placer) ------------------------
 new("eva_build_rotate", "Build: rotate clockwise", CategoryBuilder, new[] { Key.Backslash }),
 new("eva_build_rotate_ccw", "Build: rotate counter-clockwise", CategoryBuilder, new[] { Key.Left }),
 new("eva_build_flip", "Build: flip horizontally", CategoryBuilder, new[] { (Key)KeyModifierMask.MaskShift | Key.Backslash, Key.U }),
 new("eva_build_flip_v", "Build: flip vertically", CategoryBuilder, new[] { Key.Up }),
 new("eva_build_smaller", "Build: smaller", CategoryBuilder, new[] { Key.Comma, Key.Less }),
 new("eva_build_larger", "Build: larger", CategoryBuilder, new[] { Key.Period, Key.Greater }),
 new("eva_build_place", "Build: place the part", CategoryBuilder, new[] { Key.Enter }),

 // ---- User HUD presets ---------------------------------------------------------
 new("hud_window_1", "HUD window 1 (numpad 1)", CategoryHud, new[] { Key.Key1, Key.Kp1 }),
 new("hud_window_2", "HUD window 2 (numpad 2)", CategoryHud, new[] { Key.Key2, Key.Kp2 }),
 new("hud_window_3", "HUD window 3 (numpad 3)", CategoryHud, new[] { Key.Key3, Key.Bracketleft, Key.Braceleft, Key.Kp3 }),
 new("hud_window_4", "HUD window 4 (numpad 4)", CategoryHud, new[] { Key.Kp4 }),
 new("hud_window_5", "HUD window 5 (numpad 5)", CategoryHud, new[] { Key.Kp5 }),
 new("hud_window_6", "HUD window 6 (numpad 6)", CategoryHud, new[] { Key.Bracketright, Key.Braceright, Key.Kp6 }),
 new("hud_window_7", "HUD window 7 (numpad 7)", CategoryHud, new[] { Key.Kp7 }),
 new("hud_window_8", "HUD window 8 (numpad 8)", CategoryHud, new[] { Key.Kp8 }),
 new("hud_window_9", "HUD window 9 (numpad 9)", CategoryHud, new[] { Key.Quoteleft, Key.Numbersign, Key.Kp9 }),
 };

 /// Actions whose keys Apply keeps even when they are suppressed.
 static readonly HashSet<string> ProtectedActions = new();

 /// Physical keys Apply leaves out of every unprotected binding (see SetSuppressedKeys).
 static readonly HashSet<Key> Suppressed = new();

 /// Actions that keep their keys while the EVA placing keys are taken.
 public static readonly string[] EvaPlacingActions = [EvaBuildRotateAction, EvaBuildRotateBackAction, EvaBuildFlipAction, EvaBuildFlipVerticalAction, EvaBuildSmallerAction, EvaBuildLargerAction, EvaBuildPlaceAction];
 /// Keys handed to the EVA placing actions while they are taken; other bindings lose them.
 static readonly HashSet<long> EvaTaken = new();
 static bool _evaTaken;
 static bool _evaWorldMovement;
 /// Placeholder passed to EvaPlacingKeyHandOff.Slots.
 const Key EvaPlaceholderKey = Key.F35;

 /// The action id bound to HUD preset `slot` (1–9) — `hud_window_1`…
 public static string HudWindowAction(int slot) => "hud_window_" + slot;

 /// The Alt chord of a key.
 static Key WithAlt(Key key) => key | (Key)KeyModifierMask.MaskAlt;

 /// Hands the EVA placing keys to the placing actions (or back) and releases any other
 /// action that loses a key it was holding.
 public static void SetEvaPlacingKeysTaken(UserSettings settings, bool taken, bool worldMovement = false)
 {
  // Because && binds tighter than ||, this returns when neither flag changes or when settings is
  // null. A null settings leaves the stored flags untouched.
  if (_evaTaken == taken && _evaWorldMovement == worldMovement || settings is null)
   return;
  // Both flags are stored before Apply because CollectEvaTaken reads them to build EvaTaken.
  _evaTaken = taken;
  _evaWorldMovement = worldMovement;
  Apply(settings);
  // Handing keys back only adds events again, so nothing needs releasing.
  if (!taken)
   return;
  // Apply has already removed the lost keys from these actions. Releasing them keeps an action
  // held through the hand-off from staying pressed with no key bound to release it.
  foreach (var b in All)
   if (EvaPlacingKeyHandOff.LosesKey(Codes(EffectiveKeys(settings, b)), EvaTaken, EvaExempt(b.ActionId)))
    Input.ActionRelease(b.ActionId);
 }

 /// <summary>
 /// The placing actions and protected actions keep their keys during the hand-off.
 /// </summary>
 static bool EvaExempt(string action)
  => Array.IndexOf(EvaPlacingActions, action) >= 0 || ProtectedActions.Contains(action);

 /// <summary>
 /// EvaPlacingKeyHandOff works on raw key codes, so modifier bits stay in each code.
 /// </summary>
 static long[] Codes(Key[] keys) => keys.Select(k => (long)k).ToArray();

 static void CollectEvaTaken(UserSettings settings)
 {
  // This is rebuilt on every Apply so it follows the current overrides. It stays empty while the
  // keys are not taken.
  EvaTaken.Clear();
  if (!_evaTaken)
   return;
  foreach (var binding in All)
   if (Array.IndexOf(EvaPlacingActions, binding.ActionId) >= 0)
    foreach (var key in EffectiveKeys(settings, binding))
     if (!_evaWorldMovement || key is not (Key.A or Key.D or Key.S or Key.W))
      EvaTaken.Add((long)key);
 }

 /// Sets the keys left out of unprotected bindings and re-applies them when the set changes.
 public static void SetSuppressedKeys(UserSettings settings, IReadOnlyCollection<Key> keys)
 {
  // Returning on an equal set skips a full InputMap rebuild. A null keys collection throws here.
  if (Suppressed.SetEquals(keys))
   return;
  Suppressed.Clear();
  foreach (var key in keys)
   Suppressed.Add(key);
  // With null settings the new set is still stored and takes effect on the next Apply.
  if (settings is not null)
   Apply(settings);
 }

 /// (Re)binds every game InputMap action from the current bindings. Safe to call any time.
 public static void Apply(UserSettings settings)
 {
  // This must run before the loop, because Slots reads EvaTaken.
  CollectEvaTaken(settings);
  foreach (var binding in All)
  {
   var action = binding.ActionId;
   // 0.2 is the deadzone for newly created actions only. Existing actions are reused.
   if (!InputMap.HasAction(action))
    InputMap.AddAction(action, 0.2f);
   // Erasing first keeps repeated calls from stacking duplicate events.
   InputMap.ActionEraseEvents(action);
   var isProtected = ProtectedActions.Contains(action);
   foreach (var slot in EvaPlacingKeyHandOff.Slots(Codes(EffectiveKeys(settings, binding)), EvaTaken, EvaExempt(action), (long)EvaPlaceholderKey))
   {
    var key = (Key)slot;
    // A chord is suppressed only when the set holds that exact chord, modifier bits included.
    if (isProtected || !Suppressed.Contains(key))
     InputMap.ActionAddEvent(action, EventFor(key));
   }
  }
 }

 /// A physical-key event for a binding; a bound key with modifier bits set is that chord whole.
 static InputEventKey EventFor(Key binding)
 {
  // The modifier bits are split off into flags. For example, Shift|Backslash becomes
  // PhysicalKeycode Backslash with ShiftPressed true.
  var raw = (long)binding;
  return new InputEventKey
  {
   PhysicalKeycode = (Key)(raw & ~ModifierBits),
   ShiftPressed = (raw & (long)KeyModifierMask.MaskShift) != 0,
   AltPressed = (raw & (long)KeyModifierMask.MaskAlt) != 0,
   CtrlPressed = (raw & (long)KeyModifierMask.MaskCtrl) != 0,
   MetaPressed = (raw & (long)KeyModifierMask.MaskMeta) != 0,
  };
 }

 /// True for the modifier keys themselves (Shift/Ctrl/Meta/Alt).
 public static bool IsModifierKey(Key key) =>
  key is Key.Shift or Key.Ctrl or Key.Meta or Key.Alt;

 /// <summary>
 /// Any modifier bits already on physicalKey are dropped. Only the Shift, Alt, Meta and Ctrl bits
 /// are taken from modifiers; other mask bits are discarded. For example, Chord(S, Ctrl|Shift) is
 /// labelled "CTRL SHIFT S".
 /// </summary>
 public static Key Chord(Key physicalKey, KeyModifierMask modifiers) =>
  (physicalKey & ~(Key)ModifierBits) | (Key)((long)modifiers & ModifierBits);

 /// The resolved keys for a binding: a single-key user override, else the defaults.
 public static Key[] EffectiveKeys(UserSettings settings, GameKeyBinding binding)
 {
  // A stored 0 counts as no override. Any other value replaces the whole default list with that
  // one key, chord bits included.
  if (settings.KeyBindingOverrides.TryGetValue(binding.ActionId, out var code) && code !=0)
   return [(Key)code];
  // This returns the shared Defaults array, so callers must not modify it.
  return binding.Defaults;
 }

 /// <summary>
 /// This reports only whether an entry exists, whatever its value.
 /// </summary>
 public static bool IsOverridden(UserSettings settings, string actionId) => settings.KeyBindingOverrides.ContainsKey(actionId);

 /// Overrides the physical key for a control. Caller is responsible for conflict handling.
 public static void SetOverride(UserSettings settings, string actionId, Key physicalKey)
 {
  // The value is stored as a long so that chord bits survive. Apply rebinds immediately.
  settings.KeyBindingOverrides[actionId] = (long)physicalKey;
  Apply(settings);
 }

 public static void ClearAllOverrides(UserSettings settings)
 {
  // Every action reverts to its defaults.
  settings.KeyBindingOverrides.Clear();
  Apply(settings);
 }

 /// Human-readable label for a physical keycode or chord ("CTRL SHIFT S"; CMD on macOS,
 /// META elsewhere). The key itself is named as the active keyboard layout labels it.
 public static string KeyLabel(Key physicalKey)
 {
  var raw = (long)physicalKey;
  // Prefixes always come in the order CTRL, META/CMD, ALT, SHIFT, followed by the bare key's own
  // label.
  if ((raw & ModifierBits) != 0)
  {
   var prefix = "";
   if ((raw & (long)KeyModifierMask.MaskCtrl) != 0) prefix += "CTRL ";
   if ((raw & (long)KeyModifierMask.MaskMeta) != 0) prefix += OS.GetName() == "macOS" ? "CMD " : "META ";
   if ((raw & (long)KeyModifierMask.MaskAlt) != 0) prefix += "ALT ";
   if ((raw & (long)KeyModifierMask.MaskShift) != 0) prefix += "SHIFT ";
   return prefix + KeyLabel((Key)(raw & ~ModifierBits));
  }

  // Bare modifier keys are named directly, without a layout lookup.
  switch (physicalKey)
  {
   case Key.Shift: return "SHIFT";
   case Key.Ctrl: return "CTRL";
   case Key.Meta: return "META";
   case Key.Alt: return "ALT";
  }

  // The layout key is used here so the label matches the key's printed symbol on the active
  // layout.
  var key = LayoutKey(physicalKey);
  return key switch
  {
   Key.Escape => "ESC",
   Key.Backspace => OS.GetName() == "macOS" ? "DELETE" : "BKSP",
   Key.Enter => "ENTER",
   Key.KpEnter => "KP ENTER",
   Key.Left => "←",
   Key.Up => "↑",
   Key.Right => "→",
   Key.Down => "↓",
   Key.Pageup => "PG UP",
   Key.Pagedown => "PG DN",
   Key.Comma => ",",
   Key.Period => ".",
   Key.Minus => "-",
   Key.Equal => "=",
   _ => OS.GetKeycodeString(key).ToUpperInvariant(),
  };
 }

 /// The key the active keyboard layout puts on a physical key.
 static Key LayoutKey(Key physicalKey)
 {
  // The layout's label is preferred, then its keycode. The physical key itself is the fallback
  // when both return 0.
  var label = DisplayServer.KeyboardGetLabelFromPhysical(physicalKey);
  if (label != 0)
   return label;
  var key = DisplayServer.KeyboardGetKeycodeFromPhysical(physicalKey);
  return key == 0 ? physicalKey : key;
 }

 /// A binding's key set rendered as one label string: "A / N" (two options).
 public static string BindingLabel(UserSettings settings, GameKeyBinding binding)
  => string.Join(" / ", from k in EffectiveKeys(settings, binding) select KeyLabel(k));

 /// The keys string for an action id, or null when no binding has that id.
 public static string BindingLabelFor(UserSettings settings, string actionId)
 {
  // A linear scan over All. An unknown id gives null rather than throwing.
  foreach (var b in All)
   if (b.ActionId == actionId)
    return BindingLabel(settings, b);
  return null;
 }
}
