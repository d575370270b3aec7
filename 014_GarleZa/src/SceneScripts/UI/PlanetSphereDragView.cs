namespace GarleZa.SceneScripts.UI;

public partial class PlanetSphereDragView : GarleZa.UI.PlanetSphereDragView
{
}
