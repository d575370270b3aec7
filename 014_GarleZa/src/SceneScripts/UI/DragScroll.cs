namespace GarleZa.SceneScripts.UI;

public partial class DragScroll : GarleZa.UI.DragScroll
{
}
