using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Community;
using GarleZa.Core;
using GarleZa.Core.Career;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Net;
using GarleZa.Persistence;

namespace GarleZa.UI;

/// <summary>
/// Landing page: pick a saved career, resume, new career, or options. Menus nest as cross-fading drill screens
/// (Back returns one level) instead of growing a single huge scroll; the hero and footer stay in place.
/// </summary>
public partial class MainMenu : Control
{
    readonly Stack<Action> _screens = new();
    // Back stacks that ride with each nested screen, kept apart from _screens.
    readonly Stack<ScreenSnapshot> _screenBeneath = new();
    double _newSaveSolarSystemScale = 0.05;
    /// <summary>
    /// Starts as an empty array rather than null, so it can be enumerated without a null check.
    /// </summary>
    IReadOnlyList<WorldModReference> _newWorldMods = Array.Empty<WorldModReference>();
    ProgramRules _newProgramRules = ProgramRules.Sandbox;
    /// <summary>
    /// NaN compares unequal to everything, itself included, so any check on this field needs
    /// double.IsNaN rather than ==.
    /// </summary>
    double _scaleBeforePocketWorlds = double.NaN;
    /// <summary>
    /// Keys compare by reference, so two Savegame objects with equal contents get separate entries,
    /// and a lookup only finds the entry made for that exact instance.
    /// </summary>
    readonly Dictionary<Savegame, DateTime> _lastPlayedUtc = new(ReferenceEqualityComparer.Instance);
    int _saveListScreen = -1;
    string _shaderLabName = ""; // last entry in the Shader Lab the player built, to drop back onto

    public MainMenu()
    {
    }
}
