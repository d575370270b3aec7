namespace GarleZa.SceneScripts.UI;

public partial class UiToggle : GarleZa.UI.UiToggle
{
}
