using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Mods;

namespace GarleZa.UI;

/// <summary>Holds the editable fields of a deep-sky catalogue entry and writes them back as JSON.</summary>
internal sealed partial class DeepSkyForm
{
	public const int Galactic = 0;
	public const int Equatorial = 1;
	public const int Map = 2;

	private readonly int _initialPlacementForm;
	private readonly Vec2D _position;
	private readonly List<Binding> _bindings = [];
	private State? _resume;

	public List<Binding> PlacementBindings { get; } = [];

	/// <summary>A form over a copy of the entry.</summary>
	public DeepSkyForm(DeepSkyKind kind, JsonObject entry, CultureInfo? culture = null)
	{
		Kind = kind;
		Culture = culture ?? CultureInfo.CurrentCulture;
		// The form edits a deep copy, so the caller's entry stays as it was until it takes the
		// result of TryCollect.
		Json = entry.DeepClone().AsObject();
		// Map keys win over equatorial ones, and equatorial ones over galactic. An entry with no
		// placement keys at all opens on the galactic form.
		PlacementForm = Json["xLightYears"] is not null || Json["yLightYears"] is not null ? Map
				: Json["rightAscensionDeg"] is not null || Json["declinationDeg"] is not null ? Equatorial
				: Galactic;
		_initialPlacementForm = PlacementForm;

		try
		{
			_position = DeepSkyJson.ReadPlacement(Json, nameof(entry)).MapPosition;
		}
		catch (InvalidDataException)
		{
			// An entry whose placement does not read still opens, at the origin.
			_position = Vec2D.Zero;
		}
	}

	public DeepSkyKind Kind { get; }
	public CultureInfo Culture { get; }
	/// <summary>The form's own copy of the entry.</summary>
	public JsonObject Json { get; }
	/// <summary>The placement section in show, and the active form when it is saved.</summary>
	public int PlacementForm { get; private set; }

	public void Add(Binding binding) => _bindings.Add(binding);

	public event Action? Edited;

	public void NotifyEdited() => Edited?.Invoke();

	public string NumberText(string path, bool whole = false)
	{
		// A value that is not a finite number is shown as its raw text, so the user sees what the
		// entry holds.
		return Node(path) is JsonValue value
			&& value.TryGetValue<double>(out var number) && double.IsFinite(number)
			? FormatNumber(number, whole)
			: Text(path);
	}

	/// <summary>
	/// This is 2^53. Up to it every whole number is an exact double, so the cast to long below
	/// keeps the value. Above it, 2^53 + 1 already reads back as 2^53.
	/// </summary>
	private const double MaximumWhole = 9007199254740992d;

	private string FormatNumber(double number, bool whole = false)
	{
		return whole && number == Math.Floor(number) && Math.Abs(number) <= MaximumWhole
			? ((long)number).ToString("0", Culture)
			: BodyFieldText.Number(number, Culture);
	}

	/// <summary>Show one placement form. Nothing is written until OK.</summary>
	public void SwitchPlacement(int form) => PlacementForm = form;

	/// <summary>True once any shown value or the shown placement differs from the entry as opened.</summary>
	public bool AnyChanged
		=> PlacementForm != _initialPlacementForm || PlacementChanged
		   || _bindings.Any(c => c.Changed);

	/// <summary>True once any placement value differs from the entry as opened.</summary>
	public bool PlacementChanged => PlacementBindings.Any(c => c.Changed);

	/// <summary>Why the typed values do not make a valid object, or null when they do.</summary>
	public string? Problem => TryCollect(out var entry, out var problem) ? DeepSkyEditing.Problem(Kind, entry!) : problem;

	/// <summary>The values the user has typed since the dialog opened. Can be restored into one later opening of the same dialog.</summary>
	public State Snapshot()
	{
		var texts = new Dictionary<string, string>(StringComparer.Ordinal);
		var values = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach (var binding in _bindings)
		{
			// Only changed fields are kept, so a restore never overwrites values the entry already
			// holds.
			if (!binding.Changed)
			{
				continue;
			}

			if (binding.Read is not null)
			{
				texts[binding.Path] = binding.Text;
			}
			else
			{
				values[binding.Path] = binding.Value!;
			}
		}

		var placement = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach (var binding in PlacementBindings)
		{
			if (binding.Changed)
			{
				placement[binding.Path] = binding.Text;
			}
		}

		return new State(PlacementForm, texts, values, placement);
	}

	public void Resume(State state)
	{
		// Resume must run before the fields are built, since the Start methods read the snapshot.
		// It also switches the shown placement form to the snapshot's.
		_resume = state;
		PlacementForm = state.PlacementForm;
	}

	/// <summary>The text a free-text field opens with: the restored text when the snapshot has one, else <paramref name="shown"/>.</summary>
	public string StartText(string path, string? shown = null)
	{
		// A restored text wins over both the caller's shown text and the entry's own text.
		return _resume is not null && _resume.Texts.TryGetValue(path, out var text) ? text
				: shown ?? Text(path);
	}

	/// <summary>The value a choice field opens with: the restored value when the snapshot has one, else <paramref name="initial"/>.</summary>
	public string? StartValue(string path, string? initial)
	{
		return _resume is not null && _resume.Values.TryGetValue(path, out var value) ? value : initial;
	}

	/// <summary>The text a placement field opens with: the restored text only when the snapshot's form is the one shown.</summary>
	public string StartPlacementText(string key)
	{
		// Placement texts belong to one form. Texts typed for the map form are not shown once the
		// equatorial form is in view.
		return _resume is not null && _resume.PlacementForm == PlacementForm
				&& _resume.PlacementTexts.TryGetValue(key, out var text) ? text
				: PlacementText(key);
	}

	/// <summary>A placement field's text: the entry's own, else what its position gives a key of another form.</summary>
	public string PlacementText(string key)
	{
		if (Node(key) is not null) return Text(key);
		// The map plane keeps no latitude: an equatorial entry's comes from its angles, else 0.
		double? value = key switch
		{
			DeepSkyJson.MapXKey => _position.X,
			DeepSkyJson.MapYKey => _position.Y,
			"distanceLightYears" => _position.Length,
			"galacticLongitudeDeg" => GalacticProjection.LongitudeOf(_position),
			"galacticLatitudeDeg" => EquatorialLatitude() ?? 0,
			_ => null,
		};
		return value is { } v && _position.Length > 0 ? v.ToString("0.####", CultureInfo.InvariantCulture) : string.Empty;
	}

	/// <summary>The node at this dot-separated path, null when it is missing or an array hides a step.</summary>
	public JsonNode? Node(string path)
	{
		JsonNode? node = Json;
		foreach (var key in path.Split('.'))
		{
			// Stepping through an array, or past a missing key, yields null for the rest of the
			// path.
			node = node is JsonObject map ? map[key] : null;
		}

		return node;
	}

	/// <summary>The node at a path rendered as text: strings unquoted, numbers and booleans as written, nothing for a missing node.</summary>
	public string Text(string path)
	{
		return Node(path) is JsonValue value
				? value.TryGetValue<string>(out var text) ? text
						: value.TryGetValue<bool>(out var flag) ? flag ? "true" : "false"
						: value.ToJsonString()
				: string.Empty;
	}

	private double? EquatorialLatitude()
	{
		return Json["rightAscensionDeg"] is JsonValue rightAscension
		           && rightAscension.TryGetValue<double>(out var ra)
		           && Json["declinationDeg"] is JsonValue declination
		           && declination.TryGetValue<double>(out var dec)
		           && double.IsFinite(ra) && double.IsFinite(dec)
				? GalacticProjection.ToGalactic(ra, dec).LatitudeDeg
				: null;
	}

	/// <summary>The entry's own text for a choice path, so a restored edit still reads as changed against the value the entry holds.</summary>
	public string? Choice(string path)
	{
		// This searches from the end, so after a section is rebuilt the newest binding for a path
		// is the one read.
		for (var c = _bindings.Count - 1; c >= 0; c--)
		{
			if (_bindings[c].Path == path && _bindings[c].Read is null)
			{
				return _bindings[c].Value;
			}
		}

		// An empty string reads as null, so an empty choice and an absent key compare equal.
		return Text(path) is { Length: > 0 } text ? text : null;
	}

	public NebulaKind NebulaKind()
	{
		// A missing or unknown kind reads as Emission.
		return Choice("kind") switch
		{
			"reflection" => GarleZa.Core.Galaxy.NebulaKind.Reflection,
			"dark" => GarleZa.Core.Galaxy.NebulaKind.Dark,
			"planetary" => GarleZa.Core.Galaxy.NebulaKind.Planetary,
			"supernova-remnant" => GarleZa.Core.Galaxy.NebulaKind.SupernovaRemnant,
			"superbubble" => GarleZa.Core.Galaxy.NebulaKind.Superbubble,
			"molecular-cloud" => GarleZa.Core.Galaxy.NebulaKind.MolecularCloud,
			"bow-shock" => GarleZa.Core.Galaxy.NebulaKind.BowShock,
			_ => GarleZa.Core.Galaxy.NebulaKind.Emission,
		};
	}

	/// <summary>The paths of the bindings a call to <paramref name="build"/> registered.</summary>
	public HashSet<string> Section(Action build)
	{
		// This only works while the build call appends to the bindings and removes none.
		var before = _bindings.Count;
		build();
		var paths = new HashSet<string>(StringComparer.Ordinal);
		for (var c = before; c < _bindings.Count; c++)
		{
			paths.Add(_bindings[c].Path);
		}

		return paths;
	}

	/// <summary>Forgets the bindings for these paths, keeping a changed one's value so a rebuild still offers it.</summary>
	public void Release(IReadOnlySet<string> paths)
	{
		var texts = new Dictionary<string, string>(StringComparer.Ordinal);
		var values = new Dictionary<string, string>(StringComparer.Ordinal);
		// Entries kept from an earlier Release or Resume are carried over. Only the released paths
		// are redone below.
		if (_resume is not null)
		{
			foreach (var (path, text) in _resume.Texts)
			{
				texts[path] = text;
			}

			foreach (var (path, value) in _resume.Values)
			{
				values[path] = value;
			}
		}

		// The loop runs backwards so RemoveAt does not shift bindings it has yet to visit.
		for (var c = _bindings.Count - 1; c >= 0; c--)
		{
			var binding = _bindings[c];
			if (!paths.Contains(binding.Path))
			{
				continue;
			}

			// Each released path drops any stale restored value first. An unchanged field then
			// reopens from the entry, and only a changed one is kept.
			texts.Remove(binding.Path);
			values.Remove(binding.Path);
			if (binding.Changed)
			{
				if (binding.Read is not null)
				{
					texts[binding.Path] = binding.Text;
				}
				else
				{
					values[binding.Path] = binding.Value!;
				}
			}

			_bindings.RemoveAt(c);
		}

		// The restored placement form and texts survive a release of ordinary fields.
		_resume = new State(_resume?.PlacementForm ?? PlacementForm, texts, values, _resume?.PlacementTexts ?? new Dictionary<string, string>(StringComparer.Ordinal));
	}

	/// <summary>The entry as edited so far, or a copy of the opened one when the edits will not write, with these paths taken out.</summary>
	public JsonObject LiveEntry(IEnumerable<string> leaveOut)
	{
		// When an edit will not write, the opened entry stands in, so the caller always gets a
		// whole entry.
		var live = TryCollect(out var edited, out _) ? edited! : Json.DeepClone().AsObject();
		foreach (var path in leaveOut)
		{
			Set(live, path, null);
		}

		return live;
	}

	/// <summary>A readable rewrite of a catalogue error, and the field it is about when one is named.</summary>
	public string Friendly(string problem, out string? path)
	{
		var message = problem.Trim();

		foreach (var (exact, readable) in Rewrites)
		{
			if (message == exact)
			{
				message = readable;
			}
		}

		var id = Text("id");
		if (id.Length > 0)
		{
			// The id is escaped because it is matched inside a pattern. The subject matches both
			// 'id' and 'id look'.
			var subject = "'" + Regex.Escape(id) + "(?: look)?'";
			var noun = Loc.F("this {0}", Loc.T(Noun));
			// These specific patterns must run before the plain id replacement below, which would
			// otherwise remove the subject they anchor on.
			message = Regex.Replace(message, "^" + subject + " field '([^']+)'", "'$1'");
			// The localized text must keep $1, since it is the replacement pattern.
			message = Regex.Replace(message, "^" + subject + " needs a number '([^']+)'$", Loc.T("'$1' needs a number"));
			message = Regex.Replace(message, "^" + subject + " needs a non-empty '([^']+)'$", Loc.T("'$1' cannot be empty"));
			message = Regex.Replace(message, "^" + Regex.Escape(id) + "(?: look)?: ", "");
			// Both "galaxy 'x'" and "Nebula 'x'" become "this nebula" or the like, whatever case
			// the catalogue used.
			message = Regex.Replace(message, "(?i:galaxy|cluster|nebula) '" + Regex.Escape(id) + "'", noun);
			message = message.Replace("'" + id + "'", noun, StringComparison.Ordinal);
		}

		var labels = FieldLabels();
		string? first = null;
		// A token after "look " or "appearance " is looked up under that block first, then by its
		// key alone. The first field matched becomes the reported path.
		message = FieldToken.Replace(message, match =>
		{
			// A bare, unquoted word is only taken for a member name when it holds a capital, as lower-camel names do.
			var block = match.Groups["block"].Value;
			var key = match.Groups["key"].Value;
			if (block.Length == 0 && !match.Groups["quoted"].Success && !key.Any(char.IsUpper))
			{
				return match.Value;
			}

			if ((labels.TryGetValue(block.Length > 0 ? block + "." + key : key, out var field)
					|| labels.TryGetValue(key, out field)))
			{
				first ??= field.Json;
				return field.Label;
			}

			return FallbackLabels.TryGetValue(key, out var label) ? Loc.T(label) : match.Value;
		});
		path = first;

		if (message.Length > 0)
		{
			// The rewrites above can leave a lower-case start, such as "'Distance' needs a
			// number".
			message = char.ToUpperInvariant(message[0]) + message[1..];
		}

		if (message.Length > 0 && !message.EndsWith('.') && !message.EndsWith('!') && !message.EndsWith('?'))
		{
			message += ".";
		}

		return message;
	}

	private string Noun => Kind switch
	{
		DeepSkyKind.Nebula => Loc.Mark("nebula"),
		DeepSkyKind.Cluster => Loc.Mark("star cluster"),
		_ => Loc.Mark("galaxy"),
	};

	/// <summary>
	/// Each field's dot path and label, found by its whole path and by its last key,
	/// with a trailing parenthesised hint taken off the label.
	/// </summary>
	private Dictionary<string, (string Json, string Label)> FieldLabels()
	{
		var labels = new Dictionary<string, (string Json, string Label)>(StringComparer.Ordinal);
		// Placement bindings come first, and TryAdd keeps the first label it sees. A key shared by
		// both kinds of binding keeps its placement label.
		foreach (var binding in PlacementBindings.Concat(_bindings))
		{
			var label = LabelHint.Replace(binding.Label, "");
			labels.TryAdd(binding.Path, (binding.Path, label));
			var end = binding.Path.LastIndexOf('.');
			if (end >= 0)
			{
				labels.TryAdd(binding.Path[(end + 1)..], (binding.Path, label));
			}
		}

		return labels;
	}

	/// <summary>The entry with the typed values written into it; false names the problem when one will not write.</summary>
	public bool TryCollect(out JsonObject? edited, out string? problem)
		=> TryCollect(out edited, out problem, out _);

	public bool TryCollect(out JsonObject? edited, out string? problem, out string? problemPath)
	{
		// Edits go into a fresh copy each time, so a failed collect leaves Json and earlier
		// results untouched.
		edited = Json.DeepClone().AsObject();
		problem = null;
		problemPath = null;

		foreach (var binding in _bindings)
		{
			// Only changed fields are written, so an untouched value keeps its JSON form exactly
			// as opened.
			if (binding.Changed && !TryWrite(edited, binding, Culture, out problem))
			{
				problemPath = binding.Path;
				return false;
			}
		}

		// Placement is rewritten only when the form was switched or one of its values changed. The
		// entry then never holds keys from two forms.
		if ((PlacementForm != _initialPlacementForm) || PlacementChanged)
		{
			// Every placement form's keys are taken out, then only the shown form is written.
			foreach (var form in DeepSkyJson.PlacementOptions)
			{
				foreach (var key in form)
				{
					edited.Remove(key);
				}
			}

			foreach (var binding in PlacementBindings)
			{
				// A blank latitude is written as 0.
				if (binding.Path == "galacticLatitudeDeg" && binding.Text.Trim().Length == 0)
				{
					// A blank latitude becomes 0 even though the field itself may not accept
					// blank.
					edited["galacticLatitudeDeg"] = ParsedNumber("0");
				}
				else if (!TryWrite(edited, binding, Culture, out problem))
				{
					problemPath = binding.Path;
					return false;
				}
			}
		}

		// A nebula's second position angle belongs to its kind, so switching kind takes the other kind's keys out too.
		if (Kind == DeepSkyKind.Nebula)
		{
			// The kind is read from the edited copy, after the bindings were written, so a newly
			// chosen kind decides. A missing kind clears the bow-shock keys.
			var other = ((edited["kind"] as JsonValue)?.ToString() == "bow-shock")
					? new[] { "angleFromSightDeg", "mapAngleDeg" }
					: new[] { "motionPositionAngleDeg", "standoffLightYears" };
			foreach (var key in other)
			{
				edited.Remove(key);
			}
		}

		foreach (var block in new[] { "look", "appearance" })
		{
			// A block emptied by cleared fields is dropped rather than written as {}.
			if (edited[block] is JsonObject map && map.Count == 0)
			{
				edited.Remove(block);
			}
		}

		return true;
	}

	/// <summary>True when the text reads as a finite number of this culture and, for a whole field, a whole one.</summary>
	public static bool TryParseNumber(string text, CultureInfo culture, bool whole, out double number)
		=> BodyNumberText.TryParse(text.Trim(), culture, out number)
		   && double.IsFinite(number) && (!whole || number == Math.Floor(number));

	private static bool TryWrite(JsonObject target, Binding binding, CultureInfo culture, out string? problem)
	{
		problem = null;
		JsonNode? node;

		if (binding.Type is FieldType.Choice or FieldType.Flag)
		{
			// A flag with any value writes true. A null value removes the key.
			if (binding.Value is null && binding.Required)
			{
				problem = Loc.F("Choose a value for {0}.", binding.Label);
				return false;
			}

			node = binding.Value is null ? null
					: binding.Type == FieldType.Flag ? JsonValue.Create(true)
					: JsonValue.Create(binding.Value);

			Set(target, binding.Path, node);
			return true;
		}

		var text = binding.Text.Trim();
		if (text.Length == 0)
		{
			if (binding.Required)
			{
				problem = Loc.F("{0} cannot be empty.", binding.Label);
				return false;
			}

			node = null;
			Set(target, binding.Path, node);
			return true;
		}

		switch (binding.Type)
		{
			case FieldType.Text:
				node = JsonValue.Create(text);
				break;
			case FieldType.Unit:
				if (!GarleZa.Core.Maths.NumberInput.TryParse(text, out var spacing))
				{
					problem = Loc.F("{0} needs a number.", binding.Label);
					return false;
				}

				// Numbers are written in invariant round-trip form and parsed as JSON, so they are
				// stored as JSON numbers with '.' whatever the culture.
				node = ParsedNumber(spacing.ToString("R", CultureInfo.InvariantCulture));
				break;
			case FieldType.Colour:
				node = DeepSkyEditing.ParseColourHex(text);
				if (node is null)
				{
					problem = Loc.F("{0} is a color like #FF6A4D.", binding.Label);
					return false;
				}

				break;
			default:
				if (!BodyNumberText.TryParse(text, culture, out var number) || !double.IsFinite(number))
				{
					problem = Loc.F("{0} needs a number.", binding.Label);
					return false;
				}

				if (binding.Type == FieldType.Whole)
				{
					// 2.5 fails the floor test, and 1e17 fails the range test.
					if (number != Math.Floor(number) || Math.Abs(number) > MaximumWhole)
					{
						problem = Loc.F("{0} needs a whole number.", binding.Label);
						return false;
					}

					node = ParsedNumber(((long)number).ToString(CultureInfo.InvariantCulture));
				}
				else
				{
					node = ParsedNumber(number.ToString("R", CultureInfo.InvariantCulture));
				}

				break;
		}

		Set(target, binding.Path, node);
		return true;
	}

	private static JsonNode? ParsedNumber(string invariantText) => JsonNode.Parse(invariantText);

	/// <summary>Writes the node at a dot path, creating any missing object on the way and removing the node at the end when the value is null.</summary>
	private static void Set(JsonObject target, string path, JsonNode? value)
	{
		var keys = path.Split('.');
		var holder = target;
		for (var c = 0; c < keys.Length - 1; c++)
		{
			// When clearing, a missing holder means nothing to remove, so no empty objects are
			// created. When writing, a non-object in the way is replaced by an object.
			if (holder[keys[c]] is not JsonObject map)
			{
				if (value is null)
				{
					return;
				}

				map = new JsonObject();
				holder[keys[c]] = map;
			}

			holder = map;
		}

		if (value is null)
		{
			holder.Remove(keys[^1]);
		}
		else
		{
			holder[keys[^1]] = value;
		}
	}

	/// <summary>A parenthesised hint at the end of a label.</summary>
	private static readonly Regex LabelHint = new(@"\s*\([^()]*\)$", RegexOptions.CultureInvariant);
	private static readonly Regex FieldToken = new(@"(?<![\w.])(?:(?<block>look|appearance) )?(?:(?<quoted>')(?<key>[A-Za-z][A-Za-z0-9]*)'|(?<key>[A-Za-z][A-Za-z0-9]*)\b)", RegexOptions.CultureInvariant);

	/// <summary>Labels for keys an error can name when no binding of this form has them.</summary>
	private static readonly Dictionary<string, string> FallbackLabels = new(StringComparer.Ordinal)
	{
		["galacticLongitudeDeg"] = Loc.Mark("Galactic longitude"),
		["galacticLatitudeDeg"] = Loc.Mark("Galactic latitude"),
		["rightAscensionDeg"] = Loc.Mark("Right ascension"),
		["declinationDeg"] = Loc.Mark("Declination"),
		["distanceLightYears"] = Loc.Mark("Distance"),
		["xLightYears"] = Loc.Mark("Map X"),
		["yLightYears"] = Loc.Mark("Map Y"),
		["angleFromSightDeg"] = Loc.Mark("Angle from line of sight"),
		["mapAngleDeg"] = Loc.Mark("Map angle"),
		["motionPositionAngleDeg"] = Loc.Mark("Bow shock motion"),
		["standoffLightYears"] = Loc.Mark("Bow shock standoff"),
		["centralSystemId"] = Loc.Mark("Central star id"),
		["secondaryAt"] = Loc.Mark("Second color position"),
	};

	/// <summary>Catalogue wording a reloaded entry reports that a freshly entered one does not, so both read the same.</summary>
	private static readonly (string Exact, string Readable)[] Rewrites =
	[
		("look seed must be a whole number", "look seed must be a whole number, 0 or more"),
		("plummerRadiusLightYears must be smaller than radiusLightYears (the tidal radius)", "plummerRadiusLightYears must be smaller than radiusLightYears"),
	];

	/// <summary>What one row edits: a number by its JSON name, typed text by its own rules or a choice.</summary>
	public sealed class Binding
	{
		/// <summary>Where the value lives, dot-separated; a missing intermediate object is created.</summary>
		public required string Path { get; init; }
		public required FieldType Type { get; init; }
		public required string Label { get; init; }
		/// <summary>True when an empty field is an error rather than the node being left out.</summary>
		public bool Required { get; init; }
		/// <summary>Reads the field's current text; null for a choice field.</summary>
		public Func<string>? Read { get; init; }
		/// <summary>The chosen value for a combo box; null leaves the key out.</summary>
		public string? Value { get; set; }
		/// <summary>The value the editor opened with, to tell a change from the entry's own.</summary>
		public string? InitialValue { get; set; }
		/// <summary>The text a free-text field opened with, for the same check.</summary>
		public string InitialText { get; init; } = "";

		public string Text => Read?.Invoke() ?? "";

		/// <summary>
		/// The raw text is compared, so added spaces alone count as a change even though they are
		/// trimmed on write.
		/// </summary>
		public bool Changed => Read is null ? Value != InitialValue : Read() != InitialText;
	}

	public enum FieldType
	{
		/// <summary>Names and strings: trimmed, empty reads as absent.</summary>
		Text,
		/// <summary>Any finite number.</summary>
		Number,
		/// <summary>A finite whole number, the counts and the seed.</summary>
		Whole,
		/// <summary>A #RRGGBB color.</summary>
		Colour,
		/// <summary>A number typed with a unit, read by the unit parser.</summary>
		Unit,
		/// <summary>A key the form chooses from a fixed list; empty is offered where the key may be left out.</summary>
		Choice,
		/// <summary>A boolean written back as true, and left out when clear.</summary>
		Flag,
	}

	/// <summary>
	/// The placement form is stored with its texts so StartPlacementText can tell which form they
	/// were typed for.
	/// </summary>
	public sealed record State(int PlacementForm, IReadOnlyDictionary<string, string> Texts,
		IReadOnlyDictionary<string, string> Values, IReadOnlyDictionary<string, string> PlacementTexts);
}
