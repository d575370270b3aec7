/*
 * Godot Control that hands its lifecycle callbacks and layout refresh to a LightingLabController,
 * built in _Ready with this scene passed in, and holds six editor-assigned textures.
 */
using Godot;

namespace GarleZa.UI
{
    public partial class LightingLabScene : Control
    {
        /// <summary>
        /// Set only in _Ready, so _Process and RefreshResponsiveLayout need _Ready to have run
        /// first.
        /// </summary>
        private LightingLabController _controller;

        [Export] public Texture2D AsteroidHeight { get; set; }
        [Export] public Texture2D AsteroidAlbedo { get; set; }
        [Export] public Texture2D AsteroidComposite { get; set; }
        [Export] public Texture2D PandoraAlbedo { get; set; }
        [Export] public Texture2D PandoraHeight { get; set; }
        [Export] public Texture2D PandoraBaked { get; set; }

        public override void _Ready()
        {
            AppTheme.SetMenuContext(false);
            _controller = new LightingLabController(this);
            _controller.Ready();
        }

        public override void _Process(double delta)
        {
            _controller.Process(delta);
        }

        public override void _ExitTree()
        {
            // The null check lets the node leave the tree even if _Ready never created the
            // controller.
            _controller?.ExitTree();
        }

        public void RefreshResponsiveLayout()
        {
            _controller.RefreshResponsiveLayout();
        }
    }
}
