namespace GarleZa.Core.Galaxy;

using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;

/// <summary>A star system's composed body list, with the errors and dropped edits met on the way.</summary>
public sealed class StarSystemComposition
{
  public List<BodyDef> Bodies { get; init; }

  public string BlameSourceId { get; init; }

  /// <summary>All errors, one per line.</summary>
  public string Error => string.Join("\n", Errors);

  /// <summary>
  /// Errors and Dropped default to empty lists rather than null.
  /// </summary>
  public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();

  /// <summary>
  /// Both stay -1 when init leaves them unset.
  /// </summary>
  public int BlameLayer { get; init; } = -1;

  public int BlamePatch { get; init; } = -1;

  public IReadOnlyList<StarSystemEditDrop> Dropped { get; init; } = Array.Empty<StarSystemEditDrop>();
}
