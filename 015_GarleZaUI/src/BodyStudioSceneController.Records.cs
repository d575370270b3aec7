using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Mods;
using Godot;

namespace GarleZa.UI;

/// <summary>The body studio: one planet scene and everything that happens in it.</summary>
internal sealed partial class BodyStudioSceneController
{
    /// <summary>The plume element a gesture points at, or <see cref="None"/>.</summary>
    private readonly partial record struct PlumeSelection
    {
        /// <summary>
        /// An index of minus one matches no element, and the false flag marks this as the empty
        /// selection.
        /// </summary>
        public static readonly PlumeSelection None = new PlumeSelection(false, -1);
    }

    /// <summary>A drag on one plume.</summary>
    private sealed class PlumeGesture
    {
        /// <summary>
        /// Set to None explicitly instead of relying on the struct's default value.
        /// </summary>
        public PlumeSelection Item = PlumeSelection.None;
        public Vector2 Start;
        public Vector2 Last;
        public PlumeArcEnd End;
        public bool Dragging;
        public double StartPointer;
        public PlumeSpec OriginalPlume;
        public PlumeScatter OriginalGroup;
        public string Before;
        /// <summary>The pointer fell outside the disc, so whatever lies behind it gets it.</summary>
        public bool PassThrough;
        /// <summary>The element was already selected when the gesture began.</summary>
        public bool WasSelected;
        /// <summary>Which finger owns the gesture, or minus one for the mouse.</summary>
        public int Touch = -1;
    }

    /// <summary>
    /// One input, its engineering unit, how to read its live value, and where to say
    /// so. <paramref name="Unit"/> asks the point rather than holding the unit, because
    /// one column carries a plume's reach in kilometres and its puffs in metres.
    /// </summary>
    private readonly record struct PlumeFieldBinding(LineEdit Edit,
        System.Func<MeasureUnit?> Unit, BodyFieldKind Kind,
        System.Func<double> Live, Godot.Label Hint, System.Func<string> HintText,
        string ErrorKey);

    /// <summary>One star-look slider: its widget key, label, range upper bound, and what it derives from.</summary>
    private readonly record struct StarSlider(string Key, string Label, double Max,
        System.Func<GarleZa.Core.Galaxy.StarLook, double> Derived);

    /// <summary>One kind of landform the library offers: its shape, its presentation, how often it repeats and how tall it stands.</summary>
    private sealed record LandformInfo(TerrainLayerShape Shape, string Name, string Summary, string DetailLabel, int Repetitions, double HeightFraction);

    /// <summary>One kind of terrain the library offers: its shape, its presentation, and what a layer of it is worth.</summary>
    private sealed record FeatureInfo(TerrainFeatureShape Shape, string Name, string Summary, string Icon, double HeightPerWidth);

    /// <summary>
    /// The pictures and art maps one body reads from its mod, gathered in one load.
    /// </summary>
    private sealed class OpeningPictures
    {
        public string ModId = "";
        public bool LabChanged;
        public readonly List<(ArtMapSlot Slot, string Key)> ArtReads = new List<(ArtMapSlot Slot, string Key)>();
        public readonly List<byte[]> ArtBytes = new List<byte[]>();
        public string PictureKey, CloseKey;
        public byte[] Picture, Close;
        public Image PictureImage, CloseImage;
        public byte[] CloudMap;
        public CloudMapSeamReport? CloudSeam;

        public void Load(ModStore store)
        {
            // A null key skips the read and leaves these bytes null, while the decode below still
            // runs on them.
            if (PictureKey != null) Picture = store.ReadBodySprite(ModId, PictureKey);
            if (CloseKey != null) Close = store.ReadBodyClosePicture(ModId, CloseKey);
            PictureImage = DecodePictureImage(Picture);
            CloseImage = DecodePictureImage(Close);

            // ArtBytes gains one entry per read, in the order of ArtReads, so the same index pairs
            // a slot with its bytes.
            foreach (var (slot, key) in ArtReads)
            {
                var bytes = store.ReadBodyArt(ModId, key, slot.File);
                ArtBytes.Add(bytes);
                // If several reads name the cloud map, the last one read is the one kept here and
                // checked for seams below.
                if (slot.File == BodyArtFile.CloudMap) CloudMap = bytes;
            }
            // This runs after the loop, so it sees only the final cloud map, or null when no read
            // named one.
            CloudSeam = SeamOf(CloudMap);
        }
    }

    /// <summary>
    /// What one preview build is asked to show.
    /// </summary>
    private sealed partial record PreviewBuildRequest(BodyDef Candidate, bool PreviewingLastGood, string Signature, string ContentKey);
}
