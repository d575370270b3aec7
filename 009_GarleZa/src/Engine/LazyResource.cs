using Godot;

namespace GarleZa.Engine;

/// <summary>
/// Loads a resource on first use instead of at class initialisation.
/// </summary>
internal sealed class LazyResource<T> where T : Resource
{
    private readonly string _path;
    private T _value;
    private bool _loaded;

    public LazyResource(string path) => _path = path;

    public T Value
    {
        get
        {
            if (_loaded) return _value;
            _value = GD.Load<T>(_path);
            if (_value == null) GD.PushWarning($"Resource failed to load: {_path}");
            // This is set even when loading fails, so a missing resource warns once and stays null
            // instead of reloading on every access.
            _loaded = true;
            return _value;
        }
    }
}
