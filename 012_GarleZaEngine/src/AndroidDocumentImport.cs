/*
 * Runs one document pick per request through a temporary node that connects to the plugin's
 * completion signal and starts the picker in _Ready. A static flag refuses a second request until
 * that node leaves the tree. Each outcome (missing plugin, failed start, or a completed signal
 * with an error or a selection) ends in QueueFree, and _ExitTree then clears the flag and
 * disconnects.
 */
using Godot;
using GarleZa;
using GarleZa.UI;

namespace GarleZa.Engine;

// Android document picker through a native plugin singleton. The picked file arrives as an
// app-private copy, which is released once the selection callback has returned. Builds
// without the plugin report it as missing.
public partial class AndroidDocumentImport : Node
{
    static readonly StringName PluginName = "GarleZaSongImport";
    static readonly StringName CompletedSignal = "completed";
    GodotObject _plugin;
    Callable _completed;
    Node _owner;
    System.Action<string, string> _selected;
    System.Action<string> _error;
    static bool _open;
    bool _image;
    bool _allowJpeg;

    public static void OpenSong(Node owner, System.Action<string, string> selected,
                                System.Action<string> error) => Open(owner, selected, error, false, false);

    public static void OpenImage(Node owner, System.Action<string, string> selected,
                                 System.Action<string> error, bool allowJpeg) =>
        Open(owner, selected, error, true, allowJpeg);

    static void Open(Node owner, System.Action<string, string> selected,
                     System.Action<string> error, bool image, bool allowJpeg)
    {
        // The flag is static and shared by all instances; it is set before the node exists and
        // cleared only in _ExitTree.
        if (_open) { error(Loc.T("A file picker is already open.")); return; }
        _open = true;
        (FrontendHost.Current?.Node ?? owner).AddChild(new AndroidDocumentImport
        {
            _owner = owner, _selected = selected, _error = error,
            _image = image, _allowJpeg = allowJpeg
        });
    }

    public override void _Ready()
    {
        ProcessMode = ProcessModeEnum.Always;
        if (!Godot.Engine.HasSingleton(PluginName))
        {
            _error?.Invoke(Loc.T("The Android document importer is missing from this build."));
            QueueFree(); return;
        }

        _plugin = Godot.Engine.GetSingleton(PluginName);
        _completed = Callable.From<string, string, string>((path, name, error) =>
        {
            try
            {
                // If the owner was freed or left the tree, neither callback runs, but the finally
                // block still releases the copy and frees this node.
                if (!GodotObject.IsInstanceValid(_owner) || !_owner.IsInsideTree()) return;
                if (error.Length > 0) { _error?.Invoke(error); return; }
                if (path.Length > 0)
                    _selected?.Invoke(path, NativeFilePicker.DisplayName(name));
            }
            finally
            {
                if (path.Length > 0) _plugin.Call("releaseCopy", path);
                QueueFree();
            }
        });
        _plugin.Connect(CompletedSignal, _completed);

        // A false result means the picker did not start; once it does start, the outcome comes
        // later through the completed signal.
        var started = (_image ? _plugin.Call("openImage", _allowJpeg)
                              : _plugin.Call("openSong")).AsBool();
        if (!started)
        {
            _error?.Invoke(Loc.T("A file picker is already open or Android is not ready."));
            QueueFree();
        }
    }

    public override void _ExitTree()
    {
        _open = false;
        // The guard covers the missing-plugin path, where _plugin is still null and nothing was
        // connected.
        if (_plugin != null && _plugin.IsConnected(CompletedSignal, _completed))
            _plugin.Disconnect(CompletedSignal, _completed);
    }
}
