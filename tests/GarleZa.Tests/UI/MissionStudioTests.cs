using GarleZa.Core.Scripting;
using GarleZa.Persistence;
using GarleZa.Tests.Persistence;

namespace GarleZa.Tests.UI;

/// <summary>The mission studio's jobs (part 003) through the core calls it makes: a program built from its
/// blocks and checked (MissionStudio.Logic.DiagnoseDraft), an edit undone and redone, and the program saved
/// with the rocket it flies (SaveProgram).</summary>
[Collection("PartCatalog")]
public sealed class MissionStudioTests : IDisposable
{
    private readonly TestData _data = new();

    public void Dispose() => _data.Dispose();

    private static readonly ProgramType Throttle = ProgramActionTypes.ValueType(ActionKind.SetThrottle)!.Value;

    private static FlightProgram Build(string asked, params RoleBinding[] roles) =>
        new("Rocket Automation", [new ProgramEventStack("start", "Start", ProgramEventKind.OnStart,
        [
            new ProgramBlock("ask", ProgramBlockKind.AskPlayer, name: asked),
            new ProgramBlock("light", ProgramBlockKind.Action, new ProgramAction(ActionKind.EngineOn)),
        ])], parameters: [new ProgramParameter("power", "Power", Throttle, 0.5, 0, 1)], roles: roles);

    [Fact]
    public void ProgramIsCheckedAgainstItsBlocksAndRocketThenSavedWithIt()
    {
        var rocket = TestData.Rocket();
        // The ASK block names a parameter the program lacks: the badge marks that block.
        var problem = Assert.Throws<ArgumentException>(() => Build("speed"));
        var blocks = new ProgramEventStack("start", "Start", ProgramEventKind.OnStart,
            [new ProgramBlock("ask", ProgramBlockKind.AskPlayer, name: "speed")]);
        Assert.Equal(new ProgramValidationTarget("ask", "start"), ProgramValidationLocator.Locate(problem.Message, [blocks], []));

        // A part role must name a part the rocket carries, of the kind it was bound to.
        var program = Build("power", new RoleBinding("main", ["eng"], "engine_kestrel"));
        FlightProgramCraftValidator.Validate(rocket, program);
        Assert.Contains("missing part 'gone'", Assert.Throws<ArgumentException>(() =>
            FlightProgramCraftValidator.Validate(rocket, Build("power", new RoleBinding("main", ["gone"], "engine_kestrel")))).Message);
        Assert.Contains("expects engine_kestrel", Assert.Throws<ArgumentException>(() =>
            FlightProgramCraftValidator.Validate(rocket, Build("power", new RoleBinding("main", ["tank"], "engine_kestrel")))).Message);

        // Typing into one field is one undo step; undo and redo hand back the drafts around it.
        var history = new ProgramEditHistory<string>(64);
        string before = FlightProgramCodec.Encode(Build("power")), after = FlightProgramCodec.Encode(program);
        Assert.True(history.Record(before, "field"));
        Assert.False(history.Record(after, "field"));
        Assert.True(history.TryUndo(after, out var undone) && undone == before);
        Assert.True(history.TryRedo(undone, out var redone) && redone == after);

        var store = new BlueprintStore(_data.Root);
        store.Save(new CraftBlueprint(rocket, FlightProgramCodec.Decode(redone), ProgramArmed: false));
        var saved = store.LoadCraft(rocket.Name);
        Assert.Equal(after, FlightProgramCodec.Encode(saved.Program!));
        Assert.False(saved.ProgramArmed);
        Assert.Equal(["eng"], saved.Program!.Roles.Single().PartInstanceIds);
    }

    [Fact]
    public void RenamingAPartReachesItInTheFirstOperandOfAClamp()
    {
        var angle = ProgramExpression.SensorValue("angle", ProgramSensorKind.JointAngle, "hinge");
        var clamp = ProgramExpression.Apply("clamp", ProgramExpressionKind.Clamp, angle.Type,
            angle, ProgramExpression.Constant("low", 0), ProgramExpression.Constant("high", 90));

        var renamed = ProgramDependencyReferences.RenamePart(clamp, "hinge", "arm")!;

        Assert.Equal("arm", renamed.Operands[0].Name);
        Assert.Equal(90, renamed.Operands[2].Number);
    }
}
