using System.Text.Json.Nodes;
using GarleZa.Mods;

namespace GarleZa.UI;

/// <summary>
/// What a System Editor passes to the Body Studio window when it opens a body there: the draft it belongs to, the editor's pending patch for the body, which system the editor was on, and what to open. One-shot: the Body Studio window <see cref="Consume"/>s it.
/// </summary>
public static class BodyStudioHandoff
{
    /// <summary>Everything the Body Studio needs to open straight onto one body.</summary>
    public sealed class Request
    {
        /// <summary>Draft the body belongs to.</summary>
        public required string ModId { get; init; }
        /// <summary>Index of an existing entry to open; null for a brand-new body.</summary>
        public int? ExistingIndex { get; init; }
        /// <summary>The editor's current pending patch for the body being opened; the Studio uses this instead of re-reading the persisted file.</summary>
        public JsonObject? ExistingPatch { get; init; }
        /// <summary>Body id to edit when the pending patch names none.</summary>
        public string? OverrideBodyId { get; init; }
        /// <summary>Body Studio tab to land on.</summary>
        public int InitialTab { get; init; }
        /// <summary>True when opening a new star.</summary>
        public bool NewStar { get; init; }
        /// <summary>True when opening a new black hole.</summary>
        public bool NewBlackHole { get; init; }
        /// <summary>The system the originating editor had open; null from a hand-off that doesn't come from a system editor.</summary>
        public string? SystemId { get; init; }
        /// <summary>Parent body a new body is opened around; null when none.</summary>
        public string? NewParentId { get; init; }

        /// <summary>The body the Studio edits: the pending patch's own id, else <see cref="OverrideBodyId"/>.</summary>
        public string? TargetBodyId => BodyStudioEditTarget.Id(ExistingPatch) ?? OverrideBodyId;
        /// <summary>Folder name of the Studio's workspace for the target body (<see cref="BodyStudioWorkspace.FolderName"/>).</summary>
        public string? WorkspaceKey => BodyStudioWorkspace.FolderName(TargetBodyId);
    }

    /// <summary>
    /// Holds at most one staged request. A second Open before Consume replaces the first.
    /// </summary>
    private static Request? _pending;

    /// <summary>The draft the last hand-off came from, so the editor can return to it.</summary>
    public static string? ReturnDraftId { get; private set; }

    /// <summary>The system the editor that opened the last hand-off had open, kept with <see cref="ReturnDraftId"/> so that editor can reopen on it.</summary>
    public static string? ReturnSystemId { get; private set; }

    /// <summary>Stage a hand-off: the next Body Studio frame opens with these arguments. <paramref name="existingPatch"/> is the originating editor's current pending patch for the body, cloned here; null for a brand-new body. <paramref name="systemId"/> is the editor's open system; null from editors that don't come from a system.</summary>
    public static void Open(string modId, JsonObject? existingPatch, int? existingIndex,
        string? overrideBodyId = null, int initialTab = 0, bool newStar = false, bool newBlackHole = false,
        string? systemId = null, string? newParentId = null)
    {
        // A deep clone, so later edits in the originating editor don't change what the Studio
        // opens.
        _pending = new Request
        {
            ModId = modId,
            ExistingIndex = existingIndex,
            ExistingPatch = existingPatch?.DeepClone().AsObject(),
            OverrideBodyId = overrideBodyId,
            InitialTab = initialTab,
            NewStar = newStar,
            NewBlackHole = newBlackHole,
            SystemId = systemId,
            NewParentId = newParentId,
        };
        // The return ids are kept apart from _pending, so they outlive Consume and are claimed
        // separately. Every Open overwrites them, and a null systemId clears ReturnSystemId.
        ReturnDraftId = modId;
        ReturnSystemId = systemId;
    }

    /// <summary>The pending hand-off, returned once and cleared.</summary>
    public static Request? Consume()
    {
        // Read and clear, so one hand-off opens the Studio once. Later calls return null until the
        // next Open.
        Request? request = _pending;
        _pending = null;
        return request;
    }

    /// <summary>The draft to return to, the first caller claiming it; null afterward and when no hand-off was staged.</summary>
    public static string? ConsumeReturnDraftId()
    {
        // Claiming clears it, so only the first caller gets the draft back.
        string? id = ReturnDraftId;
        ReturnDraftId = null;
        return id;
    }

    /// <summary>The system to return the editor to, the first caller claiming it; null afterward and when the hand-off didn't come from a system.</summary>
    public static string? ConsumeReturnSystemId()
    {
        // Cleared on claim, like ReturnDraftId, and independent of it.
        string? id = ReturnSystemId;
        ReturnSystemId = null;
        return id;
    }
}
