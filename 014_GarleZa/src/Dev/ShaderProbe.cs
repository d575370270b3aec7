using Godot;

namespace GarleZa.Dev;

/// <summary>
/// A diagnostic for the rocket-drag GPU stalls. It adds ONE CanvasLayer, then every 1.5 seconds
/// puts a new tiny ColorRect into it with the next shader assigned, and logs the instant of each
/// assignment. It holds no model: a hitch shortly after a line naming shader N is shader N's
/// COMPILATION; quiet stretches mean the caches are warm.
/// Enabled via `--shader-probe`; `--shader-probe-only name,name` limits which shaders are probed.
/// </summary>
public partial class ShaderProbe : Node
{
    const string ShaderDir = "res://assets/shaders/";
    const double SpacingSeconds = 1.5;

    readonly System.Collections.Generic.List<string> _names = new();
    CanvasLayer _layer;
    int _next;
    double _timer;
    bool _active;

    public override void _Ready()
    {
        System.Collections.Generic.HashSet<string> only = null;
        string[] args = OS.GetCmdlineUserArgs();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--shader-probe")
                _active = true;
            else if (args[i] == "--shader-probe-only" && i + 1 < args.Length)
                only = new System.Collections.Generic.HashSet<string>(
                    args[++i].Split(new char[] { ',', '+' }));
        }

        if (!_active)
        {
            QueueFree();
            return;
        }

        using DirAccess dir = DirAccess.Open(ShaderDir);
        foreach (string file in dir.GetFiles())
        {
            if (!file.EndsWith(".gdshader"))
                continue;
            string name = file[..^".gdshader".Length];
            if (only == null || only.Contains(name))
                _names.Add(name);
        }

        // Ordinal sorting keeps the same index for each shader across runs and machines.
        _names.Sort(System.StringComparer.Ordinal);

        _layer = new CanvasLayer { Layer = 100 };
        AddChild(_layer);

        GD.Print($"SHADERPROBE start count={_names.Count}");
    }

    public override void _Process(double delta)
    {
        // _next runs one past Count so "done" prints once; after that the probe idles for good.
        if (!_active || _next > _names.Count)
            return;

        // _timer starts at zero, so the first shader is assigned on the first frame and each later
        // one 1.5 seconds after the previous.
        _timer -= delta;
        if (_timer > 0)
            return;
        _timer = SpacingSeconds;

        if (_next == _names.Count)
        {
            GD.Print("SHADERPROBE done");
            _next++;
            return;
        }

        string name = _names[_next++];
        Shader shader = ResourceLoader.Load<Shader>(
            ShaderDir + name + ".gdshader", null, ResourceLoader.CacheMode.Reuse);
        if (shader == null)
        {
            GD.PushWarning("SHADERPROBE failed to load " + name);
            // A failed load still uses its slot and timer, so numbering and spacing stay regular.
            return;
        }

        var rect = new ColorRect { Color = Colors.White, Size = new Vector2(8, 8) };
        rect.Material = new ShaderMaterial { Shader = shader };
        _layer.AddChild(rect);

        // _next was already advanced, so _next - 1 is this shader's index.
        GD.Print($"SHADERPROBE {_next - 1} {name} unix={Time.GetUnixTimeFromSystem():F3}");
    }
}
