namespace GarleZa.SceneScripts.UI;

public partial class BodyStudioScene : GarleZa.UI.BodyStudioScene
{
}
