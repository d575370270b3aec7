namespace GarleZa.SceneScripts.UI;

public partial class ColorSwatchButton : GarleZa.UI.ColorSwatchButton
{
}
