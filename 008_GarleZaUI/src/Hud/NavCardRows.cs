using System;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;

namespace GarleZa.UI.Hud;

/// <summary>A NavCard rendered into a <see cref="DeckReadoutGrid"/>.</summary>
internal sealed class NavCardRows
{
	/// <summary>
	/// This only picks the shorter ETA labels, and it is read when rows are added.
	/// </summary>
	private readonly bool _compact;
	private readonly HostRows _hostRows;
	private DeckRowWriter _rows;
	private int _direction;
	private int _in;
	private int _deltaV;
	private int _distance;
	private int _relative;
	private int _closing;
	private int _speed;
	private int _shipEta;
	private int _galaxyEta;
	private int _via;
	private SasHoldMode? _directionMode;
	private string _directionWord = "";

	public NavCardRows(DeckReadoutGrid grid, bool compact = false, HostRows hostRows = HostRows.None)
	{
		_compact = compact;
		_hostRows = hostRows;
		_rows = new DeckRowWriter(grid);
		AddRows();
	}

	public DeckReadoutGrid Grid => _rows.Grid;
	public bool IsBurn { get; private set; }

	/// <summary>Seconds until the burn, or NaN when the card gives none.</summary>
	public double InSeconds { get; private set; } = double.NaN;

	/// <summary>Manoeuvre delta-v in metres per second, or NaN when the card gives none.</summary>
	public double DeltaV { get; private set; } = double.NaN;
	public bool HasVelocity { get; private set; }

	/// <summary>The pointing the burn card asks for, or <see langword="null"/>.</summary>
	public SasHoldMode? Direction { get; private set; }
	public string DirectionText => Direction is {} mode ? DirectionWord(mode) : "";

	/// <summary>Target distance, local or far, in metres. NaN when the card gives none.</summary>
	public double Distance { get; private set; } = double.NaN;

	/// <summary>The destination's name, or "" when there is nowhere to go.</summary>
	public string Via { get; private set; } = "";
	public Godot.Color ViaColor { get; private set; } = AppTheme.Deck.Cyan;

	/// <summary>A body's identity colour, cyan when there is no such body.</summary>
	public static Godot.Color BodyColor(WorldState world, string? bodyId)
	{
		var body = bodyId == null ? null : world.SolarSystem.TryById(bodyId);
		return body == null ? AppTheme.Deck.Cyan : Engine.BodyPalette.Identity(body);
	}

	/// <summary>The colour of the next move, always cyan.</summary>
	public static Godot.Color NextMoveColor => AppTheme.Deck.Cyan;

	/// <summary>Danger advice reads red; all other advice reads in ink.</summary>
	public static Godot.Color SuggestionColor(NavAdviceTone tone)
		=> tone == NavAdviceTone.Alert ? AppTheme.Deck.Red : AppTheme.Deck.Ink;

	public void Reset()
	{
		_rows.Grid.Clear();
		// The writer is rebuilt after Clear, so row indices restart and AddRows must reassign
		// every index field.
		_rows = new DeckRowWriter(_rows.Grid);
		AddRows();
	}

	/// <summary>
	/// The call order fixes the row order in the grid, and every row starts hidden.
	/// </summary>
	private void AddRows()
	{
		_direction = Hidden(Loc.T("Direction"));
		_in = Hidden(Loc.T("In"));
		_deltaV = Hidden("Δv");
		_distance = Hidden(Loc.T("Distance"));
		_relative = Hidden(Loc.T("Relative speed"));
		_closing = Hidden(Loc.T("Closing speed"));
		_speed = Hidden(Loc.T("Speed"));
		_shipEta = Hidden(_compact ? Loc.T("Ship time") : Loc.T("Ship time to arrive"));
		_galaxyEta = Hidden(_compact ? Loc.T("Galaxy time") : Loc.T("Galaxy time to arrive"));
		_via = Hidden(Loc.T("Via"));
	}

	/// <summary>Starts a row that may never be filled; hidden until something gives it a value.</summary>
	private int Hidden(string label)
	{
		var row = _rows.Add(label);
		_rows.Hide(row);
		return row;
	}

	/// <returns>True when the card has rows to show.</returns>
	public bool Write(WorldState world, Vessel active, NavCard card)
	{
		// Every field starts as NaN or null, so a kind missing from this card clears its row
		// instead of keeping the last card's value. If a kind repeats, the last row wins.
		SasHoldMode? direction = null;
		var inSeconds = double.NaN;
		var deltaV = double.NaN;
		var distance = double.NaN;
		var relative = double.NaN;
		var closing = double.NaN;
		var shipEta = double.NaN;
		var galaxyEta = double.NaN;
		var haveSpeed = false;
		string? via = null;
		foreach (var row in card.Rows)
		{
			switch (row.Kind)
			{
				case NavCardRowKind.Direction: direction = row.Mode; break;
				case NavCardRowKind.In: inSeconds = row.Value; break;
				case NavCardRowKind.DeltaV: deltaV = row.Value; break;
				case NavCardRowKind.Distance: distance = row.Value; break;
				case NavCardRowKind.RelativeSpeed: relative = row.Value; break;
				case NavCardRowKind.Closing: closing = row.Value; break;
				// A Speed row carries no value; the speed text is computed from the world and the
				// active vessel.
				case NavCardRowKind.Velocity: haveSpeed = true; break;
				case NavCardRowKind.ShipEta: shipEta = row.Value; break;
				case NavCardRowKind.UniverseEta: galaxyEta = row.Value; break;
				case NavCardRowKind.Via: via = row.Text; break;
			}
		}

		InSeconds = inSeconds;
		DeltaV = deltaV;
		Distance = distance;
		HasVelocity = haveSpeed;
		Direction = direction;
		Via = via ?? "";
		// ViaColor changes only when the card names a destination, so a card without one keeps the
		// previous colour. The colour comes from the gravity-assist proposal's body rather than
		// the destination text, and is cyan when there is no proposal.
		if (via != null) ViaColor = BodyColor(world, world.GravityAssistProposal?.AssistBodyId);
		// A card counts as a burn when it asks for a pointing or gives a finite delta-v; a NaN
		// delta-v alone does not make one.
		IsBurn = direction != null || double.IsFinite(deltaV);
		var ink = AppTheme.Deck.Ink;
		if (direction is {} mode && (_hostRows & HostRows.Direction) == 0) _rows.Text(_direction, DirectionWord(mode), DeckSasGlyph.ColorOf(mode));
		else _rows.Hide(_direction);
		// A host-drawn countdown gets NaN here so the grid does not repeat it, while InSeconds
		// above still keeps the card's value.
		_rows.Countdown(_in, (_hostRows & HostRows.In) != 0 ? double.NaN : inSeconds, ink);
		_rows.SignedSpeed(_deltaV, deltaV, ink);
		if (card.DistanceScale == NavCardDistanceScale.Local) _rows.Length(_distance, distance, ink);
		else _rows.Reading(_distance, double.IsFinite(distance) ? FarDistance(card.DistanceScale, distance) : "", ink);
		_rows.Speed(_relative, relative, ink);
		_rows.Speed(_closing, closing, ink);
		_rows.Reading(_speed, haveSpeed ? TelemetryPanel.FormatNavigationSpeed(world, active) : "", ink);
		_rows.Eta(_shipEta, shipEta, ink);
		_rows.Eta(_galaxyEta, galaxyEta, ink);
		// The Via row follows the same rule: the host draws it, so the grid gets empty text.
		_rows.Text(_via, (_hostRows & HostRows.Via) != 0 ? "" : via ?? "", ViaColor);
		// This is true whenever the card has rows, even if the host draws all of them or every
		// value is NaN.
		return card.Rows.Count > 0;
	}

	/// <summary>Updates the displayed burn's delta-v in place.</summary>
	public void UpdateDeltaV(double deltaV)
	{
		DeltaV = deltaV;
		_rows.SignedSpeed(_deltaV, deltaV, AppTheme.Deck.Ink);
	}

	/// <summary>Withholds one row of a completed card, without rebuilding the grid.</summary>
	public void Hide(NavCardRowKind kind)
	{
		// Other kinds are ignored.
		switch (kind)
		{
			case NavCardRowKind.Distance: _rows.Hide(_distance); break;
			case NavCardRowKind.DeltaV: _rows.Hide(_deltaV); break;
			case NavCardRowKind.Velocity: _rows.Hide(_speed); break;
		}
	}

	/// <summary>Interstellar distances read in light-years, other far distances as a metres readout.</summary>
	private static string FarDistance(NavCardDistanceScale scale, double metres)
		=> Core.Galaxy.InterstellarReadout.Compact(scale == NavCardDistanceScale.LightYears
			? Core.Galaxy.InterstellarReadout.FormatLightYears(metres / 9.4607304725808e+15)
			: Core.Galaxy.InterstellarReadout.FormatDistanceMetres(metres));

	private string DirectionWord(SasHoldMode mode)
	{
		// This caches only the last mode, so alternating modes rebuild the word each time. A label
		// "ABC" becomes "Abc"; one-character and empty labels are returned unchanged.
		if (_directionMode == mode) return _directionWord;
		_directionMode = mode;
		var label = SasModeStyle.LabelOf(mode);
		_directionWord = label.Length > 1 ? label[0] + label[1..].ToLowerInvariant() : label;
		return _directionWord;
	}

	/// <summary>Names the current navigation target.</summary>
	public static string TargetName(WorldState world, Vessel active)
	{
		if (world.Navigation.LagrangeTarget is {} point) return point.Name(world.SolarSystem);
		if (world.NavTargetBodyId is {} bodyId) return Loc.T(world.SolarSystem.TryById(bodyId)?.DisplayName ?? bodyId);
		if (world.NavTargetVesselId is {} vesselId)
		{
			var vessel = world.VesselAnywhere(vesselId);
			// A missing vessel, or the active vessel itself, falls back to the raw id.
			return vessel != null && vessel != active ? vessel.Name ?? vessel.Id : vesselId;
		}
		if (world.StellarTarget is {} star) return Core.Galaxy.GalacticCatalog.Default.TryById(star.StarSystemId)?.Name ?? star.StarSystemId;
		return Loc.T("Target");
	}

	/// <summary>The colour of the current navigation target.</summary>
	public static Godot.Color TargetColor(WorldState world, Vessel active)
	{
		if (world.Navigation.LagrangeTarget != null) return AppTheme.Deck.Cyan;
		if (world.NavTargetBodyId is {} bodyId) return BodyColor(world, bodyId);
		if (world.NavTargetVesselId is {} vesselId)
		{
			var vessel = world.VesselAnywhere(vesselId);
			if (vessel == null || vessel == active) return AppTheme.Deck.Cyan;
			// Alpha is forced to 1 so the stored colour is always drawn opaque.
			return vessel.MapColorArgb is {} argb ? UI.VesselAppearanceDialog.ColorFromArgb(argb) with { A = 1f } : AppTheme.Deck.Ink;
		}
		return AppTheme.Deck.Cyan;
	}

	/// <summary>Which rows a host draws outside the card, so their text is not written twice.</summary>
	[Flags]
	public enum HostRows
	{
		None = 0,
		In = 1,
		Direction = 2,
		Via = 4,
	}
}

/// <summary>One segment of the navigation strip.</summary>
public readonly record struct NavStripPart(string Text, Godot.Color Color, bool Caption, bool GroupStart);
