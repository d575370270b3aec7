namespace GarleZa.SceneScripts.UI;

public partial class ModsScreen : GarleZa.UI.ModsScreen
{
}
