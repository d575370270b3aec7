using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;

namespace GarleZa.UI
{
    // The About ▸ Licenses screen: what GarleZa is built with, and each component's
    // own full notice. Any license we didn't bundle comes straight from Godot.
    sealed class LicensePages(Func<VBoxContainer> clear, Action<Action> push, Action back, Action click, Func<int> page)
    {
        // Widest the text column grows; a hidden spacer beside it takes the rest of the width.
        const float Measure = 660f;

        // Long texts are split into chunks of about this many characters. The first chunks
        // are added at once, the rest one per frame.
        const int ChunkChars = 2400;
        const int ChunksFirstFrame = 2;

        public void Index()
        {
            var stack = clear();
            UiKit.AddScreenHeader(stack, Loc.T("LICENSES"), back, Loc.T("MORE"));

            var column = Column(stack);
            column.AddChild(UiKit.BodyLabel(Loc.T("GarleZa is built with these fonts, libraries and data. Open one for its full license."),
                13, AppTheme.TextSecondary));

            foreach (var group in new[] { LicenseNotices.Group.Fonts, LicenseNotices.Group.Data, LicenseNotices.Group.Engine })
            {
                column.AddChild(UiKit.SectionLabel(group switch
                {
                    LicenseNotices.Group.Fonts => Loc.T("Fonts and icons"),
                    LicenseNotices.Group.Data => Loc.T("Data and media"),
                    _ => Loc.T("Engine and runtime"),
                }));
                var rows = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Pass };
                column.AddChild(rows);

                // Godot is C++: its licence text and the detail of its libraries only exist
                // inside the running engine, so they are read from there rather than copied.
                if (group == LicenseNotices.Group.Engine)
                    AddRow(rows, "Godot Engine", Loc.T("Game engine"), "MIT License", GodotEngine);

                foreach (var notice in LicenseNotices.All)
                    if (notice.Group == group)
                        AddRow(rows, notice.Name, Loc.T(notice.Use), notice.License, () => Notice(notice));
            }
        }

        void AddRow(VBoxContainer rows, string name, string use, string license, Action open)
        {
            rows.AddChild(UiKit.ActionRow("", name, () => { click(); push(open); }, false, $"{use} · {license}"));
        }

        void Notice(LicenseNotices.Notice notice)
        {
            var stack = Page(notice.Name);
            stack.AddChild(UiKit.BodyLabel($"{Loc.T(notice.Use)} · {notice.License}", 13, AppTheme.TextSecondary));
            foreach (var line in notice.Copyright)
                stack.AddChild(UiKit.BodyLabel(line, 12, AppTheme.TextPrimary));
            if (notice.Note != null)
                stack.AddChild(UiKit.BodyLabel(Loc.T(notice.Note), 12, AppTheme.TextSecondary));

            var body = new System.Text.StringBuilder();
            foreach (var key in notice.Texts)
            {
                var text = LicenseNotices.Text(key);
                if (text == null) { GD.PushWarning("License notice missing from the game assembly: " + key); continue; }
                // Texts are joined with one blank line, which is also where Chunks may cut. If
                // every key is missing, the body stays empty and no text labels are added.
                if (body.Length > 0) body.Append("\n\n");
                body.Append(text.Trim());
            }
            AddText(stack, body.ToString());
        }

        // The engine's own copyright and MIT text, the libraries built into it, and their
        // licence texts, all read from the running engine.
        void GodotEngine()
        {
            var stack = Page("Godot Engine");
            var blocks = new List<Func<Control>>();

            // The engine's own copyright entry.
            foreach (var c in Godot.Engine.GetCopyrightInfo())
                if (c["name"].AsString() == "Godot Engine")
                    AddParts(stack, c);

            foreach (var chunk in Chunks(Godot.Engine.GetLicenseText()))
            { var t = chunk; blocks.Add(() => UiKit.BodyLabel(t, 12, AppTheme.TextSecondary)); }

            // Everything else it builds in; their licence texts follow in the list below.
            blocks.Add(() => UiKit.SectionLabel(Loc.T("Libraries inside the engine")));
            foreach (var component in Godot.Engine.GetCopyrightInfo())
            {
                var name = component["name"].AsString();
                // Already shown at the top of the page, so it is not listed again among the
                // libraries.
                if (name == "Godot Engine") continue;

                blocks.Add(() =>
                {
                    var row = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Pass };
                    row.AddChild(UiKit.HeadingLabel(name, 14, AppTheme.TextPrimary, true));
                    AddParts(row, component);
                    return (Control)row;
                });
            }

            blocks.Add(() =>
            {
                var rows = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Pass };
                rows.AddChild(UiKit.SectionLabel(Loc.T("License texts")));
                // Read only when this last block is built, after every library entry is in place.
                var licenses = Godot.Engine.GetLicenseInfo();
                foreach (var key in licenses.Keys)
                {
                    var title = key.AsString();
                    var text = licenses[key].AsString();
                    // Each row keeps its own title and text, so it opens its own licence.
                    rows.AddChild(UiKit.ActionRow("", title, () => { click(); push(() => AddText(Page(title), text)); }));
                }
                return rows;
            });

            AddProgressively(stack, blocks);
        }

        static void AddParts(VBoxContainer parent, Godot.Collections.Dictionary component)
        {
            foreach (var part in component["parts"].AsGodotArray())
            {
                var p = part.AsGodotDictionary();
                foreach (var claim in p["copyright"].AsStringArray())
                    parent.AddChild(UiKit.BodyLabel($"© {claim}", 12, AppTheme.TextPrimary));
                parent.AddChild(UiKit.BodyLabel(p["license"].AsString(), 12, AppTheme.TextSecondary));
            }
        }

        VBoxContainer Page(string title)
        {
            var stack = clear();
            UiKit.AddScreenHeader(stack, title, back, Loc.T("LICENSES"));
            return Column(stack);
        }

        // A long text goes in as several labels, one chunk each, added over a few frames.
        void AddText(VBoxContainer column, string text)
        {
            var blocks = new List<Func<Control>>();
            foreach (var chunk in Chunks(text))
            { var t = chunk; blocks.Add(() => UiKit.BodyLabel(t, 12, AppTheme.TextSecondary)); }
            AddProgressively(column, blocks);
        }

        // Chunks of at least ChunkChars characters, each running on to the end of its
        // paragraph: cut where a paragraph ends, never inside one.
        internal static List<string> Chunks(string text)
        {
            var chunks = new List<string>();
            // Line endings are unified first so the "\n\n" search also finds paragraph breaks in
            // CRLF text. An empty or all-blank text yields no chunks.
            var t = text.Replace("\r\n", "\n").Trim();
            for (int start = 0; start < t.Length;)
            {
                int end = Math.Min(t.Length, start + ChunkChars);
                // The cut moves forward to the first blank line at or after start + ChunkChars, or
                // to the end if none follows. With 5000 characters and blank lines at 1000 and
                // 2600, the chunks are 0..2600 and 2600..5000.
                if (end < t.Length) { int b = t.IndexOf("\n\n", end, StringComparison.Ordinal); end = b < 0 ? t.Length : b; }
                // Every chunk after the first begins on the blank line it was cut at, and trimming
                // drops it so no label opens with empty lines.
                chunks.Add(t[start..end].Trim('\n'));
                start = end;
            }
            return chunks;
        }

        async void AddProgressively(VBoxContainer parent, List<Func<Control>> blocks)
        {
            // The page number when adding starts. If it differs after a frame, the user has moved
            // on and the remaining blocks belong to a page no longer shown.
            int my = page();
            for (int i = 0; i < blocks.Count; i++)
            {
                // After the first blocks, one block a frame; stop if the page was left meanwhile.
                if (i >= ChunksFirstFrame)
                {
                    await parent.ToSignal(parent.GetTree(), SceneTree.SignalName.ProcessFrame);
                    // Validity is checked before IsInsideTree because a freed parent can't be
                    // asked anything else. Blocks are factories, so the ones skipped here are
                    // never built.
                    if (my != page() || !GodotObject.IsInstanceValid(parent) || !parent.IsInsideTree()) return;
                }
                parent.AddChild(blocks[i]());
            }
        }

        /// <summary>
        /// A column at most Measure wide, with a hidden spacer beside it taking the rest
        /// of the width.
        /// </summary>
        static VBoxContainer Column(VBoxContainer stack)
        {
            // A row holding the column and, beside it, the spacer.
            var measure = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Pass };
            // Zero separation lets the column and spacer split the full width between them, so the
            // stretch ratio leaves the column exactly the cap.
            measure.AddThemeConstantOverride("separation", 0);
            stack.AddChild(measure);

            // Never wider than Measure: a screen two thousand wide is no reason to set
            // sixty lines in one block.
            var column = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Pass };
            column.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
            measure.AddChild(column);

            var rest = new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
            measure.AddChild(rest);

            measure.Resized += Resized;
            void Resized()
            {
                var cap = AppTheme.S(Measure);
                // Worked example: a 1000-wide row with a cap of 660 leaves room 340 and share ≈
                // 0.515, so the column gets 1000 × 1 / 1.515 ≈ 660. With room of a pixel or less,
                // the spacer is hidden and the column takes the whole row.
                var room = measure.Size.X - cap;
                var spare = room > 1;
                // Visibility and ratio are set only when they change, so a resize that changes
                // nothing doesn't set them again.
                if (rest.Visible != spare) rest.Visible = spare;
                // The spacer's stretch ratio against the column's 1 leaves the column
                // exactly the capped width.
                var share = spare ? room / cap : 1;
                if (spare && !Mathf.IsEqualApprox(rest.SizeFlagsStretchRatio, share)) rest.SizeFlagsStretchRatio = share;
            }

            return column;
        }
    }
}
