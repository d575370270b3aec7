namespace GarleZa.SceneScripts.UI;

public partial class BuilderScene : GarleZa.UI.BuilderScene
{
}
