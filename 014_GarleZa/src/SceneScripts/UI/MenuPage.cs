namespace GarleZa.SceneScripts.UI;

public partial class MenuPage : GarleZa.UI.MenuPage
{
}
