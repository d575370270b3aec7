namespace GarleZa.SceneScripts.UI;

public partial class BuilderStatReadout : GarleZa.UI.BuilderStatReadout
{
}
