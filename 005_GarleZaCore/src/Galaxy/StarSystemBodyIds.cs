namespace GarleZa.Core.Galaxy;

using System;
using GarleZa.Core.Bodies;

/// <summary>
/// The id scheme different star systems have always used (<c>sol:star</c>, <c>sol:earth</c>), written
/// out once instead of per generator — so paint, edits, and history can tell which system a body
/// belongs to without another registry.
/// </summary>
public static class StarSystemBodyIds
{
  /// <summary>Between a system's id and the body's: "sol:earth".</summary>
  public const char Separator = ':';

  /// <summary>
  /// Moon, MoonOf and PlanetOfMoon all share this infix, so building and parsing stay in step.
  /// </summary>
  private const string MoonInfix = "-moon-";

  public static string Star(string starSystemId) => $"{starSystemId}{Separator}star";

  public static string Planet(string starSystemId, int index) => $"{starSystemId}{Separator}planet-{index}";

  /// <remarks>
  /// "planet-{i}-moon-{j}".
  /// </remarks>
  public static string Moon(string starSystemId, int planetIndex, int moonIndex)
    => MoonOf(starSystemId, $"planet-{planetIndex}", moonIndex);

  /// <summary>A moon of any planet — catalog-authored as well as generated.</summary>
  public static string MoonOf(string starSystemId, string planetLocalId, int moonIndex)
    => $"{starSystemId}{Separator}{planetLocalId}{MoonInfix}{moonIndex}";

  /// <summary>The local part of an id ("earth" in "sol:earth") — null when the id carries no separator.</summary>
  public static string LocalId(string bodyId)
  {
    int at = bodyId.LastIndexOf(Separator);
    // Everything after the last separator is the local id. A separator at index 0 gives null, so
    // ":earth" has no local id.
    return at <= 0 ? null : bodyId[(at + 1)..];
  }

  /// <summary>The planet a moon id names ("planet-3" in "planet-3-moon-0") — null when it names no moon.</summary>
  public static string PlanetOfMoon(string localId)
  {
    int at = localId.LastIndexOf(MoonInfix, StringComparison.Ordinal);
    // "planet-3-moon-0" finds the infix at 8 and gives "planet-3". An infix at the very start
    // gives null.
    return at <= 0 ? null : localId[..at];
  }

  public static string Minor(string starSystemId, int index) => $"{starSystemId}{Separator}minor-{index}";
  public static string Comet(string starSystemId, int index) => $"{starSystemId}{Separator}comet-{index}";

  /// <summary>The authored catalog's id — one system's local id behind the system's prefix.</summary>
  public static string Body(string starSystemId, string localId) => $"{starSystemId}{Separator}{localId}";

  public static string OwningSystemId(string bodyId, GalacticCatalog catalog)
  {
    // A null id, an id without a prefix and an unknown system all fall back to "sol".
    if (bodyId is null) return "sol";
    var at = bodyId.LastIndexOf(Separator);
    if (at <= 0) return "sol";

    // The prefix before the separator names the system, so the owner is a lookup rather than a guess
    // that could attribute "sol2:foo" to "sol".
    var system = catalog.TryById(bodyId[..at]);
    return system is null ? "sol" : system.Id;
  }
}
