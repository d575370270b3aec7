using Godot;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using GarleZa.Net;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core;
using GarleZa.Core.Sim;
using GarleZa.Core.Maths;
using GarleZa.Engine.Audio;
using GarleZa.Persistence;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using System.Runtime.CompilerServices;
using System;
using System.Collections.Concurrent;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>Which history step, if any, is being replayed.</summary>
    private enum HistoryAction
    {
        /// <summary>
        /// None is zero, so a default HistoryAction means no undo or redo is being replayed.
        /// </summary>
        None = 0,
        Undo = 1,
        Redo = 2,
    }

    /// <summary>One line of the builder's issues list, with an optional one-click fix.</summary>
    private struct Issue
    {
        public string Text;
        public bool IsError;
        /// <summary>
        /// This is kept apart from IsError, so a line's severity and whether it stops a launch are
        /// set on their own.
        /// </summary>
        public bool BlocksLaunch;
        public System.Collections.Generic.IReadOnlyCollection<string>? PartIds;
        /// <summary>
        /// The label and the action are both nullable, so a line with no one-click fix leaves them
        /// unset.
        /// </summary>
        public string? FixLabel;
        public System.Action? Fix;
    }

    /// <summary>How the paint bar is laid out for the current screen shape.</summary>
    private enum PaintBarLayout
    {
        Desktop = 0,
        Landscape = 1,
        Portrait = 2,
    }

    /// <summary>A quarter-turn or mirror applied to the selection.</summary>
    private enum SelectionTransformKind
    {
        RotateClockwise = 0,
        RotateCounterClockwise = 1,
        FlipHorizontal = 2,
        FlipVertical = 3,
    }

    /// <summary>Which styled info panel is showing, if any.</summary>
    private enum StyledInfoPanelKind
    {
        /// <summary>
        /// None is zero, so a default value shows no panel.
        /// </summary>
        None = 0,
        RocketInfo = 1,
        BuilderSettings = 2,
        Issues = 3,
    }
}
