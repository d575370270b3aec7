namespace GarleZa.SceneScripts.UI;

public partial class FlightHudRail : GarleZa.UI.FlightHudRail
{
}
