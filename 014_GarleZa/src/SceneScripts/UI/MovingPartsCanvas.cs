namespace GarleZa.SceneScripts.UI;

public partial class MovingPartsCanvas : GarleZa.UI.MovingPartsCanvas
{
}
