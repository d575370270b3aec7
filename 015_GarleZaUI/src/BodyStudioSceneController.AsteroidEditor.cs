using System;
using Godot;
using GarleZa.Engine;
using GarleZa.Core.Asteroids;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
    // The asteroid editor's state (AsteroidEditorState) and the closures its rock chips and picture upload hand on.
    private sealed partial class AsteroidEditorState
    {
        /// <summary>
        /// The asteroid the fields describe, or null with the reason under them. Untouched fields
        /// keep the stored value rather than the rounded one they display.
        /// </summary>
        internal AsteroidPlacement ReadPlacement(string editingId)
        {
            error.Text = "";
            string displayName = name.Text.Trim();
            if (displayName.Length == 0)
            {
                error.Text = Loc.T("Asteroid name is required.");
                return null;
            }
            if (SelectedPart() == null)
            {
                error.Text = Loc.T("Pick a rock for the asteroid.");
                return null;
            }
            if (!BodyNumberText.TryParse(rockSize.Text, out double size) || !RockVariant.IsValidSize(size))
            {
                error.Text = Loc.T("Rock size must be a positive number of meters.");
                return null;
            }
            if (!BodyNumberText.TryParse(rockMass.Text, out double mass) || !RockVariant.IsValidMass(mass))
            {
                error.Text = Loc.T("Rock weight must be a positive number of kilograms.");
                return null;
            }
            // Axis or period inputs are carried into the altitudes the asteroid stores.
            SyncAltitudes();
            if (!TryAltitudes(out double pe, out double ap))
            {
                error.Text = aroundPair
                    ? Loc.T("Periapsis and apoapsis distances must be numbers of 0 or more, the apoapsis no closer than the periapsis.")
                    : Loc.T("Periapsis and apoapsis altitudes must be numbers of 0 or more, the apoapsis no lower than the periapsis.");
                return null;
            }
            if (!BodyNumberText.TryParse(argument.Text, out double argumentDeg)
                || !BodyNumberText.TryParse(anomaly.Text, out double anomalyDeg)
                || !BodyNumberText.TryParse(spin.Text, out double spinDeg)
                || !BodyNumberText.TryParse(heading.Text, out double headingDeg))
            {
                error.Text = Loc.T("Directions, start angle, spin and heading must be numbers.");
                return null;
            }
            string colorText = mapColor.Text.Trim();
            uint? mapArgb = def.MapColorArgb;
            if (!string.Equals(colorText, storedMapColor, StringComparison.Ordinal))
            {
                mapArgb = null;
                if (colorText.Length > 0)
                {
                    if (!BodyHexColor.TryParse(colorText, out uint argb))
                    {
                        error.Text = Loc.T("Map color must be a color like #RRGGBB, or empty.");
                        return null;
                    }
                    mapArgb = argb;
                }
            }
            var orbit = def.Orbit;
            return new AsteroidPlacement
            {
                // An edited entry keeps the id it is stored under, an overridden one the inherited id;
                // a new one gets a fresh id from the name.
                Id = editingId ?? (pinnedId.Length > 0 ? pinnedId : controller.NewAsteroidId(displayName)),
                Name = displayName,
                PartId = selectedPartId,
                BodyId = targetBodyId,
                Orbit = new AsteroidOrbit(
                    Kept(periapsis.Text, orbit.PeriapsisAltitudeMetres / 1e3, orbit.PeriapsisAltitudeMetres, pe * 1e3),
                    Kept(apoapsis.Text, orbit.ApoapsisAltitudeMetres / 1e3, orbit.ApoapsisAltitudeMetres, ap * 1e3),
                    KeptAngle(argument.Text, orbit.ArgumentOfPeriapsisRad, argumentDeg),
                    KeptAngle(anomaly.Text, orbit.TrueAnomalyAtSpawnRad, anomalyDeg),
                    prograde),
                InitialAngleRad = KeptAngle(heading.Text, def.InitialAngleRad, headingDeg),
                SpinRadPerSec = KeptAngle(spin.Text, def.SpinRadPerSec, spinDeg),
                // Sizes and weights the author never touched stay with the rock's own defaults.
                SizeMetres = sizeEdited ? size : null,
                MassKg = massEdited ? mass : null,
                MapColorArgb = mapArgb,
                VesselId = def.VesselId,
            };
        }

        /// <summary>Runs the placement checks on the fields as they stand, without saving.</summary>
        internal void ShowAsteroidCheck(string editingId)
        {
            ClearChildren(findings);
            AsteroidPlacement placement = ReadPlacement(editingId);
            if (placement == null)
            {
                return;
            }
            var result = controller.CheckAsteroid(placement);
            AddAsteroidFindings(findings, result);
            if (result.Errors.Count == 0 && result.Warnings.Count == 0)
            {
                findings.AddChild(UiKit.BodyLabel(Loc.T("No problems found: the rock can orbit here at every world scale."),
                    12, AppTheme.Success));
            }
        }

        /// <summary>Writes the asteroid straight to the mod; the editor stays open when that fails.</summary>
        internal void SaveAsteroid(string editingId)
        {
            AsteroidPlacement placement = ReadPlacement(editingId);
            if (placement == null)
            {
                return;
            }
            if (!controller.SaveAsteroidToMod(placement, editingId, openedJson, out string reason))
            {
                error.Text = Loc.F("Not saved: {0}", reason);
                return;
            }
            modal.Close();
            controller.RefreshModAfterStructureChange();
            controller.SetStatus(Loc.F("Saved asteroid \"{0}\".", placement.Name));
        }
    }

    /// <summary>One rock chip: picking it makes its part the asteroid's rock.</summary>
    private sealed class RockChip
    {
        public AsteroidEditorState editor;

        public string partId;

        internal void Pick()
        {
            editor.selectedPartId = partId;
            editor.ShowPartChoices();
            editor.onRockPicked?.Invoke();
        }
    }

    /// <summary>An uploaded picture, turned into a rock part of the mod at the typed size and weight.</summary>
    private sealed class RockPictureUpload
    {
        public AsteroidEditorState editor;

        public double sizeMetres;

        public double massKg;

        internal void Upload(string fileName, byte[] bytes)
        {
            string stem = System.IO.Path.GetFileNameWithoutExtension(fileName ?? "");
            PartDef part = editor.controller.CreateRockPartFromPicture(stem, ImageUpload.ToPng(bytes), sizeMetres, massKg, out string problem);
            if (part == null)
            {
                editor.rockError.Text = problem;
                return;
            }
            editor.rockError.Text = "";
            editor.choices.Insert(0, part);
            editor.selectedPartId = part.Id;
            editor.ShowPartChoices();
        }
    }
}
