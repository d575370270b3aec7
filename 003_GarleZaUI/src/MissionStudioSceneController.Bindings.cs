/*
 * Declares private records that tie drop cards and block surfaces to draft events, block lists and
 * positions, plus a snapshot of editor state.
 */
namespace GarleZa.UI;

using System.Collections.Generic;
using Godot;
using GarleZa.Core.Scripting;

internal sealed partial class MissionStudioSceneController
{
  /// <summary>
  /// Record equality compares Target by list reference, not by its contents.
  /// </summary>
  private sealed record DropBinding(ProgramDropCard Zone, DraftEvent Event, List<DraftBlock> Target, int Index);
  private sealed record InsertionSlot(DraftEvent Event, List<DraftBlock> Target, int Index);
  private sealed record BlockSurfaceBinding(ProgramBlockSurface Surface, DraftEvent Event, DraftBlock Block);
  /// <summary>
  /// Keeps the id counter and selection beside the lists, so one value holds the whole editor
  /// state.
  /// </summary>
  private sealed record EditorSnapshot(bool Cinematic, int NextId, IReadOnlyList<DraftEvent> Events, IReadOnlyList<ProgramParameter> Parameters, IReadOnlyList<ProgramVariable> Variables, IReadOnlyList<DraftOperation> Operations, IReadOnlyList<RoleBinding> Roles, string? SelectedEventId, string? SelectedBlockId, string? EditingOperationName);
}
