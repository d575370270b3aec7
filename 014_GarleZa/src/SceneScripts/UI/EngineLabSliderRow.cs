namespace GarleZa.SceneScripts.UI;

public partial class EngineLabSliderRow : GarleZa.UI.EngineLabSliderRow
{
}
