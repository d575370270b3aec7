/*
 * Runs a headless check on how a structure visual places itself over a body. It builds a visual
 * for a test body and checks three things: its local position ignores world scale, it follows a
 * shifted target, and it moves when a crater is carved at its angle. It then builds a catalog
 * crawler pad on Earth. There it checks the sprite's texture size and scale, and checks that the
 * first opaque row is the declared deck height. Each failure throws InvalidOperationException;
 * success prints a pass marker and returns true.
 */
namespace GarleZa.Dev
{
    using System;
    using Godot;
    using GarleZa.Core.Bodies;
    using GarleZa.Core.Bodies.Structures;
    using GarleZa.Core.Maths;
    using GarleZa.Engine.Structures;

    public partial class StructureTransformSmoke : Node
    {
        public bool Check()
        {
            // Returns false without building anything unless the display server is headless and
            // RF_DATA_ROOT is set.
            if (DisplayServer.GetName() != "headless" || string.IsNullOrEmpty(OS.GetEnvironment("RF_DATA_ROOT"))) return false;
            var world = new Node2D();
            AddChild(world);
            var visual = new StructureVisual();
            world.AddChild(visual);
            var body = new CelestialBody("test", "Test", 6371000, 1, 1000000000);
            var structure = new StructureDef { Id = "test", Name = "Test", BodyId = body.Id, Angle = -Math.PI / 2 };
            var anchor = new Vec2D(100000000000, -100000000000);
            var target = anchor + new Vec2D(20, -body.Radius - 100);
            visual.Build(structure, body, anchor, target);
            var position = visual.Position;
            // The zoom list ends back at 1. At each zoom the local Position must stay equal to the
            // first build's. GlobalPosition must equal that position times the zoom, so at .01 a
            // local (200, 50) must read (2, 0.5) within 1e-4. A second refresh with unchanged
            // inputs must not move it.
            foreach (var zoom in new[] { 1f, .01f, .0001f, 1f })
            {
                world.Scale = new Vector2(zoom, zoom);
                visual.RefreshTransform(anchor, target);
                if (visual.Position != position || (visual.GlobalPosition - position * zoom).Length() > .0001f)
                    throw new InvalidOperationException("Structure escaped the world zoom transform");
                visual.RefreshTransform(anchor, target);
                if (visual.Position != position) throw new InvalidOperationException("Unchanged transform drifted");
            }
            target += new Vec2D(7, 3);
            visual.RefreshTransform(anchor, target);
            // Moving the target by (7, 3) must shift the visual by (-7, -3), so (200, 50) becomes
            // (193, 47).
            if ((visual.Position - (position - new Vector2(7, 3))).Length() > .0001f)
                throw new InvalidOperationException("Structure did not follow floating origin");
            var originMove = visual.Position;
            // The crater sits at the structure's own angle, so the refreshed position must move at
            // least one unit.
            body.CarveCrater(new Crater(structure.Angle, .01, 10));
            visual.RefreshTransform(anchor, target);
            if ((visual.Position - originMove).Length() < 1f)
                throw new InvalidOperationException("Structure anchor ignored terrain changes");
            CheckCrawler(world);
            GD.Print("STRUCTURE_TRANSFORM_PASS");
            world.QueueFree();
            return true;
        }

        private static void CheckCrawler(Node2D world)
        {
            var structure = Mods.Catalogs.Structures.ById("michigan_crawler_pad");
            if (structure.PresetId != "crawler_pad")
                throw new InvalidOperationException("Michigan's crawler annex did not resolve its preset");
            var earth = SolarSystem.Standard().Earth;
            var target = new Vec2D(Math.Cos(structure.Angle), Math.Sin(structure.Angle)) * earth.SurfaceRadiusAt(structure.Angle);
            var visual = new StructureVisual();
            world.AddChild(visual);
            visual.Build(structure, earth, Vec2D.Zero, target);
            Sprite2D sprite = null;
            // If several Sprite2D children exist, the last one is checked.
            foreach (Node child in visual.GetChildren()) if (child is Sprite2D found) sprite = found;
            // The expected scale is .0625 / 2 = 0.03125 on both axes.
            if (sprite?.Texture == null || sprite.Texture.GetWidth() != 3072 ||
                sprite.Texture.GetHeight() != 896 || (sprite.Scale - new Vector2(.0625f / 2, .0625f / 2)).Length() > 1e-6f)
                throw new InvalidOperationException("Crawler sprite did not load at its authored density");
            using var image = sprite.Texture.GetImage();
            image.ClearMipmaps();
            if (image.IsCompressed() && image.Decompress() != Error.Ok)
                throw new InvalidOperationException("Crawler import could not be decoded for the deck check");
            int deckRow = 0;
            while (deckRow < image.GetHeight() && image.GetPixel(image.GetWidth() / 2, deckRow).A < .5f) deckRow++;
            // Maps that pixel row into the visual's space through the sprite position, offset and
            // scale. The result must lie within .04 of minus DeckHeightMetres.
            var worldDeck = sprite.Position.Y + (sprite.Offset.Y + deckRow) * sprite.Scale.Y;
            if (Math.Abs(worldDeck + structure.DeckHeightMetres) > .04)
                throw new InvalidOperationException("Painted crawler deck differs from its contact plane");
            GD.Print($"STRUCTURE_CRAWLER_PASS pixels=3072x896 deckRow={deckRow} deckY={worldDeck:F4}");
        }
    }
}
