namespace GarleZa.UI;

using Godot;
using GarleZa.Core.Sim;
using System;
using System.Collections.Generic;

/// <summary>
/// One crew seat as its row needs to see it: species, name, whether sidearm shots do damage,
/// whether the seat is editable, and its optional exit action.
/// </summary>
public sealed record CrewSeatView(string Species, string? Name, bool SidearmDamage, bool Editable, string? LockedNote = null, string? ExitLabel = null, bool CanExit = false, string? ExitNote = null);

/// <summary>
/// The shared crew dialog: a title row naming the cabin, a seat count stepper when the count
/// is yours to change, and one row per seat, numbered down the left. Seats that are not
/// editable are shown as read-only rows.
/// </summary>
public static class CrewManagerDialog
{
    /// <summary>
    /// Used when the source shows identity, which also adds the Armed toggle to each row.
    /// </summary>
    private const float BuilderWidth = 440f;
    private const float FlightWidth = 500f;

    // Seat number column width.
    private const float SeatNumberWidth = 14f;
    // A floor, not a fixed column: the name takes whatever the dialog leaves over, and
    // this only keeps a narrow dialog from squashing it into nothing.
    private const float NameMinWidth = 112f;

    // Read-only names are inset by this much so they line up with the editable name fields' text.
    private const float NameFieldInset = 10f;

    // Bottom-sheet height fractions on mobile.
    private const float PortraitSheetFraction = 0.42f;
    private const float LandscapeSheetFraction = 0.5f;

    private static float RowHeight => UiKit.FormRowHeight;

    private static bool NarrowRows => UiKit.StackFormFields;

    // Width of the widest species name, so read-only species words line up.
    private static float ReadOnlySpeciesWidth()
    {
        var font = AppTheme.SansFont;
        int fontSize = AppTheme.FontSize(12);
        float widest = 0f;
        // Measured at the same size 12 that SpeciesWord uses, so the widest word fits exactly.
        foreach (string worn in CrewSpecies.All)
        {
            widest = Math.Max(widest, font.GetStringSize(SpeciesName(worn), fontSize: fontSize).X);
        }

        // Rounded up so a fractional width can never clip the widest word.
        return Mathf.Ceil(widest);
    }

    // Opens the crew dialog for the given source, which decides which seats are editable
    // and which notes say why not.
    public static UiModal Open(Node host, ICrewManagerSource source)
    {
        bool mobile = AppTheme.IsMobile;
        var modal = UiModal.Open(
            host,
            Loc.F("{0} crew", source.CabinName),
            source.ShowsIdentity ? FlightWidth : BuilderWidth,
            portraitContentHeightFraction: mobile ? PortraitSheetFraction : null,
            landscapeContentHeightFraction: mobile ? LandscapeSheetFraction : null,
            placement: mobile ? UiModal.Placement.Bottom : UiModal.Placement.Center);
        // On mobile this is a bottom sheet that takes the given fraction of the screen height.
        modal.CloseOnBackdropTap = true;

        modal.UseTightCardEdges(true);

        modal.UseCompactHeaderSpacing();
        // Gives the source a way to close the dialog itself.
        source.Attach(modal.Close);

        var count = UiKit.SansLabel("", 14, AppTheme.TextPrimary);
        count.TooltipText = Loc.T(source.Heading);
        // Labels ignore the mouse by default in Godot, so without Pass the tooltip would never
        // show.
        count.MouseFilter = Control.MouseFilterEnum.Pass;
        count.VerticalAlignment = VerticalAlignment.Center;
        modal.HeaderExtras.AddChild(count);
        var seatsWord = UiKit.SansLabel(Loc.T("seats"), 12, AppTheme.TextSecondary);
        seatsWord.VerticalAlignment = VerticalAlignment.Center;
        modal.HeaderExtras.AddChild(seatsWord);
        Button? minus = null;
        Button? plus = null;
        if (source.CanChangeCount)
        {
            minus = UiKit.IconButton(LucideIcons.Minus, null, 36f);
            minus.TooltipText = Loc.T("Remove a seat");
            plus = UiKit.IconButton(LucideIcons.Plus, null, 36f);
            plus.TooltipText = Loc.T("Add a seat");
            modal.HeaderExtras.AddChild(minus);
            modal.HeaderExtras.AddChild(plus);
            // Spacer after the +/- buttons.
            modal.HeaderExtras.AddChild(new Control { CustomMinimumSize = new Vector2(AppTheme.S(12f), 0f), MouseFilter = Control.MouseFilterEnum.Ignore });
        }
        modal.HeaderExtras.Visible = true;

        if (source.Notice is { } lead)
        {
            modal.Content.AddChild(UiKit.BodyLabel(Loc.T(lead), 12, AppTheme.Warning));
        }
        var list = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        list.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        modal.Content.AddChild(list);
        // Seat rows are rebuilt in place: only rows whose seat changed are replaced, so a
        // field being edited survives a refresh.
        var rows = new List<(CrewSeatView View, Control Row, Control Trailing, Action? Commit)>();
        Label? emptyNote = null;
        if (minus is not null)
        {
            // Refresh disables this button at zero seats, so a press never asks for a negative
            // count.
            minus.Pressed += () => { source.SetCount(source.Seats().Count - 1); Refresh(); };
        }
        if (plus is not null)
        {
            plus.Pressed += () => { source.SetCount(source.Seats().Count + 1); Refresh(); };
        }
        Refresh();

        // Closing commits every seat's pending name edit.
        modal.Closing += () => { for (int seat = 0; seat < rows.Count; seat++) rows[seat].Commit?.Invoke(); };
        return modal;

        // Commits pending name edits, then updates the count, the rows and the status line.
        void Refresh()
        {
            // Pending edits are pushed before the seats are read, so the snapshot already holds
            // them. Otherwise a typed name could be lost when its row is rebuilt.
            for (int seat = 0; seat < rows.Count; seat++) rows[seat].Commit?.Invoke();

            var seats = source.Seats();
            count.Text = $"{seats.Count} / {source.Capacity}";
            if (minus is not null) minus.Disabled = seats.Count <= 0;
            if (plus is not null) plus.Disabled = seats.Count >= source.Capacity;

            // The empty-crew note is created once, at the top of the list, and then shown or hidden.
            if (seats.Count == 0 && emptyNote is null)
            {
                emptyNote = UiKit.BodyLabel(source.CanChangeCount ? Loc.T("No crew. Add a seat with +.") : Loc.T("Nobody aboard."), 12, AppTheme.TextSecondary);
                list.AddChild(emptyNote);
                // Index 0 keeps the note above any rows still left from the last refresh, which
                // are trimmed below, and above rows appended later.
                list.MoveChild(emptyNote, 0);
            }
            if (emptyNote is not null) emptyNote.Visible = seats.Count == 0;

            // Read-only species words share one width so they line up.
            float readOnlySpeciesWidth = ReadOnlySpeciesWidth();

            // Rebuild only where the seat at this index differs from the one the existing row shows. Add or remove on the tail rebuilds one row or none; a renamed/swapped seat rebuilds that row.
            var seatCommits = new List<Action>(capacity: 1);
            for (int seat = 0; seat < seats.Count; seat++)
            {
                // CrewSeatView is a record, so == compares every member. A change to the name,
                // species, sidearm flag, editability or any note rebuilds the row.
                if (seat < rows.Count && rows[seat].View == seats[seat]) continue; // unchanged: keep this row (and any field being edited)
                seatCommits.Clear();
                var row = SeatRow(source, seat, seats[seat], readOnlySpeciesWidth, seatCommits, out var trailing);
                Action? commit = seatCommits.Count > 0 ? seatCommits[0] : null;
                var entry = (seats[seat], row, trailing, commit);
                list.AddChild(row);
                if (seat < rows.Count)
                {
                    var old = rows[seat].Row;
                    // The old row's child index is used rather than the seat number because the
                    // empty note may sit before it. The move comes before the removal so that
                    // index is still valid.
                    list.MoveChild(row, old.GetIndex());
                    list.RemoveChild(old);
                    old.QueueFree();
                    rows[seat] = entry;
                }
                else
                {
                    rows.Add(entry);
                }
            }
            // A shrink drops the surplus rows off the tail and frees them.
            while (rows.Count > seats.Count)
            {
                var old = rows[^1].Row;
                rows.RemoveAt(rows.Count - 1);
                list.RemoveChild(old);
                old.QueueFree();
            }

            // Status line: the armed hint when an editable seat shows it, and the first EVA note.
            bool anyEditable = false;
            string? evaNote = null;
            Control? editableRef = null;
            for (int seat = 0; seat < seats.Count; seat++)
            {
                if (!seats[seat].Editable) continue;
                // This may be null when the first editable row has no trailing controls. The width
                // below then falls back to 0.
                editableRef ??= rows[seat].Trailing;
                // The armed hint only applies where the sidearm toggle is shown, which needs
                // ShowsIdentity.
                anyEditable |= source.ShowsIdentity;
                // Only a seat whose exit button is shown but disabled, and that has a note,
                // supplies the EVA line. The first such seat wins.
                if (seats[seat].ExitLabel is not null && !seats[seat].CanExit && seats[seat].ExitNote is not null && evaNote is null)
                {
                    evaNote = seats[seat].ExitNote;
                }
            }

            // Read-only trailing columns take the width of the first editable one.
            float rowWidth = editableRef?.GetCombinedMinimumSize().X ?? 0f;
            for (int seat = 0; seat < seats.Count; seat++)
            {
                if (seats[seat].Editable) continue;
                var trailing = rows[seat].Trailing;
                if (trailing is not null) trailing.CustomMinimumSize = new Vector2(rowWidth, 0f);
            }

            // Narrow rows drop the "Armed" caption from the toggle, so the hint has to explain
            // what the checkbox means.
            string status = anyEditable ? NarrowRows ? Loc.T("Checked means armed: sidearm shots destroy what they hit.") : Loc.T("Armed: sidearm shots destroy what they hit.") : "";
            if (evaNote is not null)
            {
                status = status.Length == 0 ? Loc.F("EVA: {0}", Loc.T(evaNote)) : status + "\n" + Loc.F("EVA: {0}", Loc.T(evaNote));
            }
            modal.SetStatus(status);
        }
    }

    // One seat's row.
    private static Control SeatRow(ICrewManagerSource source, int seat, CrewSeatView view, float speciesWidth, List<Action> commits, out Control trailing)
    {
        // An out parameter must be assigned. It stays null for editable rows with no trailing
        // column, which Refresh allows for.
        trailing = null!;
        var row = new HBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0f, RowHeight),
        };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));

        // Read-only rows show a lock in place of the seat number.
        var number = view.Editable
            ? UiKit.SansLabel($"{seat + 1}", 12, AppTheme.TextDim)
            : UiKit.IconLabel(LucideIcons.Lock, 12, AppTheme.TextDim);
        number.CustomMinimumSize = new Vector2(AppTheme.S(SeatNumberWidth), 0f);
        number.HorizontalAlignment = HorizontalAlignment.Right;
        number.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(number);

        if (!view.Editable)
        {
            // Seat numbers are 1-based: index 0 reads "Seat 1".
            var who = UiKit.SansLabel(view.Name ?? Loc.F("Seat {0}", seat + 1), 14, AppTheme.TextSecondary);
            who.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill; // takes the spot the name field would have held
            who.VerticalAlignment = VerticalAlignment.Center;
            who.ClipText = true;
            who.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            // Inset so the nickname's left edge sits where the editable rows' name box starts (after their LineEdit's own padding), aligning the species word below it.
            var nickHolder = new MarginContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            nickHolder.AddThemeConstantOverride("margin_left", Mathf.RoundToInt(AppTheme.S(10)) + 1);
            nickHolder.AddChild(who);
            row.AddChild(nickHolder);
            // Read-only rows show the species as a word.
            row.AddChild(SpeciesWord(view.Species, speciesWidth, AppTheme.TextDim));
            // Why the seat is read-only.
            var note = UiKit.SansLabel(view.LockedNote is not null ? Loc.T(view.LockedNote) : Loc.T("Not yours to change"), 12, AppTheme.TextDim);
            note.VerticalAlignment = VerticalAlignment.Center;
            row.AddChild(note);
            trailing = note;
            return row;
        }

        row.AddChild(NameField(source, seat, view, commits));

        if (source is ISpeciesEditableCrewSource speciesEditable)
        {
            string current = CrewSpecies.Normalize(view.Species);
            // The choice index goes straight into CrewSpecies.All, so SpeciesKeys must list the
            // species in that same order. Any species that doesn't normalize to "alien" is shown
            // as Human.
            var change = UiMergedButtonRow.Choice([Loc.T(SpeciesKeys[0]), Loc.T(SpeciesKeys[1])], current == "alien" ? 1 : 0, i => speciesEditable.SetSpecies(seat, CrewSpecies.All[i]));
            change.CustomMinimumSize = new Vector2(change.NaturalWidth, RowHeight);
            change.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
            change.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            row.AddChild(change);
        }
        else
        {
            row.AddChild(SpeciesWord(view.Species, speciesWidth, AppTheme.TextSecondary));
        }

        var trail = new HBoxContainer { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        trail.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        bool shows = source.ShowsIdentity;
        if (shows)
        {
            trail.AddChild(KeyGapSpacer());
            // In narrow rows the toggle has no caption, and below it is made a square one row
            // high.
            var sidearm = UiKit.ToggleRow(NarrowRows ? "" : Loc.T("Armed"), view.SidearmDamage, on => source.SetSidearmDamage(seat, on));
            if (sidearm is UiToggle tog)
            {
                tog.LabelGap = 4f;
            }
            if (sidearm is Button wrapped) wrapped.AutowrapMode = TextServer.AutowrapMode.Off;
            if (NarrowRows)
            {
                sidearm.CustomMinimumSize = new Vector2(RowHeight, sidearm.CustomMinimumSize.Y);
            }
            sidearm.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
            sidearm.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            sidearm.TooltipText = Loc.T("Armed: this crew member's sidearm shots destroy what they hit. Off: they are harmless.");
            trail.AddChild(sidearm);
        }
        if (view.ExitLabel is not null)
        {
            // The gap only goes in when the toggle comes before the exit button.
            if (shows) trail.AddChild(KeyGapSpacer());
            var exit = UiKit.OutlinedButton(Loc.T(view.ExitLabel), () => source.ExitSeat(seat));
            exit.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
            exit.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            exit.CustomMinimumSize = new Vector2(RowHeight, RowHeight);
            exit.Disabled = !view.CanExit;
            // A disabled exit with no note gets an empty tooltip.
            exit.TooltipText = view.CanExit ? Loc.T("Step out on EVA") : view.ExitNote is { } note ? Loc.T(note) : "";
            trail.AddChild(exit);
        }
        // The trailing column is only added when it holds something.
        if (trail.GetChildCount() > 0)
        {
            row.AddChild(trail);
            trailing = trail;
        }
        return row;
    }

    // A small gap between trailing controls.
    private static Control KeyGapSpacer() => new Control
    {
        CustomMinimumSize = new Vector2(AppTheme.S(4f), 0f),
        MouseFilter = Control.MouseFilterEnum.Ignore,
    };

    // Labels for the species choice.
    private static readonly string[] SpeciesKeys = [Loc.Mark("HUMAN"), Loc.Mark("ALIEN")];

    // The species as a fixed-width word, for rows without the species choice.
    private static Label SpeciesWord(string species, float width, Color color)
    {
        var word = UiKit.SansLabel(SpeciesName(species), 12, color);
        word.CustomMinimumSize = new Vector2(width, 0f);
        word.VerticalAlignment = VerticalAlignment.Center;
        return word;
    }

    private static string SpeciesName(string species) =>
        CrewSpecies.Normalize(species) == "alien" ? Loc.T("Alien") : Loc.T("Human");

    // The editable name field; it commits on Enter, on losing focus, and when the dialog closes.
    private static LineEdit NameField(ICrewManagerSource source, int seat, CrewSeatView view, List<Action> commits)
    {
        // Holds the last committed name, shared by every Commit call. It is what invalid input
        // reverts to and what repeat commits are compared against.
        string current = view.Name ?? "";
        var edit = new LineEdit
        {
            Text = current,
            MaxLength = 85,
            PlaceholderText = Loc.T(source.NamePlaceholder),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        UiKit.ApplyLineEdit(edit, new Vector2(NameMinWidth, 40f), 14);
        // The scaled minimum width.
        edit.CustomMinimumSize = new Vector2(AppTheme.S(NameMinWidth), RowHeight);
        if (source.AllowBlankName)
        {
            edit.TooltipText = Loc.T("Leave blank and a name is picked at launch");
        }
        void Commit()
        {
            // Normalizes the name; a blank name is accepted only when the source allows it.
            string? normalized = GarleZa.Core.Sim.CrewRoster.NormalizeName(edit.Text);
            // Whitespace-only text counts as blank here. A blank name is only passed through when
            // the source allows it.
            if (normalized is null && source.AllowBlankName && edit.Text.Trim().Length == 0)
            {
                // A blank name is picked at launch.
                if (current.Length == 0) return;
                current = "";
                source.Rename(seat, "");
                return;
            }
            if (normalized is null)
            {
                // An invalid name reverts to the last committed one.
                edit.Text = current;
                return;
            }
            // The field shows the normalized form of the name, not the raw input.
            if (edit.Text != normalized) edit.Text = normalized;
            // Skipping unchanged names keeps every refresh from renaming every seat.
            if (normalized == current) return;
            current = normalized;
            source.Rename(seat, normalized);
        }
        edit.TextSubmitted += _ => Commit();
        edit.FocusExited += Commit;
        commits.Add(Commit);
        return edit;
    }
}
