namespace GarleZa.SceneScripts.UI;

public partial class MovingPartsTimeline : GarleZa.UI.MovingPartsTimeline
{
}
