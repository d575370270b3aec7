using UiColor = global::GarleZa.Foundation.UiColor;

namespace GarleZa.UI;

public enum ProgramBlockShape : byte {
	EventHat,
	Command,
	Flow,
	Terminal,
	DropTarget
}
