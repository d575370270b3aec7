using GarleZa.Core.Sim;

namespace GarleZa.UI;

/// <summary>One-shot handoff of a script mission between the mission studio and Mission Lab; each slot is cleared when it is consumed.</summary>
public static class MissionLabHandoff
{
	public static ScriptMissionDef EditMission;
	public static ScriptMissionDef ReturnToStudioMission;
	/// <summary>The scene to return to after editing.</summary>
	public static string ReturnScene = "res://scenes/main_menu.tscn";
	/// <summary>
	/// Reading clears the slot, so a second read returns null.
	/// </summary>
	public static ScriptMissionDef ConsumeEditMission()
	{
		ScriptMissionDef mission = EditMission;
		EditMission = null;
		return mission;
	}

	public static ScriptMissionDef ConsumeReturnMission()
	{
		ScriptMissionDef mission = ReturnToStudioMission;
		ReturnToStudioMission = null;
		return mission;
	}
}
