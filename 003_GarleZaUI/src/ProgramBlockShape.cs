
/*
 * Lists the outline shapes a program block can take.
 */
namespace GarleZa.UI;

public enum ProgramBlockShape : byte {
	EventHat,
	Command,
	Flow,
	Terminal,
	DropTarget
}
