/*
 * Lists training lessons from the stock catalog, filtered by search text and an optional topic.
 * Saved progress marks each lesson as done or in progress, and the footer offers a recommended
 * lesson. Picking a lesson opens a modal that loads any saved flight attempt and builder draft,
 * then offers start or resume actions. Leaving the scene works by writing pending values onto
 * static handoff objects and then calling LoadingCurtain.ChangeScene. The _leaving flag is set
 * just before each scene change, so later start, resume or back requests return early and only one
 * transition runs.
 */
using System;
using System.Linq;
using Godot;
using GarleZa.Engine.Audio;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Training;
using GarleZa.Core.Colony;
using GarleZa.Mods;
using GarleZa.Persistence;

namespace GarleZa.UI;

public partial class TrainingScene : Control
{
    /// <summary>
    /// Loads progress, attempts and drafts; after each load it exposes any problem through
    /// LoadWarning.
    /// </summary>
    private readonly TrainingStore _store = new();
    private TrainingCatalog _catalog = null!;
    private TrainingProgressState _progress = new();
    private MenuPage _page = null!;
    private MarginContainer _margin = null!;
    private LineEdit _search = null!;
    private Button _topicsButton = null!;
    /// <summary>
    /// Null means no topic filter; otherwise a topic id that FindLessons and the topics modal
    /// compare against.
    /// </summary>
    private string? _topicId;
    private bool _leaving;

    public override void _Ready()
    {
        WorldContent.ActivateStock();
        MusicAudio.Instance?.StartMenuMusic();
        AppTheme.SetMenuContext(true);
        AppTheme.ApplyTo(this);
        AddToGroup("responsive_ui");
        _catalog = TrainingCatalog.Stock;
        // The pending topic is read and cleared straight away, so it applies to this visit only.
        // It is kept only if it matches a catalog topic id, so an unknown or null id leaves the
        // list unfiltered.
        string? requestedTopic = TrainingHandoff.PendingTopicId;
        TrainingHandoff.PendingTopicId = null;
        _topicId = _catalog.Topics.Any(topic => topic.Id == requestedTopic) ? requestedTopic : null;

        _margin = GetNode<MarginContainer>("RootMargin");
        _page = GetNode<MenuPage>("RootMargin/Frame/Page");
        _page.SetHeader(Loc.T("TRAINING"), GoBack, "menu");
        BackShortcut.Attach(this, _page.BackButton);
        var filters = new HBoxContainer();
        filters.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        _search = new LineEdit
        {
            PlaceholderText = Loc.T("Find a lesson"),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        UiKit.ApplySearchField(_search);
        filters.AddChild(_search);
        _search.TextChanged += _ => RefreshLessons();
        _topicsButton = UiKit.DialogButton(Loc.T("TOPICS"), ShowTopics);
        // A topic preset from the handoff shows up in the button label and tooltip from the start.
        if (_topicId is not null)
        {
            _topicsButton.Text = Loc.T("FILTERED");
        }

        _topicsButton.TooltipText = _topicId is null
            ? Loc.T("Browse all training topics")
            : Loc.T(_catalog.Topic(_topicId).Title);
        filters.AddChild(_topicsButton);
        _page.Toolbar.AddChild(filters);
        RefreshResponsiveLayout();
        // The list is built only when progress loads. On failure, the body shows just the error
        // text and _progress keeps its default empty state.
        try
        {
            _progress = _store.LoadProgress();
            RefreshLessons();
        }
        catch (Exception ex)
        {
            _page.Body.AddChild(UiKit.BodyLabel(
                Loc.F("Training history could not be read. Your files have been kept. {0}", ex.Message)));
        }
    }

    public void RefreshResponsiveLayout()
    {
        if (_margin is not null)
        {
            MenuPage.ApplyHostMargins(_margin);
        }
    }

    private void RefreshLessons()
    {
        // Body and footer are rebuilt from scratch on every call: at load, on each search
        // keystroke and on each topic change.
        Clear(_page.Body);
        Clear(_page.Footer);
        var recommended = _catalog.Recommend(_progress);
        if (recommended is not null)
        {
            // The button reads CONTINUE only when the recommended lesson is already the current
            // one; otherwise it reads START HERE.
            string actionText = _progress.CurrentLessonId == recommended.Id
                ? Loc.T("CONTINUE")
                : Loc.T("START HERE");
            _page.Footer.AddChild(MenuPage.FooterKey(
                UiKit.DialogButton(actionText, () => ShowLesson(recommended), true)));
        }

        var lessons = _catalog.FindLessons(_search.Text, _topicId);
        foreach (TrainingLesson lesson in lessons)
        {
            bool complete = _progress.CompletedLessonIds.Contains(lesson.Id);
            // Completion wins over being current. A completed lesson gets "Done" in the success
            // colour, a current unfinished one gets "In progress" with no colour, and any other
            // lesson gets no tag.
            bool current = !complete && _progress.CurrentLessonId == lesson.Id;
            string duration = lesson.IsChallenge
                ? Loc.F("Challenge · {0} min", lesson.EstimatedMinutes)
                : Loc.F("{0} min", lesson.EstimatedMinutes);
            _page.Body.AddChild(UiKit.DetailActionRow(
                "",
                Loc.T(lesson.Title),
                $"{duration} · {Loc.T(lesson.Summary)}",
                () => ShowLesson(lesson),
                complete ? Loc.T("Done") : current ? Loc.T("In progress") : null,
                complete ? AppTheme.Success : null));
        }

        if (lessons.Count == 0)
        {
            _page.Body.AddChild(UiKit.BodyLabel(
                Loc.T("No lessons match. Try another skill or clear the search.")));
        }
    }

    private void ShowTopics()
    {
        var modal = UiModal.Open(this, Loc.T("TRAINING TOPICS"), 520f);
        // Captures the modal so that picking a topic updates the filter, button text and tooltip,
        // rebuilds the list, and closes the dialog. Passing null clears the filter.
        void Apply(string? id)
        {
            _topicId = id;
            _topicsButton.Text = id is null ? Loc.T("TOPICS") : Loc.T("FILTERED");
            _topicsButton.TooltipText = id is null ? Loc.T("Browse all training topics")
                : Loc.T(_catalog.Topic(id).Title);
            RefreshLessons();
            modal.Close();
        }
        modal.Content.AddChild(UiKit.DialogButton(Loc.T("ALL TOPICS"), () => Apply(null),
            selected: _topicId is null));
        // Only topics that have lessons are offered. The entry matching the active filter is shown
        // as selected.
        foreach (var topic in _catalog.TopicsWithLessons)
        {
            modal.Content.AddChild(UiKit.DialogButton(Loc.T(topic.Title), () => Apply(topic.Id),
                selected: _topicId == topic.Id));
        }
    }

    private void ShowLesson(TrainingLesson lesson)
    {
        string where = Loc.T(_catalog.Topic(lesson.TopicId).Title);
        string duration = lesson.IsChallenge
            ? Loc.T("A challenge.") + " " : "";
        var modal = UiModal.Open(this, Loc.T(lesson.Title).ToUpperInvariant(), 520f);
        modal.Content.AddChild(UiKit.BodyLabel(Loc.T(lesson.Summary)));
        // Loc.P picks the singular or plural form from EstimatedMinutes, and {1} is the topic
        // title. For example, 1 minute gives "{1}. About 1 minute." and 5 gives the plural form.
        modal.Content.AddChild(UiKit.BodyLabel(
            $"{Loc.P(lesson.EstimatedMinutes, "{1}. About {0} minute. ", "{1}. About {0} minutes. ", where)}" +
            $"{duration}" +
            (lesson.StartsInBuilder ? Loc.T("Start in the builder.") : Loc.T("Start in a supplied flight scenario.")),
            11, AppTheme.TextSecondary));
        if (lesson.SuggestedLessonIds.Count > 0)
        {
            string suggestions = string.Join(", ", lesson.SuggestedLessonIds.Select(id => Loc.T(_catalog.ById(id).Title)));
            modal.Content.AddChild(UiKit.BodyLabel(
                Loc.F("Helpful first: {0}. Optional; you can start now.", suggestions), 11, AppTheme.TextSecondary));
        }
        // Each warning is read straight after its own load, because the next Try call can replace
        // LoadWarning.
        TrainingAttempt? attempt = _store.TryLoadAttempt(lesson);
        string? attemptWarning = _store.LoadWarning;
        if (attemptWarning is not null) modal.Content.AddChild(UiKit.BodyLabel(attemptWarning, 11, AppTheme.Warning));
        TrainingBuilderDraft? buildDraft = _store.TryLoadDraft(lesson);
        string? draftWarning = _store.LoadWarning;
        if (draftWarning is not null) modal.Content.AddChild(UiKit.BodyLabel(draftWarning, 11, AppTheme.Warning));

        // With saved state, START AGAIN always restarts. RESUME FLIGHT is the default action only
        // when there is no draft, and RESUME BUILD is the default whenever a draft exists. With no
        // saved state, the only action is START LESSON.
        if (buildDraft is not null || attempt is not null)
        {
            modal.AddAction(Loc.T("START AGAIN"), () => StartLesson(lesson, false));
            if (attempt is not null)
            {
                modal.AddAction(Loc.T("RESUME FLIGHT"), () => StartLesson(lesson, true),
                    buildDraft is null);
            }

            if (buildDraft is not null)
            {
                modal.AddAction(Loc.T("RESUME BUILD"), () => ResumeBuild(lesson, buildDraft), true);
            }
        }
        else
        {
            modal.AddAction(Loc.T("START LESSON"), () => StartLesson(lesson, false), true);
        }
    }

    private void ResumeBuild(TrainingLesson lesson, TrainingBuilderDraft draft)
    {
        if (_leaving) return;
        try
        {
            // A draft that continues a flight resumes that session and reuses its attempt token.
            // Otherwise a fresh token comes from BeginLesson without restarting progress.
            var attempt = draft.ContinuingFlight ? TrainingSession.Resume(lesson.Id) : null;
            long token = attempt?.AttemptToken ?? _store.BeginLesson(_catalog, lesson.Id, restart: false);
            // The draft is re-saved carrying the token, so it stays tied to the attempt the
            // builder will continue.
            draft = draft with { AttemptToken = token };
            _store.SaveDraft(draft);
            TrainingHandoff.PendingBuilder = new(lesson.Id, token, attempt, draft);
            BuilderHandoff.PendingBlueprint = draft.Craft.Blueprint;
            BuilderHandoff.PendingFlightProgram = draft.Craft.Program;
            BuilderHandoff.PendingFlightProgramArmed = draft.Craft.ProgramArmed;
            BuilderHandoff.ParkUnreadableProgram(draft.Craft.Blueprint.Name, draft.Craft.UnreadableProgram);
            BuilderHandoff.PendingActiveMissionId = lesson.Id;
            BuilderHandoff.PendingSpawnBodyId = draft.SpawnBodyId;
            BuilderHandoff.PendingSpawnStructureId = draft.SpawnStructureId;
            BuilderHandoff.PendingOpenedFromFlight = attempt is not null;
            // A colony launch context is captured only when returning to an open flight and the
            // spawn body and structure ids decode as a colony pad.
            BuilderHandoff.PendingColonyLaunch = attempt is not null &&
                                                 ColonyPad.TryDecode(draft.SpawnBodyId,
                                                     draft.SpawnStructureId, out var pad)
                ? ColonyLaunchContext.Capture(attempt.World, pad, null)
                : null;
            // The flag is set only after every handoff is written. If an earlier step throws, the
            // catch leaves _leaving false so the player can try again.
            _leaving = true;
            LoadingCurtain.ChangeScene(this, "res://scenes/builder.tscn", Loc.T(lesson.Title));
        }
        catch (Exception ex)
        {
            // Clearing the builder handoff stops the builder from later picking up a half-prepared
            // session.
            TrainingHandoff.PendingBuilder = null;
            string reason = ex.Message;
            var modal = UiModal.Open(this, Loc.T("BUILD UNAVAILABLE"), 520f);
            modal.Content.AddChild(UiKit.BodyLabel(Loc.F("{0} Your draft has been kept.", reason)));
        }
    }

    private void StartLesson(TrainingLesson lesson, bool resume)
    {
        if (_leaving) return;
        try
        {
            // Resuming always goes to flight, as does any lesson that does not start in the
            // builder. Only a fresh builder lesson takes the guided-build path.
            if (resume || !lesson.StartsInBuilder)
            {
                TrainingHandoff.PendingSession = resume
                    ? TrainingSession.Resume(lesson.Id)
                    : TrainingSession.StartScenario(lesson.Id);
                _leaving = true;
                LoadingCurtain.ChangeScene(this, "res://scenes/flight.tscn", Loc.T(lesson.Title));
            }
            else
            {
                // The guided build token goes into the builder handoff with no attempt or draft,
                // which marks this as a fresh build.
                long token = TrainingSession.BeginGuidedBuild(lesson.Id);
                TrainingHandoff.PendingBuilder = new(lesson.Id, token, null, null);
                // When the factory has no starting design for this lesson, the builder opens with
                // an empty blueprint.
                BuilderHandoff.PendingBlueprint = TrainingScenarioFactory.BuilderStart(lesson.Id) ??
                                                  GridBlueprint.Empty;
                BuilderHandoff.PendingActiveMissionId = lesson.Id;
                _leaving = true;
                LoadingCurtain.ChangeScene(this, "res://scenes/builder.tscn", Loc.T(lesson.Title));
            }
        }
        catch (Exception ex)
        {
            // Both pending values are cleared because either branch may have set one before the
            // failure.
            TrainingHandoff.PendingSession = null;
            TrainingHandoff.PendingBuilder = null;
            var modal = UiModal.Open(this, Loc.T("LESSON UNAVAILABLE"), 520f);
            modal.Content.AddChild(UiKit.BodyLabel(ex.Message));
        }
    }

    private void GoBack()
    {
        if (_leaving) return;
        _leaving = true;
        // ConsumeReturn yields the scene that opened training, if there is one. With no origin,
        // the player goes to the main menu.
        TrainingHandoff.ReturnContext? origin = TrainingHandoff.ConsumeReturn();
        // The career hub takes its save name through CareerHubHandoff, and SaveHandoff's name is
        // cleared. Other origins pass a save name through SaveHandoff only when they have one.
        if (origin?.ScenePath == "res://scenes/career_hub.tscn")
        {
            CareerHubHandoff.PendingSaveName = origin.SaveName;
            SaveHandoff.PendingSaveName = null;
        }
        else if (origin?.SaveName is not null) SaveHandoff.PendingSaveName = origin.SaveName;
        string destination = origin?.ScenePath ?? "res://scenes/main_menu.tscn";
        // The main menu opens on its play section only when it is the destination.
        TrainingHandoff.OpenPlayOnMenu = destination == "res://scenes/main_menu.tscn";
        LoadingCurtain.ChangeScene(this, destination);
    }

    /// <summary>
    /// Each child is detached at once so rebuilt rows do not sit beside old ones until frame end.
    /// QueueFree releases each node afterwards.
    /// </summary>
    private static void Clear(Node parent)
    {
        foreach (Node child in parent.GetChildren())
        {
            parent.RemoveChild(child);
            child.QueueFree();
        }
    }
}
