using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Missions;
using GarleZa.Core.Sim;
using GarleZa.Engine.Audio;
using GarleZa.Mods;
using GarleZa.UI.Hud;

namespace GarleZa.UI
{
    // The craft-lost menu: shows once the active vessel loses signal and offers the recovery
    // choices through the caller's callbacks.
    public partial class FailureMenu : Control
    {
        public WorldState World;
        public Func<double> PlayClock;
        public Func<double, double, bool> CanRevertNearPlayTime;
        public Action<double> OnRewindToPlayTime;
        public Func<bool> CanRevertToLaunch;
        public Action OnRevertToLaunch;
        public bool ShowRevertToBuild = true;
        public bool ShowLoadSave = true;
        public bool SharedWorld;
        public Func<bool> MenuOpen;
        public string NewRocketLabel = Loc.Mark("Build a new rocket");
        public Action OnNewRocket;
        public Func<bool> CanRevertToBuild;
        public Action OnRevertToBuild;
        public Func<string> FirstFailure;
        // Gates the Load save choice.
        public Func<bool> CanOpenSaves;
        public Action OnLoadSave;
        public Action OnActiveVesselLost;
        public Action<bool> OnFailureEpisodeChanged;
        public Func<float?> ResolveTopPx;
        
        // The alert column kept clear of the open menu in landscape.
        public AlertStack Toasts;

        // The context panel's top edge in screen pixels, for the open portrait sheet's height.
        public Func<float?> ResolveSheetCoverTopPx;

        /// <summary>
        /// Measured in real seconds since the loss.
        /// </summary>
        private const double AutoOpenDelaySeconds = 3.0;
        /// <summary>
        /// Each offset doubles as the window passed to CanRevertNearPlayTime.
        /// </summary>
        private const double Rewind30Seconds = 30.0;
        private const double Rewind3MinSeconds = 180.0;
        private const float SlideSeconds = 0.16f;

        // The gap beneath the HUD's top chrome.
        private const float TopGap = 8f;
        // The widest the expanded recovery seat grows, so long labels stack rather than widen the panel.
        private const float MaxSheetWidth = 560f;

        private static readonly string ExpandedTitle = Loc.Mark("Craft lost");
        private static readonly string FoldedTitle = Loc.Mark("Recovery");

        private DeckCard _panel;
        private VBoxContainer _column;
        private HBoxContainer _header;
        private DeckFoldRow _fold;
        private DeckText _cause;
        private DeckParagraph _firstFailure;
        private string _firstFailureText = "";
        private VBoxContainer _body;
        private readonly Dictionary<Choice, DeckLitKey> _choiceKeys = new();
        private HFlowContainer _keys;
        private Control _safeBottom;
        // Portrait pushes the fold and actions to the bottom of a sheet; landscape stays content-sized
        // and glassy over the world.
        private Control _stretch;
        private Tween _slide;
        private bool _placeQueued;
        private bool _sheet;

        private Choice? _primary;
        private static readonly Choice[] PrimaryOrder =
        {
            Choice.NewRocket, Choice.RevertToLaunch,
            Choice.Rewind3Min, Choice.Rewind30,
            Choice.RevertToBuild, Choice.LoadSave
        };

        private bool _failureActive;
        private bool _intentional;
        private bool _menuOpen;
        private bool _autoOpened;
        private bool _lastFailureEpisode;
        private bool _shown;
        private bool _placedOpen;
        // The folded clearance currently settled into.
        private float _placedClearance = -1f;
        private double _failurePlayClock;
        private double _failureRealtime;
        // The active id the menu last acted for; a change against a still-flagged loss dismisses it.
        private string _lastSeenActiveId;

        // The loss summary, captured once at loss so it stays fixed while focus moves.
        private string _causeText = "";

        public override void _Ready()
        {
            // Recomposes on a safe-area change, like the hub panels.
            AddToGroup("responsive_ui");
            SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            // Never eats flight gestures; its own buttons are their own hit rects.
            MouseFilter = MouseFilterEnum.Ignore;
            // Keeps processing while the tree is paused.
            ProcessMode = ProcessModeEnum.Always;

            _panel = new DeckCard { Name = "CraftLost", Fill = AppTheme.Deck.ScrimSolid, Visible = false };
            AddChild(_panel);
            _panel.MinimumSizeChanged += QueuePlace;

            _column = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            _panel.AddChild(_column);
            // The panel reads this column's measured floor to size itself open; reflow must reach it.
            _column.MinimumSizeChanged += QueuePlace;

            _header = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            _column.AddChild(_header);

            _fold = new DeckFoldRow
            {
                Title = Loc.T(ExpandedTitle),
                Tint = AppTheme.Deck.Red,
            };
            _fold.Pressed += () =>
            {
                UiAudio.Instance?.PlayClick();
                if (_menuOpen) CloseMenu();
                else OpenMenu();
            };
            _header.AddChild(_fold);

            // On its own row in portrait; beside the fold in landscape.
            _cause = new DeckText
            {
                Color = AppTheme.Deck.Label,
                FontToken = 12,
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
            };

            _stretch = new Control
            {
                MouseFilter = MouseFilterEnum.Ignore,
                SizeFlagsVertical = SizeFlags.ExpandFill,
            };
            _column.AddChild(_stretch);

            _body = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            _column.AddChild(_body);

            _keys = new HFlowContainer
            {
                Alignment = FlowContainer.AlignmentMode.Center,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            // The key row sits inside the body, so its own reflow must also reach placement.
            _keys.MinimumSizeChanged += QueuePlace;
            _safeBottom = new Control { MouseFilter = MouseFilterEnum.Ignore };
            _column.AddChild(_safeBottom);

            BuildContent();
        }

        // Rebuilds after a viewport-mode change, keeping the failure state.
        public void RefreshResponsiveLayout()
        {
            // Failure flags and captured texts are untouched; only the widgets are rebuilt.
            BuildContent();
            QueuePlace();
        }

        // Whether the point lies over the visible panel.
        public bool IsPointOverUi(Vector2 point)
        {
            if (_panel != null && _panel.IsVisibleInTree())
                return _panel.GetGlobalRect().HasPoint(point);
            return false;
        }

        // The global rect of whatever surface is showing, or null when hidden.
        public Rect2? PanelGlobalRect => _panel != null && _panel.IsVisibleInTree()
            ? _panel.GetGlobalRect()
            : null;

        // The folded bar's own rect. Null while the menu is open.
        public Rect2? FoldedGlobalRect => _menuOpen ? null : PanelGlobalRect;

        // Rebuilds the body and the choices from AppTheme.Deck; a layout-mode change calls it again.
        // Landscape keeps a compact bar; portrait a bottom sheet with touch-sized keys.
        private void BuildContent()
        {
            // Desktop flight HUD gives the compact bar; anything else gives the sheet.
            _sheet = !AppTheme.UseDesktopFlightHud;
            _stretch.Visible = _sheet;
            var sep = Mathf.RoundToInt(AppTheme.Deck.S(_sheet ? 8 : 6));
            _column.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(4)));
            _header.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(12)));
            _body.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(6)));
            _keys.AddThemeConstantOverride("h_separation", sep);
            _keys.AddThemeConstantOverride("v_separation", sep);

            _panel.SheetEdge = _sheet;
            _panel.PadX = _sheet ? 12f : 8f;

            // Detached first because the cause moves between header and column across layout
            // modes. On the first build it has no parent.
            _cause.GetParent()?.RemoveChild(_cause);
            if (_sheet)
            {
                _column.AddChild(_cause);
                _column.MoveChild(_cause, _header.GetIndex() + 1);
            }
            else
            {
                _header.AddChild(_cause);
            }

            // _keys is reused across rebuilds, so it is only detached; other body children are
            // freed.
            foreach (Node c in _body.GetChildren())
            {
                _body.RemoveChild(c);
                if (c != _keys) c.QueueFree();
            }
            // Old keys are freed and the map cleared, so only this build's choices are looked up.
            foreach (DeckLitKey k in _choiceKeys.Values)
            {
                _keys.RemoveChild(k);
                k.QueueFree();
            }
            _choiceKeys.Clear();
            // Reset so the next UpdateButtonStates relights the primary choice on the new keys.
            _primary = null;

            if (SharedWorld)
            {
                var sharedNote = new DeckParagraph
                {
                    Color = AppTheme.Deck.Label,
                    FontToken = 12,
                    WrapWidth = _sheet ? 300 : 420,
                    HorizontalAlignment = _sheet ? HorizontalAlignment.Left : HorizontalAlignment.Center,
                };
                sharedNote.SetText(Loc.T("Time keeps running for everyone in a shared world, so there is no revert here."));
                _body.AddChild(sharedNote);
            }

            _firstFailure = new DeckParagraph
            {
                Color = AppTheme.Deck.Label,
                FontToken = 12,
                WrapWidth = _sheet ? 300 : 420,
                HorizontalAlignment = _sheet ? HorizontalAlignment.Left : HorizontalAlignment.Center,
            };
            ShowFirstFailure(); // OpenMenu refreshes it again; this covers a recompose while open
            _body.AddChild(_firstFailure);

            _body.AddChild(_keys);

            // A shared world offers no rewinds or reverts, only a new rocket or spectating.
            if (SharedWorld)
            {
                AddChoice(Choice.NewRocket, Loc.T(NewRocketLabel), () =>
                {
                    // Ends the episode before handing off, so the menu does not reappear for the
                    // old loss.
                    CloseAndClear();
                    OnNewRocket?.Invoke();
                });
                // Spectate only folds the menu. The loss stays flagged, so the folded bar remains.
                AddChoice(Choice.Spectate, Loc.T("Spectate"), CloseMenu);
                UpdateButtonStates();
                ApplyFoldState();
                return;
            }

            // Targets are computed at press time from the loss's play clock.
            AddRewind(Choice.Rewind30, Loc.T("Revert 30 s"), () =>
                OnRewindToPlayTime?.Invoke(_failurePlayClock - Rewind30Seconds));
            AddRewind(Choice.Rewind3Min, Loc.T("Revert 3 min"), () =>
                OnRewindToPlayTime?.Invoke(_failurePlayClock - Rewind3MinSeconds));

            AddChoice(Choice.RevertToLaunch, Loc.T("Revert to launch"), () =>
            {
                CloseAndClear();
                OnRevertToLaunch?.Invoke();
            });

            if (ShowRevertToBuild)
                AddChoice(Choice.RevertToBuild, Loc.T("Revert to build"), () =>
                {
                    CloseAndClear();
                    OnRevertToBuild?.Invoke();
                });

            if (ShowLoadSave)
                AddChoice(Choice.LoadSave, Loc.T("Load save"), () =>
                {
                    // Only folds the menu; the loss stays flagged.
                    CloseMenu();
                    OnLoadSave?.Invoke();
                });

            AddChoice(Choice.Spectate, Loc.T("Spectate"), CloseMenu);

            UpdateButtonStates();
            ApplyFoldState();
        }

        private void AddChoice(Choice choice, string text, Action onPressed)
        {
            var key = new DeckLitKey
            {
                Text = text,
                Touch = _sheet,
                SizeFlagsHorizontal = _sheet ? SizeFlags.ExpandFill : SizeFlags.ShrinkBegin,
            };
            key.Pressed += () =>
            {
                UiAudio.Instance?.PlayClick();
                onPressed();
            };
            _keys.AddChild(key);
            _choiceKeys[choice] = key;
        }

        private void AddRewind(Choice choice, string text, Action rewind)
        {
            var key = new DeckLitKey
            {
                Text = text,
                Touch = _sheet,
                SizeFlagsHorizontal = _sheet ? SizeFlags.ExpandFill : SizeFlags.ShrinkBegin,
            };
            key.Pressed += () =>
            {
                UiAudio.Instance?.PlayRewind();
                // Clears before rewinding so the restored world starts without a flagged loss.
                CloseAndClear();
                rewind();
            };
            _keys.AddChild(key);
            _choiceKeys[choice] = key;
        }

        public override void _Process(double delta)
        {
            if (World == null) return;
            var hasVessels = World.Vessels.Count > 0;

            // Leaving a flagged wreck for a controllable craft dismisses the menu.
            if (_lastSeenActiveId != null && _lastSeenActiveId != World.ActiveVesselId && _failureActive)
            {
                // Despite the local's name, this is the newly focused vessel. The menu is
                // dismissed only when that vessel exists and is controllable; switching to a
                // missing or uncontrollable one keeps the loss flagged.
                Vessel previousActive = World.ById(World.ActiveVesselId);
                if (previousActive is { } && VesselKindPolicy.IsControllable(previousActive))
                    CloseAndClear();
            }
            // This is recorded after the check, so the first frame (id still null) never
            // dismisses, and each change is judged once.
            _lastSeenActiveId = World.ActiveVesselId;

            IReadOnlyList<SimEvent> events = World.SimEvents;
            for (var i = 0; i < events.Count; i++)
            {
                if (events[i] is not VesselSignalLostEvent lost) continue;
                // Only the first active-vessel loss of an episode is captured. Later losses while
                // one is flagged are skipped, so the cause, play clock and realtime stay those of
                // the first loss.
                if (!lost.WasActive || _failureActive) continue;
                // A burn-up whose mission burned up intentionally is the expected end, not a failure to
                // report; a burn-up that removed every craft (nothing left to focus) still shows the menu.
                if (lost.Cause is OverheatInAtmosphere && hasVessels && ExpectedBurnupCompleted(World)) continue;

                _failureActive = true;
                _intentional = lost.Intentional;
                _autoOpened = false;
                // Rewind targets count back from this clock. For example, a loss at 500 s offers
                // 470 s and 320 s.
                _failurePlayClock = PlayClock?.Invoke() ?? 0.0;
                // Milliseconds are converted to seconds. The delay is measured in real time, so a
                // pause longer than the delay still counts toward it, and the menu opens on the
                // first unpaused frame.
                _failureRealtime = Time.GetTicksMsec() / 1000.0;
                _causeText = Loc.T(CraftLossText.Summary(lost.Cause, ImpactSpeedOf(World, lost.VesselId)));
                OnActiveVesselLost?.Invoke();
            }

            var paused = GetTree().Paused || (MenuOpen?.Invoke() ?? false);
            // The menu auto-opens at most once per episode, never for intentional losses, and not
            // while the tree is paused or another menu is open.
            if (_failureActive && !_intentional && !_autoOpened && !paused &&
                Time.GetTicksMsec() / 1000.0 - _failureRealtime >= AutoOpenDelaySeconds)
            {
                _autoOpened = true;
                OpenMenu();
            }

            // Intentional losses and pauses keep it hidden.
            bool show = _failureActive && !_intentional && !paused;
            // Visibility is toggled only on change. A reappearing panel slides only if it was
            // already open.
            if (show != _shown)
            {
                _shown = show;
                _panel.Visible = show;
                if (show) Place(slide: _menuOpen);
            }
            else if (show && _sheet && !_menuOpen)
            {
                // A folded portrait bar follows the controls each frame while they move.
                PlaceFoldedIfMoved();
            }

            // Fires only on transitions of the user-visible loss, not every frame.
            bool exposedFailure = _failureActive && !_intentional;
            if (_lastFailureEpisode != exposedFailure)
            {
                _lastFailureEpisode = exposedFailure;
                OnFailureEpisodeChanged?.Invoke(exposedFailure);
            }
            // Availability is re-polled every frame while open, since revert predicates can
            // change.
            if (show && _menuOpen && hasVessels) UpdateButtonStates();

            // Landscape's revert menu floats over the world with no column keeping surfaces apart.
            if (!_sheet)
                Toasts?.KeepClearBelow(AlertStack.KeepClearSource.FailureMenu,
                    show && _menuOpen ? _panel.GetGlobalRect().End.Y : 0f);
        }

        // The highest impact speed reported for a vessel, else 0 — the speed behind a crash caption.
        private static double ImpactSpeedOf(WorldState world, string vesselId)
        {
            // Stays 0 when no shatter or crush event matches the vessel.
            double worst = 0;
            IReadOnlyList<SimEvent> events = world.SimEvents;
            for (var i = 0; i < events.Count; i++)
            {
                if (events[i] is VesselShatteredEvent shattered)
                {
                    if (shattered.OriginVesselId == vesselId) worst = Math.Max(worst, shattered.ImpactSpeed);
                }
                else if (events[i] is PartsCrushedEvent crushed)
                {
                    if (crushed.VesselId == vesselId) worst = Math.Max(worst, crushed.ImpactSpeed);
                }
            }
            return worst;
        }

        // True when a mission with a burn-up objective has completed — so the burn-up's wreck is
        // the expected finish, not a loss to surface.
        private static bool ExpectedBurnupCompleted(WorldState world)
        {
            foreach (SimEvent ev in world.SimEvents)
            {
                if (ev is not MissionCompletedEvent completed) continue;
                MissionDef mission = Catalogs.Missions.TryById(completed.MissionId);
                // Missions missing from the catalog are skipped.
                if (mission == null) continue;
                foreach (MissionObjective objective in mission.Objectives)
                    if (objective is BurnUpInAtmosphereObjective) return true;
            }
            return false;
        }

        // Shows each choice only while its predicate allows it and lights the first available one
        // in priority order.
        private void UpdateButtonStates()
        {
            // Uses |= rather than || so that every SetAvailable runs, even after one has reported
            // a change.
            var buttonVisibilityChanged = false;
            buttonVisibilityChanged |= SetAvailable(Choice.RevertToLaunch, CanRevertToLaunch?.Invoke() ?? false);
            buttonVisibilityChanged |= SetAvailable(Choice.RevertToBuild, CanRevertToBuild?.Invoke() ?? false);
            // The predicate gets the target play time and the window length. For a loss at 500 s,
            // that is (470, 30) and (320, 180).
            buttonVisibilityChanged |= SetAvailable(Choice.Rewind30,
                CanRevertNearPlayTime?.Invoke(_failurePlayClock - Rewind30Seconds, Rewind30Seconds) ?? false);
            buttonVisibilityChanged |= SetAvailable(Choice.Rewind3Min,
                CanRevertNearPlayTime?.Invoke(_failurePlayClock - Rewind3MinSeconds, Rewind3MinSeconds) ?? false);
            buttonVisibilityChanged |= SetAvailable(Choice.LoadSave, CanOpenSaves?.Invoke() ?? false);

            Choice? primary = null;
            // Spectate is not in this order, so it is never lit. In a shared world only NewRocket
            // can be lit.
            foreach (Choice c in PrimaryOrder)
                if (_choiceKeys.TryGetValue(c, out DeckLitKey key) && key.Visible) { primary = c; break; }

            // Keys are relit only when the primary choice changes, not every frame.
            if (primary != _primary)
            {
                _primary = primary;
                foreach ((Choice c, DeckLitKey key) in _choiceKeys)
                    key.Lit = c == primary ? (Color?)AppTheme.Cta : null;
            }
            // A shown or hidden key changes the choice row's width, which the open floor in Place
            // is computed from.
            if (buttonVisibilityChanged) QueuePlace();
        }

        private bool SetAvailable(Choice choice, bool available)
        {
            // Returns true only on an actual change. A choice that was never built, such as a
            // rewind in a shared world, returns false.
            if (!_choiceKeys.TryGetValue(choice, out DeckLitKey key) || key.Visible == available) return false;
            key.Visible = available;
            return true;
        }

        private void OpenMenu()
        {
            // An empty captured cause leaves the previous text in place.
            if (_causeText.Length > 0) _cause.Text = _causeText;
            // Re-read on every open, so it reflects the latest first failure.
            _firstFailureText = Loc.T(FirstFailure?.Invoke() ?? "");
            ShowFirstFailure();
            _menuOpen = true;
            UpdateButtonStates();
            ApplyFoldState();
            if (_shown) Place(slide: true);
        }

        private void ShowFirstFailure()
        {
            if (_firstFailure == null) return;
            _firstFailure.SetText(_firstFailureText);
            var visible = _firstFailureText.Length > 0;
            if (_firstFailure.Visible != visible) _firstFailure.Visible = visible;
        }

        private void CloseMenu()
        {
            _menuOpen = false;
            ApplyFoldState();
            if (_shown) Place(slide: false);
        }

        /// <summary>
        /// Does not re-place; the panel hides on the next _Process when show turns false.
        /// </summary>
        private void CloseAndClear()
        {
            _menuOpen = false;
            _failureActive = false;
            ApplyFoldState();
        }

        // The body and its fold state — closed, the column is the visible folded bar.
        private void ApplyFoldState()
        {
            if (_fold == null) return;
            _fold.Folded = !_menuOpen;
            _fold.Title = Loc.T(_menuOpen ? ExpandedTitle : FoldedTitle);
            if (_body.Visible != _menuOpen) _body.Visible = _menuOpen;
            var causeVisible = _menuOpen && _cause.Text.Length > 0;
            if (_cause.Visible != causeVisible) _cause.Visible = causeVisible;
            // Open portrait pads the bottom by the safe-area inset plus half the gap between the
            // touch-min height and the scaled 22. At scale 1, with a 48 touch minimum and a 34
            // inset, that is 34 + (48 − 22) × 0.5 = 47.
            float safeBelow = _sheet && _menuOpen
                ? UiSafeArea.InsetsPx().Item4
                    + Mathf.Round(Mathf.Max(0f, AppTheme.TouchMin(new Vector2(0f, 48f)).Y
                        - AppTheme.Deck.S(22f)) * 0.5f)
                : 0f;
            if (!Mathf.IsEqualApprox(_safeBottom.CustomMinimumSize.Y, safeBelow))
                _safeBottom.CustomMinimumSize = new Vector2(0f, safeBelow);
            if (_safeBottom.Visible != safeBelow > 0f) _safeBottom.Visible = safeBelow > 0f;
            _panel.SheetEdge = _sheet && _menuOpen;
            _panel.Fill = _sheet && _menuOpen ? AppTheme.Deck.SheetFace : AppTheme.Deck.ScrimSolid;
            // Folded portrait hugs the bottom edge; landscape keeps the centered revert menu.
            _panel.PadY = _sheet && !_menuOpen ? 0f : _sheet ? 8f : 6f;
        }

        // Root children recompose after the column measures.
        private void QueuePlace()
        {
            // Requests are coalesced into one deferred Place. Calls made outside the tree are
            // dropped.
            if (_placeQueued || !IsInsideTree()) return;
            _placeQueued = true;
            Callable.From(() =>
                {
                    _placeQueued = false;
                    // State is rechecked here because the panel may have been hidden or detached
                    // before the deferred call runs.
                    if (_shown && IsInsideTree()) Place(slide: false);
                })
                .CallDeferred();
        }

        // Unfold-only callers call Place directly; only folded-bar flexion needs this guard.
        private void PlaceFoldedIfMoved()
        {
            // Re-places when the controls' clearance has moved, or when the last placement was the
            // open sheet.
            if (FoldedClearance() != _placedClearance || _placedOpen)
                Place(slide: false);
        }

        private float FoldedClearance()
        {
            var world = World;
            // Without a controllable active vessel in the world, the bar sits on the bottom inset
            // instead of above the central controls.
            if (world == null || world.Vessels.Count == 0
                || !world.ContainsVessel(world.ActiveVessel)
                || !VesselKindPolicy.IsControllable(world.ActiveVessel))
                return FlightControls.CentralControlBottomInsetPx();
            // RCS or a two-row centre cluster raises the clearance, plus a scaled 8 gap.
            return FlightControls.CentralControlTopClearancePx(
                world.ActiveVessel.State.RcsEnabled || FlightControls.CentreClusterIsTwoRows)
                + AppTheme.S(8f);
        }

        // Landscape: centered below the HUD's top edge. Portrait: folded, a centered pill above the
        // main controls; open, a bottom sheet.
        private void Place(bool slide)
        {
            if (!_shown) return;
            Vector2 size = GetViewportRect().Size;
            (int sl, int st, int sr, int _) = UiSafeArea.InsetsPx();
            float edge = AppTheme.Deck.S(12f);
            float padX = AppTheme.Deck.S(_panel.PadX);
            float left = sl + edge;
            // The sheet's right edge stops at the instrument rail rather than at the safe-area
            // edge.
            float right = _sheet ? size.X - FlightHudRail.InstrumentRightInsetPx() : size.X - sr - edge;
            // Clamped to 0 so a tiny viewport never yields a negative width.
            float maxWidth = Mathf.Max(0f, right - left);

            // Open, the floor is the visible choices' row or the header, whichever is wider, plus padding.
            float openFloor;
            if (_menuOpen)
            {
                var labels = 0f;
                var shown = 0;
                foreach (DeckLitKey k in _choiceKeys.Values)
                    if (k.Visible) { labels += k.GetCombinedMinimumSize().X; shown++; }
                // For example, keys of 100, 120 and 90 px with an 8 px gap give 310 + 2 × 8 = 326.
                // With a 200 px header and padX 12, the rail is 350.
                var choiceRow = labels
                    + Mathf.Max(0, shown - 1) * _keys.GetThemeConstant("h_separation");
                var content = Mathf.Max(choiceRow, _header.GetCombinedMinimumSize().X);
                var rail = content + 2 * padX;
                // A portrait sheet takes the full width. A non-desktop sheet in wide aspect is
                // clamped between 42% of the viewport and the scaled MaxSheetWidth, both capped at
                // maxWidth. The landscape bar takes only the rail.
                openFloor = _sheet
                    ? (AppTheme.IsPortrait
                        ? maxWidth
                        : Mathf.Clamp(rail,
                            Mathf.Min(maxWidth, size.X * 0.42f),
                            Mathf.Min(maxWidth, AppTheme.Deck.S(MaxSheetWidth))))
                    : Mathf.Min(rail, maxWidth);
            }
            else
            {
                openFloor = 0f;
            }

            // Folded, the floor is 0 so the bar shrinks to its own content.
            _panel.CustomMinimumSize = new Vector2(Mathf.Ceil(openFloor), 0f);
            // Pin the card to its floor width before measuring it so its height is the open one
            // rather than the one from the folded bar's width.
            _panel.Size = new Vector2(_panel.CustomMinimumSize.X, _panel.Size.Y);
            var panelSize = _panel.GetCombinedMinimumSize();
            // The open portrait sheet grows up to the context panel's top minus TopGap, but only
            // if that is taller than its content and below half the screen. For example, height
            // 1000 with cover 620 gives 1000 − 612 = 388.
            if (_sheet && _menuOpen && AppTheme.IsPortrait && ResolveSheetCoverTopPx?.Invoke() is { } cover and > 0f)
            {
                float below = size.Y - (cover - AppTheme.Deck.S(TopGap));
                if (below > panelSize.Y && below < size.Y * 0.5f)
                {
                    panelSize.Y = Mathf.Ceil(below);
                    _panel.CustomMinimumSize = new Vector2(_panel.CustomMinimumSize.X, panelSize.Y);
                }
            }
            _panel.Size = panelSize;

            float x;
            float y;
            if (!_sheet)
            {
                // Centered horizontally, below ResolveTopPx, falling back to the safe-area top.
                x = Mathf.Round((size.X - panelSize.X) * 0.5f);
                y = Mathf.Round((ResolveTopPx?.Invoke() ?? st) + AppTheme.Deck.S(TopGap));
            }
            else if (_menuOpen)
            {
                // Right-aligned against the rail, but never left of the left edge.
                x = Mathf.Max(left, right - panelSize.X);
                y = size.Y - panelSize.Y;
                Rect2 sheet = DeckContextPanel.SettleSheet(
                    new Rect2(x, y, panelSize.X, panelSize.Y), size, sl,
                    size.X - FlightHudRail.InstrumentRightInsetPx(), panelSize.X);
                // SettleSheet can resize the sheet, so the panel is re-measured before the sheet
                // is pinned flush to the bottom.
                if (!sheet.Size.IsEqualApprox(panelSize))
                {
                    _panel.CustomMinimumSize = sheet.Size;
                    panelSize = _panel.GetCombinedMinimumSize();
                    _panel.Size = panelSize;
                }
                x = sheet.Position.X;
                y = size.Y - panelSize.Y;
            }
            else
            {
                float clearance = FoldedClearance();
                // Recorded so PlaceFoldedIfMoved can tell when the controls move.
                _placedClearance = clearance;
                // The outer Max keeps the upper bound at least at left when the panel is wider
                // than the space.
                x = Mathf.Clamp(Mathf.Round((size.X - panelSize.X) * 0.5f),
                    left, Mathf.Max(left, right - panelSize.X));
                y = size.Y - clearance - panelSize.Y;
            }
            _placedOpen = _menuOpen;

            // Any previous slide is killed so two tweens never drive the position.
            _slide?.Kill();
            _slide = null;
            if (slide)
            {
                // The sheet rises from the viewport bottom, and the landscape bar drops in from
                // one TopGap above.
                var from = _sheet ? size.Y : y - AppTheme.Deck.S(TopGap);
                _panel.Position = new Vector2(x, from);
                _panel.Modulate = Colors.White with { A = 0f };
                _slide = CreateTween().SetParallel();
                _slide.TweenProperty(_panel, "position:y", y, SlideSeconds)
                    .SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
                _slide.TweenProperty(_panel, "modulate:a", 1f, SlideSeconds);
            }
            else
            {
                _panel.Position = new Vector2(x, y);
                // Restores full alpha if a killed slide left the panel partly faded.
                if (_panel.Modulate.A < 1f) _panel.Modulate = Colors.White;
            }
        }

        // The hub has reset the vessel; the menu no longer has a subject.
        public void NotifyWorldRestored()
        {
            CloseAndClear();
        }

        // Dev: open the failure menu as if a craft had just been lost.
        public void DevForceOpen(string cause = null)
        {
            _failureActive = true;
            _intentional = false;
            // Marked as auto-opened so _Process does not open it a second time.
            _autoOpened = true;
            _failurePlayClock = PlayClock?.Invoke() ?? 0.0;
            _causeText = cause ?? CraftLossText.Summary(new ImpactWithBody { BodyName = "Earth" }, 312);
            OpenMenu();
        }

        // Dev: flag a loss without opening, so the folded bar and its toast claim are visible.
        public void DevForcePill()
        {
            _failureActive = true;
            _intentional = false;
            _autoOpened = true;
            _failurePlayClock = PlayClock?.Invoke() ?? 0.0;
            _causeText = CraftLossText.Summary(new ImpactWithBody { BodyName = "Earth" }, 312);
            CloseMenu();
        }

        /// <summary>
        /// The order here does not set priority; PrimaryOrder does.
        /// </summary>
        private enum Choice
        {
            Rewind30,
            Rewind3Min,
            RevertToLaunch,
            RevertToBuild,
            LoadSave,
            NewRocket,
            Spectate,
        }
    }
}
