using Godot;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Engine.Telemetry;
using System;
using System.Collections.Generic;

namespace GarleZa.UI;

/* SettingsScreen — customisation surface, its own full-screen destination so Customise shares
   the main menu's shell and transitions. Per-category pages switched by a tab row (the tabs
   switch, the pane stays put), a header BACK. Settings are SAVED on BACK. Reuses
   SettingsDialog.Populate so fields and controls are single-sourced. */
public partial class SettingsScreen : Control
{
    MarginContainer _rootMargin;
    MenuPage _page;                // shared full-bleed menu chrome (frame/header/page margin)
    Control _tabs;                 // tab row in the shared page toolbar
    readonly List<(string Name, Control Section)> _sections = new();
    int _activeSection = 0;
    bool _tabsQueued;
    bool _pageQueued;
    static readonly StringName CancelAction = "ui_cancel";

    public override void _Ready()
    {
        TelemetryClient.Instance?.RecordScreen("settings");
        AppTheme.SetMenuContext(true);
        AppTheme.ApplyTo(this);
        // Always, so the screen keeps taking input while the scene tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        AddToGroup("responsive_ui");
        MusicAudio.Instance?.StartMenuMusic();

        _rootMargin = GetNode<MarginContainer>("RootMargin");
        _page = GetNode<MenuPage>("RootMargin/Frame/Page");
        MenuPage.ApplyHostMargins(_rootMargin);
        _page.SetHeader(Title, GoBack, BackLabel);
        PopulateContent(_page.Body);
        // Sections can enter the body after the first populate, so each new child reruns the page
        // pass and stays hidden unless it is the active page.
        _page.Body.ChildEnteredTree += _ => QueuePage();
    }

    protected virtual string Title => Loc.T("SETTINGS");

    protected virtual void PopulateContent(VBoxContainer content)
        => SettingsDialog.Populate(content, this, sectionAdded: AddSection);

    protected virtual string BackLabel => Loc.T("MAIN MENU");

    public void RefreshResponsiveLayout()
    {
        AppTheme.ApplyTo(this);
        MenuPage.ApplyHostMargins(_rootMargin);
        QueueTabs();
    }

    void AddSection(string title, Control section)
    {
        _sections.Add((title, section));
        if (section.GetChildCount() > 0 && section.GetChild(0) is Control toggle) toggle.Visible = false; // the tabs replace the section's own toggle
        QueueTabs();
        QueuePage();
    }

    void QueuePage()
    {
        // Coalesces requests, so several AddSection calls in one frame schedule a single deferred
        // ShowActivePage.
        if (_pageQueued)
        {
            return;
        }

        _pageQueued = true;
        Callable.From(ShowActivePage).CallDeferred();
    }

    void ShowActivePage()
    {
        // Cleared first so that a request raised during this pass schedules another one.
        _pageQueued = false;
        if (!IsInsideTree() || _sections.Count == 0)
        {
            return;
        }

        // Clamped so an out-of-range index still shows a page instead of throwing.
        Control active = _sections[Math.Clamp(_activeSection, 0, _sections.Count - 1)].Section;
        SettingsDialog.EnsureBuilt(active); // sections are built on first view
        foreach (Node child in _page.Body.GetChildren())
        {
            if (child is Control control)
            {
                bool visible = ReferenceEquals(control, active);
                if (control.Visible != visible)
                {
                    control.Visible = visible;
                }
            }
        }
    }

    void QueueTabs()
    {
        if (_tabsQueued || _sections.Count == 0)
        {
            return;
        }

        _tabsQueued = true;
        Callable.From(BuildTabs).CallDeferred();
    }

    void BuildTabs()
    {
        _tabsQueued = false;
        if (!IsInsideTree())
        {
            return;
        }

        // free is deferred — remove the old row explicitly so it doesn't overlap the new one
        int horizontalScroll = 0;
        if (_tabs is ScrollContainer oldScroll && IsInstanceValid(oldScroll))
        {
            horizontalScroll = oldScroll.ScrollHorizontal; // keep the row's scroll position
            oldScroll.GetParent()?.RemoveChild(oldScroll);
            oldScroll.QueueFree();
        }
        string[] names = new string[_sections.Count];
        for (int i = 0; i < names.Length; i++)
        {
            // full-bleed tabs show only the last word of the section name
            string name = _sections[i].Name;
            // Only a space after the first character splits the name. "A B" shows "B", while a
            // name with no space, or only a leading one, shows whole.
            int tabIcon = name.LastIndexOf(' ');
            names[i] = MenuPage.FullBleed && tabIcon > 0 ? name.Substring(tabIcon + 1) : name;
        }

        _page.ToolbarSeatsOnRule = true;
        _tabs = UiKit.TabRow(names, _activeSection, JumpTo,
            centered: false, scrollOffset: horizontalScroll);
        _page.Toolbar.AddChild(_tabs);
    }

    void JumpTo(int index)
    {
        if (index < 0 || index >= _sections.Count)
        {
            return;
        }

        _page.Scroll.ScrollVertical = 0; // tab clicks land at the top of the page
        SetActive(index);
        // Queued even when the index is unchanged, so clicking the current tab still reshows its
        // page. SetActive rebuilds the tab row only on a real change.
        QueuePage();
    }

    void SetActive(int index)
    {
        if (index == _activeSection)
        {
            return;
        }

        _activeSection = index;
        QueueTabs();
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (!@event.IsActionPressed(CancelAction)) return;
        if (UiModal.IsBlockingInput) return;  // a modal owns the input
        // Marked handled first so no other node also acts on this cancel press.
        GetViewport().SetInputAsHandled();
        GoBack();
    }

    protected virtual void GoBack()
    {
        // Saved before the scene change, because the change frees this screen.
        Bootstrap.Instance?.SaveSettings();
        UiAudio.Instance?.PlayClack();
        GetTree().ChangeSceneToFile("res://scenes/main_menu.tscn");
    }
}
