namespace GarleZa.SceneScripts.UI;

public partial class ProgramCanvas : GarleZa.UI.ProgramCanvas
{
}
