namespace GarleZa.SceneScripts.UI;

public partial class MissionStudioScene : GarleZa.UI.MissionStudioScene
{
}
