namespace GarleZa.SceneScripts.UI;

public partial class MovingPartsEditor : GarleZa.UI.MovingPartsEditor
{
}
