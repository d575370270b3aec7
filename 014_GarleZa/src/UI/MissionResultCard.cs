using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Career;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Core.Training;

namespace GarleZa.UI;

/// <summary>The "mission complete" card, shown without blocking the flight.
///
/// The result card opens as soon as a mission completes. KEEP FLYING closes
/// the card and leaves the viewport alone, so the rocket keeps flying and
/// another mission can be attempted on the spot. CONTINUE PROGRAM hands the
/// decision to the caller.
///
/// Results that land while a card is already up queue behind it rather than
/// stacking panels.</summary>
public partial class MissionResultCard : Control
{
	public string ContinueLabel = Loc.Mark("CONTINUE PROGRAM");
	public WorldState World;
	public Func<bool> OnContinue;
	/// <summary>Null when continuing is the only way forward.</summary>
	public Action OnKeepFlying;

	private readonly Queue<MissionCompletedEvent> _pending = new Queue<MissionCompletedEvent>();
	private MissionCompletedEvent _current;
	private UiModal _modal;

	public override void _Ready()
	{
		AppTheme.ApplyTo(this);
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		// Non-blocking: the flight behind this card stays alive.
		MouseFilter = MouseFilterEnum.Ignore;
		ProcessMode = ProcessModeEnum.Always;
		ZIndex = 1;
		Visible = false;
	}

	/// <summary>Queues a completion to be celebrated. Shows at once when the
	/// card is free.</summary>
	public void Enqueue(MissionCompletedEvent ev)
	{
		// Results are queued only in training, or with no program set and in story, assignment or
		// training mode; anything else is dropped.
		if (!World.Progression.IsTraining && World.Progression.Program is not null)
			return;
		if (!World.Progression.IsStory && !World.Progression.IsAssignment
			&& World.Progression.Mode != GameMode.Training)
			return;
		_pending.Enqueue(ev);
		// A card already up keeps its place; this result waits in the queue.
		if (_current is null) ShowNext();
	}

	public bool IsPointOverCard(Vector2 point) =>
		Visible && _modal is not null && _modal.CardRect.HasPoint(point);

	public Rect2? PanelGlobalRect => IsVisibleInTree() ? _modal?.CardRect : null;

	private void ShowNext()
	{
		// An empty queue clears the current result and hides the card.
		if (_pending.Count == 0) { _current = null; Visible = false; return; }
		_current = _pending.Dequeue();
		Visible = true;

		var modal = UiModal.OpenNonBlocking(
			this,
			World.Progression.IsAssignment ? Loc.T("Sponsored flight complete")
				: World.Progression.Mode == GameMode.Training ? Loc.T("Lesson complete")
				: Loc.T("Mission complete"));
		_modal = modal;
		// Escape does not dismiss the card; one of its actions must be chosen.
		modal.EscapeDismissEnabled = false;

		var title = UiKit.BodyLabel(Loc.T(_current.Title), 18, AppTheme.TitleText);
		title.AddThemeFontOverride("font", AppTheme.HeadingFont);
		modal.Content.AddChild(title);

		// Training missions come from the training catalog, all others from the career one; an
		// unknown id leaves def null and skips the reward and bonus lines.
		var def = (World.Progression.Mode == GameMode.Training
				? TrainingCatalog.Stock.Missions
				: CareerCatalog.Stock.Missions).TryById(_current.MissionId);
		// Build the takeaway.
		var subtitle = new List<string>();
		// Funds first: that is the part that ends a run.
		if (World.Progression.IsAssignment)
		{
			subtitle.Add(World.Progression.AssignmentDisqualified
				? Loc.T("Cheats or teleportation were used. This attempt cannot pay. Start a fresh sponsored flight to earn credits.")
				: Loc.T("10,000 credits ready to collect for your program."));
		}
		if (_current.ResearchAwarded > 0)
			subtitle.Add(Loc.F<int>("+{0:N0} research XP", _current.ResearchAwarded));
		if (def?.Reward is not null)
		{
			if (_current.NewlyGrantedPartIds.Count > 0)
			{
				// Name the parts rather than totting them up.
				var names = new List<string>();
				// At most six parts are named. With 9 new parts, six names appear followed by ",
				// +3 more".
				for (int i = 0; i < _current.NewlyGrantedPartIds.Count && i < 6; i++)
				{
					string pid = _current.NewlyGrantedPartIds[i];
					// Unknown parts fall back to their raw id.
					names.Add(Loc.T(PartCatalog.TryById(pid)?.Name ?? pid));
				}
				int more = _current.NewlyGrantedPartIds.Count - names.Count;
				string tail = more > 0 ? Loc.F<int>(", +{0} more", more) : "";
				subtitle.Add(Loc.F<string, string>("New parts: {0}{1}", string.Join(", ", names), tail));
			}
			// Only when there was nothing new to say.
			if (subtitle.Count == 0 && def.Reward.BadgeIds.Count > 0)
				subtitle.Add(Loc.T("Badge earned"));
		}
		// A null def makes this comparison false.
		if (def?.Bonuses.Count > 0)
		{
			for (int i = 0; i < def.Bonuses.Count; i++)
			{
				MissionBonusDef bonus = def.Bonuses[i];
				subtitle.Add(Loc.F<string, int>("Bonus available: {0} (+{1:N0} XP)",
					Loc.T(bonus.Label), bonus.ResearchXp));
			}
		}
		if (subtitle.Count > 0)
			modal.Content.AddChild(UiKit.BodyLabel(string.Join("\n", subtitle), 13, null));

		// KEEP FLYING first so the highlight rests on CONTINUE PROGRAM.
		if (OnKeepFlying is not null)
			modal.AddAction(Loc.T("KEEP FLYING"), () => { OnKeepFlying?.Invoke(); modal.Close(); });
		// After a disqualified assignment the continue action returns to the program.
		string continueLabel = World.Progression.IsAssignment && World.Progression.AssignmentDisqualified
			? Loc.T("RETURN TO PROGRAM")
			: Loc.T(ContinueLabel);
		modal.AddAction(continueLabel, () =>
		{
			// The card stays open unless the callback returns true; a null callback counts as
			// false.
			if (OnContinue?.Invoke() ?? false) modal.Close();
		}, primary: true);
		// `modal` is captured per card, so a result opened behind this one in
		// the same frame can never free this one's anchors.
		modal.Closed += () =>
		{
			// A Closed event from a card that has already been replaced must not clear the state
			// of the card now showing.
			if (!ReferenceEquals(_modal, modal)) return;
			_modal = null;
			_current = null;
			Visible = false;
			// Results that landed while this card was up show in order.
			if (_pending.Count > 0) ShowNext();
		};
	}
}
