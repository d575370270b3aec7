/*
 * Holds the editable state of one part as public fields and auto-properties, with no methods and
 * only one computed property. Most text fields start as empty strings, while many reference-typed
 * fields start as null. Some collections are readonly references whose contents are changed in
 * place, while others can be swapped out whole.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.UI
{
    internal sealed class PartEditorState
    {
        public string Name = ""; public readonly HashSet<PartAbility> Abilities = new HashSet<PartAbility>(); public bool CustomFaces;
        /// <summary>
        /// All four faces start as Structural, and CustomFaces starts false.
        /// </summary>
        public FaceKind FaceTop=FaceKind.Structural, FaceBottom = FaceKind.Structural, FaceLeft = FaceKind.Structural, FaceRight = FaceKind.Structural;
        /// <summary>
        /// Each array has exactly four slots. FaceReach slots start at the enum's zero value, and
        /// the span strings start empty. The array references cannot be replaced, but their
        /// elements can.
        /// </summary>
        public readonly PartFaceReach[] FaceReach = new PartFaceReach[4]; public readonly string[] FaceSpanFrom = { "", "", "", "" }, FaceSpanTo = { "", "", "", "" };
        public FuelType FuelType; public string CustomFuel = ""; public string FuelTag = "";
        public FuelType RcsFuelType; public string RcsCustomFuel = ""; public string Description = "";
        public string BuilderCategory = "";
        public EngineAirBehaviour AirBehaviour;
        public EngineFuelFeed FuelFeed;
        public EngineAirFailure AirFailure;
        public LaserMode LaserMode;
        /// <summary>
        /// LaserDirection defaults to (0,1).
        /// </summary>
        public string LaserColor = ""; public Vec2D LaserDirection=new Vec2D(0,1);
        /// <summary>
        /// These three dictionaries use the default string comparer, so keys are matched
        /// case-sensitively.
        /// </summary>
        public readonly Dictionary<string, string> Values=new Dictionary<string, string>();
        public readonly Dictionary<string, double> LastValid=new Dictionary<string, double>();
        public readonly Dictionary<string, string> CommittedText=new Dictionary<string, string>();
        /// <summary>
        /// Unlike the readonly collections, Art and Styles can be reassigned to new instances.
        /// </summary>
        public Dictionary<string, string> Art=new Dictionary<string, string>();
        public List<PartTextureStyleRef> Styles=new List<PartTextureStyleRef>();
        public bool NoShutdown, RequiresCrew, RequiresBattery;
        public string ThrustCurveText="";
        public bool BaseArtReplaced; public string SkinTag;
        /// <summary>
        /// Being nullable, this has three states: null, true or false.
        /// </summary>
        public bool? GimbalOnByDefault;
        public bool OpenSeat;
        public bool SleeveStretch,SleeveOpen;
        public byte[] ShineOriginal { get; set; } public ShineSettings? Shine { get; set; }
        public LayeredArtRef LayeredArt; public bool MovingPartsMode { get; set; }
        public bool AutoTaper=true;
        public HashSet<string> LayeredBadFields=new HashSet<string>();
        public byte[] PendingSprite { get; set; } public bool SpriteCleared { get; set; }
        public bool HasSavedSprite { get; set; } public string InheritedArtId { get; set; }
        public readonly List<PartNozzleRow> Nozzles=new List<PartNozzleRow>();
        public readonly List<PartNozzleRow> EscapeNozzles=new List<PartNozzleRow>();
        public readonly List<PartVariantRow> Variants=new List<PartVariantRow>();
        /// <summary>
        /// -1 is below every valid list index, so it selects nothing in Variants.
        /// </summary>
        public int SelectedVariant=-1;
        /// <summary>
        /// This is evaluated on each read, so it always follows the current LayeredArt.
        /// </summary>
        public bool HasLayeredArt => LayeredArt!=null;
        public string AliasesText=""; public string ExtraTagsText="";
        public int? RenderLayer;
        /// <summary>
        /// The ordinal comparer makes role names case-sensitive, so "Crew" and "crew" are two
        /// entries.
        /// </summary>
        public readonly HashSet<string> Roles=new HashSet<string>(StringComparer.Ordinal);
        public string StartTintText="";
        /// <summary>
        /// These four ids have no initializer and start as null, not as empty strings.
        /// </summary>
        public string StartSkinId,StartBaseStyleId,StartMarkingStyleId,StartSurfaceStyleId;
        public JointKind JointKind;
        public string JointMin="",JointMax="";
        public bool IsSeparator;
        public bool ScalingOpen,VersionsOpen,StepsByHeight,StepKeepsHeight,UploadsOpen,NaturalObject,MoreArtOpen,PreviewOpen;
        public bool AdvancedOpen { get; set; }
        public int EditorScroll;
        public PartColliderSpec Collider;
        public Vec2D? Com;
        public Vec2D TemplateAnchorShift;
        public Vec2D PlumeAnchorShift;
        public string OpeningNote;
        /// <summary>
        /// Settings and Compound have no initializer, so they are null until assigned.
        /// </summary>
        public List<PartSettingDescriptor> Settings;
        public DeployableSpec Deploy;
        public List<CompoundPartChild> Compound;
        public bool AllowsPartOverlap;
        public RcsMountSide RcsMount;
        public bool HiddenFromBuilder;
        public bool FacesFromRcsMount;
        public HashSet<string> CompoundBadCells=new HashSet<string>();
        /// <summary>
        /// All six scaling laws default to Area.
        /// </summary>
        public PartScaleLaw MassLaw=PartScaleLaw.Area,CapacityLaw=PartScaleLaw.Area,TorqueLaw=PartScaleLaw.Area,PowerLaw=PartScaleLaw.Area,GenerationLaw=PartScaleLaw.Area,LiftLaw=PartScaleLaw.Area;
        /// <summary>
        /// TemplateAnchorScale defaults to (1,1).
        /// </summary>
        public Vec2D TemplateAnchorScale=new Vec2D(1,1);
    }
}
