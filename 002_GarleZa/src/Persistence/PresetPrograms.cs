using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;

namespace GarleZa.Persistence;

// Preset programs built for a given blueprint.
public static class PresetPrograms
{
    // Joint angles of the walking gait, in degrees.
    const double StrideDegrees = 17;
    const double LiftDegrees = 45;
    const double StandTallDegrees = 4;

    // Thresholds on the battery part's charge, as a fraction.
    const double RestBelowCharge = 0.1;
    const double WalkAboveCharge = 0.6;

    // Leg joints whose x lies within this distance of each other share a column.
    const double LegColumnToleranceMetres = 0.099999999;

    public static FlightProgram SpiderWalker(GridBlueprint blueprint)
    {
        var legs = Legs(blueprint);
        var outer = new List<(GridPart Hip, GridPart Knee)>();
        var inner = new List<(GridPart Hip, GridPart Knee)>();

        // Outermost pair first, then the one inside it: each pair is one step.
        for (var i = 0; i < legs.Count; i++)
            (Math.Min(i, legs.Count - 1 - i) % 2 == 0 ? outer : inner).Add(legs[i]);

        // Each leg's distance from the nearer end picks its pair: even goes outer, odd goes inner.
        // Five legs give 0, 1, 2, 1, 0, so outer holds legs 0, 2 and 4 and inner holds 1 and 3.
        // Two legs both land in outer, so fewer than three always throws here.
        if (outer.Count == 0 || inner.Count == 0)
            throw new ArgumentException("The walker needs at least three legs built from revolute joints.");

        var roleDefinitions = new List<RoleBinding>
        {
            JointRole("outer_hips", outer, leg => leg.Hip),
            JointRole("outer_knees", outer, leg => leg.Knee),
            JointRole("inner_hips", inner, leg => leg.Hip),
            JointRole("inner_knees", inner, leg => leg.Knee),
        };

        var panels = SolarPanels(blueprint);
        if (panels != null)
            roleDefinitions.Add(panels);

        // stride is a reusable operation: the same procedure serves either pair, the call's arguments
        // fill its part parameters.
        var stepHips = new ProgramParameter("step_hips", Loc.Mark("Stepping hips"), ProgramType.Part, 0);
        var stepKnees = new ProgramParameter("step_knees", Loc.Mark("Stepping knees"), ProgramType.Part, 0);
        var standHips = new ProgramParameter("stand_hips", Loc.Mark("Standing hips"), ProgramType.Part, 0);
        // The parameter order is the argument order that Call passes in.
        var stride = new ProgramOperation("stride", [stepHips, stepKnees, standHips], [
            Move("lift", "step_knees", LiftDegrees),
            Move("stand-tall", "stand_hips", StandTallDegrees, wait: false),
            Move("reach", "step_hips", -StrideDegrees),
            Move("plant", "step_knees", 0),
            Move("push", "stand_hips", StrideDegrees)]);
        var blocks = new List<ProgramBlock>
        {
            new("note", ProgramBlockKind.Comment, message: Loc.Mark("The outer legs and the inner legs take turns. The stepping pair lifts, reaches forward and plants while the standing pair swings upright and pushes the body along.")),
        };

        // The panels are extended once before the loop, and only when a deployable solar role
        // exists.
        if (panels != null)
            blocks.Add(new ProgramBlock("open-panels", ProgramBlockKind.Action, new ProgramAction(ActionKind.DeployPart, 0, panels.Name)));

        // With wait off here, set-inner and set-outer are issued back to back, putting the two hip
        // pairs at opposite angles of plus and minus 17 degrees.
        blocks.Add(Move("set-inner", "inner_hips", -StrideDegrees, wait: false));
        blocks.Add(Move("set-outer", "outer_hips", StrideDegrees));

        // Step only while there is power to step with. The check needs a battery: without one the
        // part's charge sits at zero forever, and the walker would never move at all.
        var body = new List<ProgramBlock>();
        // Resting is added only with both panels and a battery; otherwise the loop just strides.
        if (panels != null && HasBattery(blueprint))
            body.Add(RestWhenLow());
        // The third argument is the other pair's hips, so the standing pair pushes while this pair
        // steps. The order must match stepHips, stepKnees, standHips.
        body.Add(Call("outer-stride", "stride", "outer_hips", "outer_knees", "inner_hips"));
        body.Add(Call("inner-stride", "stride", "inner_hips", "inner_knees", "outer_hips"));
        blocks.Add(new ProgramBlock("forever", ProgramBlockKind.While, condition: ProgramExpression.Flag("always", true), body: body));

        // Stopping straightens only the knees, and the hips keep whatever angle they had.
        return new FlightProgram(Loc.Mark("Spider Walk"), [
            new ProgramEventStack("walk", Loc.Mark("Walk"), ProgramEventKind.OnStart, blocks),
            new ProgramEventStack("halt", Loc.Mark("Stop walking"), ProgramEventKind.OnPlayerSignal,
                new List<ProgramBlock>
                {
                    Move("stand-outer", "outer_knees", 0, wait: false),
                    Move("stand-inner", "inner_knees", 0, wait: false),
                    new("stopped", ProgramBlockKind.Log, message: Loc.Mark("Stopped"), notice: true),
                },
                message: "stop", color: ProgramColor.Red),
        ], operations: [stride], roles: roleDefinitions);
    }

    /// <summary>
    /// Hold still while the battery is low, charging from the solar panels, and walk again once it is full.
    /// Waiting for the charge to reach <see cref="WalkAboveCharge"/> rather than just for it to rise above
    /// empty is what stops it flicking between the two every step: the panels produce far less than the
    /// legs draw, so on sunlight alone it would only start walking again at the very instant it stopped.
    /// </summary>
    static ProgramBlock RestWhenLow()
    {
        var charge = ProgramExpression.SensorValue("charge", ProgramSensorKind.BatteryCharge);
        var walkingAgain = ProgramExpression.SensorValue("recharged-charge", ProgramSensorKind.BatteryCharge);
        return new ProgramBlock("low-battery", ProgramBlockKind.If,
            condition: ProgramExpression.Apply("is-low", ProgramExpressionKind.Less, ProgramType.Boolean,
                charge, ProgramExpression.Constant("rest-below", RestBelowCharge, ProgramUnit.Fraction)),
            body: new List<ProgramBlock>
            {
                new("resting", ProgramBlockKind.Log, message: Loc.Mark("Battery low: resting while the solar panels recharge it")),
                new("recharge", ProgramBlockKind.WaitUntil,
                    condition: ProgramExpression.Apply("is-charged", ProgramExpressionKind.GreaterOrEqual, ProgramType.Boolean,
                        walkingAgain, ProgramExpression.Constant("walk-above", WalkAboveCharge, ProgramUnit.Fraction))),
                new("walking-on", ProgramBlockKind.Log, message: Loc.Mark("Recharged: walking on")),
            });
    }

    // Turns one joint to an angle given in degrees; the action itself takes radians.
    static ProgramBlock Move(string id, string part, double degrees, bool wait = true)
        => new ProgramBlock(id, ProgramBlockKind.Action,
            new ProgramAction(ActionKind.MoveJoint, degrees * Math.PI / 180, part), waitForCompletion: wait);

    // Calls an operation, passing each named role as a part argument.
    static ProgramBlock Call(string id, string operation, params string[] parts)
    {
        var arguments = new ProgramExpression[parts.Length];
        for (var i = 0; i < parts.Length; i++)
            arguments[i] = ProgramExpression.PartRef($"{id}-part-{i}", parts[i]);
        return new ProgramBlock(id, ProgramBlockKind.CallOperation, name: operation, arguments: arguments);
    }

    // Each joint role holds the matching instance from every leg, in one sort order.
    static RoleBinding JointRole(string name, List<(GridPart Hip, GridPart Knee)> legs,
        Func<(GridPart Hip, GridPart Knee), GridPart> joint)
    {
        var selections = new string[legs.Count];
        for (var i = 0; i < legs.Count; i++)
            selections[i] = joint(legs[i]).InstanceId;
        // The role's part type comes from the first leg only. The list is never empty here,
        // because the walker throws first.
        var catalogId = joint(legs[0]).CatalogId;
        return new RoleBinding(name, selections, catalogId);
    }

    // The deployable solar panels of the first such part type, as one role.
    static RoleBinding? SolarPanels(GridBlueprint blueprint)
    {
        string? catalogId = null;
        var instanceIds = new List<string>();
        foreach (var part in blueprint.Parts)
        {
            var def = PartCatalog.Resolve(part);
            if (def?.Solar is null || def.Deploy is null)
                continue;
            // The first deployable solar part fixes the type, and panels of any other type stay
            // out of the role.
            catalogId ??= part.CatalogId;
            if (part.CatalogId != catalogId)
                continue;
            // At most 256 panels go into the role; the rest are skipped without notice.
            if (instanceIds.Count >= 256)
                continue;
            instanceIds.Add(part.InstanceId);
        }
        return catalogId is null
            ? null
            : new RoleBinding("solar_panels", instanceIds, catalogId);
    }

    /// <summary>
    /// Parts the catalog cannot resolve never count as a battery.
    /// </summary>
    static bool HasBattery(GridBlueprint blueprint)
        => blueprint.Parts.Any(part => PartCatalog.Resolve(part)?.Battery is not null);

    // Pairing only revolute leg joints, grouped into columns by where they are built.
    static List<(GridPart Hip, GridPart Knee)> Legs(GridBlueprint blueprint)
    {
        var columns = new List<(double X, List<GridPart> Joints)>();
        foreach (var part in blueprint.Parts)
        {
            var def = PartCatalog.Resolve(part);
            if (def is null || def.Category != PartCategory.Joint || def.JointKind != JointKind.Revolute)
                continue;
            var x = part.OriginXMetres;
            List<GridPart>? column = null;
            foreach (var existing in columns)
            {
                // A joint joins the first column whose stored x lies strictly within tolerance.
                // That x is the column's first joint's and never moves as more joints join.
                if (Math.Abs(existing.X - x) < LegColumnToleranceMetres) { column = existing.Joints; break; }
            }
            if (column is null) { column = []; columns.Add((x, column)); }
            column.Add(part);
        }

        // Ascending x fixes the leg order, which decides the outer and inner split and the
        // selection order in every joint role.
        columns.Sort((a, b) => a.X.CompareTo(b.X));
        var legs = new List<(GridPart, GridPart)>();
        foreach (var column in columns)
        {
            // Top to bottom: the highest joint is the hip, the one below it the knee.
            var joints = column.Joints;
            // A lone joint makes no leg. With three or more joints in a column, only the top two
            // are used.
            if (joints.Count < 2)
                continue;
            joints.Sort((a, b) => b.OriginYMetres.CompareTo(a.OriginYMetres));
            legs.Add((joints[0], joints[1]));
        }
        return legs;
    }
}
