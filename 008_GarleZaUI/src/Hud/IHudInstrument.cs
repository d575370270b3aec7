using Godot;
using GarleZa.Core.Hud;

namespace GarleZa.UI.Hud;

/// <summary>One block of the flight HUD. Blocks throttle their own rebuilds: the host refresh
/// runs every frame, and each block decides what counts as worth rebuilding.</summary>
public interface IHudInstrument
{
    /// <summary>Stable identifier of the block.</summary>
    string Id { get; }

    /// <summary>Section title shown on the card.</summary>
    string Title { get; }

    /// <summary>Builds the block's content once.</summary>
    Control BuildContent();

    /// <summary>Pushes one frame of state into the content.</summary>
    void Refresh(HudFrame frame);

    /// <summary>Whether the block applies in the given context.</summary>
    bool IsRelevant(HudContext context);

    /// <summary>Whether the block has anything to show now.</summary>
    bool HasContent { get; }

    /// <summary>Placeholder text for when the block has nothing to show.</summary>
    string EmptyText { get; }

    /// <summary>One-line summary of the block's state.</summary>
    string MiniSummary { get; }

    /// <summary>Releases what the block holds; nothing by default.</summary>
    void Teardown()
    {
    }
}
