namespace GarleZa.SceneScripts.UI;

public partial class EngineLabPlumeHandles : GarleZa.UI.EngineLabPlumeHandles
{
}
