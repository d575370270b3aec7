namespace GarleZa.SceneScripts.UI;

public partial class ScrollFriendlySlider : GarleZa.UI.ScrollFriendlySlider
{
}
