namespace GarleZa.SceneScripts.UI;

public partial class EngineLabScene : GarleZa.UI.EngineLabScene
{
}
