namespace GarleZa.SceneScripts.UI;

public partial class PlanetLabScene : GarleZa.UI.PlanetLabScene
{
}
