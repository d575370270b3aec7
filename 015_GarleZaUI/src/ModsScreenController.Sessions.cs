using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;
using GarleZa.Mods;
using Godot;

namespace GarleZa.UI;

// The editor sessions the mods screen keeps while a page or modal is open, so a layout rebuild
// (a rotation, a window resize) can reopen the same page with the same unsaved input.
internal sealed partial class ModsScreenController
{
    /// <summary>The mods an authoring preview composes: every installed mod, the ids enabled for
    /// the edited mod (its bases, then itself) and, in installed order, the enabled mods.</summary>
    internal sealed record ApplyContext(List<InstalledMod> Installed, List<string> EnabledIds, InstalledMod[] Sources);

    /// <summary>One deep-sky object's page: which object it edits, its form and the inputs the dev
    /// hooks reach by field path.</summary>
    internal sealed class DeepSkyEditorSession
    {
        public string DraftId = "";
        public DeepSkyKind Kind;
        public string Id = "";
        public MenuPage Page;
        public DeepSkyForm Form;
        public DeepSkyPreviewCanvas Preview;
        public readonly Dictionary<string, LineEdit> Inputs = new(StringComparer.Ordinal);
    }

    /// <summary>The raw JSON editor of one draft array item, with the text and error it shows.</summary>
    internal sealed class JsonItemEditorSession
    {
        public string DraftId = "";
        public string Kind = "";
        public int Index;
        /// <summary>A deep copy of the item as it was when the editor opened.</summary>
        public JsonObject Original = new();
        public string Text = "";
        public string Error = "";
    }

    /// <summary>One opening of the part editor: what it edits and the working state a reopen resumes.</summary>
    internal sealed class PartEditorSession
    {
        public string DraftId = "";
        public JsonObject? ExistingJson;
        public int? Index;
        public PartDef? Existing;
        public PartDef? StockOverride;
        public PartDef? CopySource;
        public PartEditorState State;
        /// <summary>The uploaded image a delete is being asked about, while the question is open.</summary>
        public string? PendingImageDelete;
        /// <summary>The fingerprint of the part as last saved (or opened), for the discard guard.</summary>
        public string? CleanFingerprint;
    }

    /// <summary>How one "place a star system" form reads and what its confirm does.</summary>
    internal sealed class PlaceStarSystemOptions
    {
        public string Title = "";
        public string Intro = "";
        public string? Note;
        public string DefaultName = "";
        public string Confirm = "";
        public StellarParameters Star;
        /// <summary>Called with the live draft, the new system's id, its display name and the spot found for it.</summary>
        public Action<InstalledMod, string, string, Vec2D> Place;
    }
}
