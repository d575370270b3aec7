namespace GarleZa.Core.Rocket.Parts;

/// <summary>The ordered settings a part's editor panel offers: the part's own <see cref="PartDef.Settings"/> where it
/// declares them (the moddable path, COR-001.14.4), else the built-in derivation below.</summary>
public static class PartSettingsSchema
{
    /// <summary>The settings a part offers: its <see cref="PartDef.Settings"/> where declared, else the built-in
    /// derivation.</summary>
    public static IReadOnlyList<PartSettingDescriptor> EffectiveFor(PartDef def) => def.Settings ?? DerivedFor(def);

    /// <summary>The built-in ordered settings a part's editor panel offers, derived from the specs and capabilities
    /// the part carries (COR-001.14.4, SIM-001.17).</summary>
    public static IReadOnlyList<PartSettingDescriptor> DerivedFor(PartDef def)
    {
        // The order rows are added is the order the panel lists them. EffectiveFor only comes here
        // when Settings is null, so a part declaring an empty list offers no rows at all.
        var rows = new List<PartSettingDescriptor>();
        if (def.Tank != null)
        {
            rows.Add(new() { Target = PartSettingTarget.TankFill });
            // The propellant choice only appears under a tank's fill row.
            if (SolidPropellant.CanLoadSolid(def))
            {
                rows.Add(new() { Target = PartSettingTarget.TankPropellant }); // Where the tank can load solid propellant
            }
        }
        // A part with texture styles to pick between (SKL-001.1)
        var textureStyles = def.TextureStyles;
        // A null list and an empty list both offer no base-style row.
        if (textureStyles != null && textureStyles.Count > 0)
        {
            rows.Add(new() { Target = PartSettingTarget.BaseStyle });
        }
        // A tintable part's skin (SKL-001.2); a nav light gets it with its lamp rows below
        if (def.SupportsTintColor && !BeaconPattern.IsNavLight(def))
        {
            // A nav light is left out here so that its skin row appears once, after its lamp rows
            // at the end.
            rows.Add(new() { Target = PartSettingTarget.TextureSkin });
        }
        // A skinnable part's two skin fields: the markings and the surface (SKL-001.4)
        if (def.SkinTag != null)
        {
            // The markings and surface rows always come as a pair.
            rows.Add(new() { Target = PartSettingTarget.MarkingStyle });
            rows.Add(new() { Target = PartSettingTarget.SurfaceStyle });
        }
        if (def.Battery != null)
        {
            rows.Add(new() { Target = PartSettingTarget.BatteryFill });
        }
        // A fuel cell with a choice of fuels (COR-001.14.4)
        if (GarleZa.Core.Rocket.Blueprint.FuelCellFuel.Supports(def))
        {
            rows.Add(new() { Target = PartSettingTarget.FuelCellFuel });
        }
        // A switchable generator's start switch (SIM-001.6.1)
        if (GarleZa.Core.Sim.GeneratorSwitch.IsSwitchable(def))
        {
            rows.Add(new() { Target = PartSettingTarget.GeneratorStartOn });
        }
        // A bomb's yield and its impact detonation switch (WPN-004.5, WPN-004.16.5)
        if (def.Bomb != null)
        {
            rows.Add(new() { Target = PartSettingTarget.BombYield });
            rows.Add(new() { Target = PartSettingTarget.BombImpactToggle });
        }
        if (def.Ballast != null)
        {
            rows.Add(new() { Target = PartSettingTarget.BallastMass });
        }
        if (def.Balloon != null)
        {
            rows.Add(new() { Target = PartSettingTarget.BalloonGas });
            rows.Add(new() { Target = PartSettingTarget.BalloonFill });
        }
        if (def.Laser != null)
        {
            rows.Add(new() { Target = PartSettingTarget.WeaponDamage });
            rows.Add(new() { Target = PartSettingTarget.WeaponColor });
        }
        else if (GarleZa.Core.Sim.EvaSidearm.IsCarrier(def))
        {
            // This is an else-if, so a part with a laser never takes the sidearm row and never
            // gets a second WeaponDamage row.
            rows.Add(new() { Target = PartSettingTarget.WeaponDamage, Label = Loc.T("Sidearm damage") });
        }
        if (def.Separator != null)
        {
            rows.Add(new() { Target = PartSettingTarget.SeparationImpulse });
        }
        // A powered engine's cluster size, except on a launch-escape motor (WPN-001.19.1)
        if (def.SupportsEngineMultiplier && def.LaunchEscape == null)
        {
            // A launch-escape motor never gets the cluster row, even when it supports a
            // multiplier.
            rows.Add(new() { Target = PartSettingTarget.EngineClusterCount });
        }
        // A parachute's canopy count and its automatic full deploy (SPC-010.84.3, SPC-010.84.5)
        if (def.Parachute != null)
        {
            rows.Add(new() { Target = PartSettingTarget.ParachuteCanopyCount });
            rows.Add(new() { Target = PartSettingTarget.ParachuteAutoFullDeploy });
        }
        // Crew, or else a storage part's spares (SPC-010.49.3)
        if (def.Crew != null)
        {
            rows.Add(new() { Target = PartSettingTarget.CrewCount });
        }
        else if (def.Storage != null)
        {
            // Crew wins: a part with both crew and storage offers only the crew count.
            rows.Add(new() { Target = PartSettingTarget.Spares });
        }
        // A powered engine's start state (SPC-010.6.4), except on a launch-escape motor (WPN-001.19.1)
        if (def.Engine != null && def.LaunchEscape == null)
        {
            rows.Add(new() { Target = PartSettingTarget.EngineStartEnabled });
        }
        // A gimbalable engine: the on/off switch, then the trim (SPC-010.64.1, SIM-002.9.4)
        if (GarleZa.Core.Rocket.Blueprint.EngineGimbal.SupportsToggle(def))
        {
            rows.Add(new() { Target = PartSettingTarget.EngineGimbal });
            rows.Add(new() { Target = PartSettingTarget.EngineGimbalCentre });
        }
        // A wheel's hub mount first, where the wheel supports one (SPC-010.65.3, SPC-010.68.4)
        if (def.Wheel != null)
        {
            // The hub mount row comes only where supported. The other three wheel rows come with
            // every wheel.
            if (GarleZa.Core.Rocket.Blueprint.WheelHubMount.Supports(def))
            {
                rows.Add(new() { Target = PartSettingTarget.WheelHubMount });
            }
            rows.Add(new() { Target = PartSettingTarget.WheelStartEnabled });
            rows.Add(new() { Target = PartSettingTarget.WheelSuspensionScale });
            rows.Add(new() { Target = PartSettingTarget.WheelTorqueScale });
        }
        // A wing with control deflection
        if (def.WingControlDeflectionRad > 0)
        {
            // A wing with zero or negative deflection gets no row.
            rows.Add(new() { Target = PartSettingTarget.ControlSurfaceStartEnabled });
        }
        DeployableSpec? deploy = def.Deploy;
        // The pattern also rejects a null deploy spec, so neither a missing spec nor one without
        // motion adds a row.
        if (deploy is { HasMotion: true })
        {
            rows.Add(new() { Target = PartSettingTarget.StartDeployed }); // Whether the part begins stowed or already out (SIM-010.23.4)
        }
        // A payload fairing's settings
        if (def.Fairing != null)
        {
            rows.Add(new() { Target = PartSettingTarget.HalfFairing });
            rows.Add(new() { Target = PartSettingTarget.CargoBay });
            rows.Add(new() { Target = PartSettingTarget.FairingWeldContents });
            rows.Add(new() { Target = PartSettingTarget.FairingKeptFaces });
            rows.Add(new() { Target = PartSettingTarget.FairingStayTogether });
            rows.Add(new() { Target = PartSettingTarget.FairingSeparationForce });
        }
        // This is an else-if, so a nav light with a lit texture gets its lamp row once, not a
        // second CabinLights row.
        if (BeaconPattern.IsNavLight(def))
        {
            rows.Add(new() { Target = PartSettingTarget.BeaconMode });
            rows.Add(new() { Target = PartSettingTarget.BeaconPeriod });
            // The lights row, labelled as the lamp (SPC-005.3.2)
            rows.Add(new() { Target = PartSettingTarget.CabinLights, Label = Loc.T("Lamp") });
            // And its skin
            rows.Add(new() { Target = PartSettingTarget.TextureSkin });
        }
        // A lit part, toggled from the editor (SPC-005.3)
        else if (def.TextureLitRef != null)
        {
            rows.Add(new() { Target = PartSettingTarget.CabinLights });
        }
        return rows;
    }
}
