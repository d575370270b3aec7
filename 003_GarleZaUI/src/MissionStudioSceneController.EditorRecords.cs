/*
 * Holds the mission studio editor's nested records and helpers. They cover block selection roots,
 * expression slot keys, reporter bindings matched against expression paths, searchable menu rows,
 * and an editable draft of a program operation that loads from and builds back to
 * ProgramOperation. Development checks drive the landing block's inspector pickers and argument
 * slots, then confirm that undo restores the block and redo reapplies the edit. Recursive searches
 * walk a node tree to find option buttons by their item text.
 */
using Godot;
using GarleZa.Core.Missions;
using GarleZa.Core.Scripting;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace GarleZa.UI;
internal sealed partial class MissionStudioSceneController
{
	private readonly struct SelectedRoot
	{
		public SelectedRoot(DraftEvent evt, List<DraftBlock> container, DraftBlock block)
		{
			Event = evt;
			Container = container;
			Block = block;
		}

		public DraftEvent Event { get; }

		public List<DraftBlock> Container { get; }

		public DraftBlock Block { get; }
	}
	private readonly record struct ExpressionSlotKey
	{
		public ExpressionSlotKey(string OwnerId, bool IsEvent, MissionStudioSceneController.ExpressionField Field, int Index)
		{
			this.OwnerId = OwnerId;
			this.IsEvent = IsEvent;
			this.Field = Field;
			this.Index = Index;
		}

		public string OwnerId { get; init; }

		public bool IsEvent { get; init; }

		public MissionStudioSceneController.ExpressionField Field { get; init; }

		public int Index { get; init; }

		public void Deconstruct(out string OwnerId, out bool IsEvent, out MissionStudioSceneController.ExpressionField Field, out int Index)
		{
			OwnerId = this.OwnerId;
			IsEvent = this.IsEvent;
			Field = this.Field;
			Index = this.Index;
		}
	}
	/// <summary>
	/// CollapsedConversions lets a binding also cover deeper paths whose extra steps are all 0, so
	/// with Path [2,1] and one collapsed step, [2,1] and [2,1,0] match but [2,1,1] and [2] do not.
	/// </summary>
	private sealed record ReporterBinding(ProgramReporterSurface Surface, ExpressionSlotKey Slot, int[] Path, int CollapsedConversions = 0)
	{
		public bool Covers(ExpressionSlotKey key, IReadOnlyList<int> path)
		{
			// The key must match exactly, and the path may be no shorter than Path and at most
			// CollapsedConversions longer.
			if (Slot != key || path.Count < Path.Length || path.Count > Path.Length + CollapsedConversions)
				return false;
			for (var index = 0; index < path.Count; index++)
			{
				// Indices past the stored Path are compared against 0.
				var stored = index < Path.Length ? Path[index] : 0;
				if (path[index] != stored)
					return false;
			}
			return true;
		}
	}
	private sealed record SocketDrop(Control Socket, DraftBlock Block, bool LogsValue);
	/// <summary>
	/// Description is not searched, and an empty filter matches every row.
	/// </summary>
	private readonly record struct MenuRow(string Group, string Title, string Preview, System.Action Apply, string Description = null)
	{
		/// <summary>A row matches a search when its title, group or preview holds the text, in any case.</summary>
		public bool Matches(string filter) => filter.Length == 0
			|| Title.Contains(filter, System.StringComparison.OrdinalIgnoreCase)
			|| Group.Contains(filter, System.StringComparison.OrdinalIgnoreCase)
			|| Preview.Contains(filter, System.StringComparison.OrdinalIgnoreCase);
	}
	private sealed class DraftOperation
	{
		public string Name { get => Canvas.Label; set => Canvas.Label = value; }
		public List<ProgramParameter> Parameters { get; } = new();
		public List<ProgramVariable> Locals { get; } = new();
		public ProgramType? ReturnType { get; set; }
		/// <summary>
		/// The operation's blocks live on a DraftEvent flagged as an operation body, and Name reads
		/// and writes that canvas's label.
		/// </summary>
		public DraftEvent Canvas { get; private init; } =new(){ OperationBody = true };
		public int SlotCount => Parameters.Count + Locals.Count;
		/// <summary>
		/// Parameters are searched first; a miss there returns the name's index within Locals, or
		/// -1 when neither list holds it.
		/// </summary>
		public int SlotIndex(string name)
		{
			var parameter = Parameters.FindIndex(p=>p.Name==name);
			return parameter>=0?parameter:Locals.FindIndex(l=>l.Name==name);
		}
		public List<DraftBlock> Blocks => Canvas.Blocks;
		private DraftEvent[] _canvasEvents;
		/// <summary>
		/// The single-canvas array is built on first access and reused after that.
		/// </summary>
		public IReadOnlyList<DraftEvent> CanvasEvents => _canvasEvents ??= new[]{ Canvas };
		public static DraftOperation From(ProgramOperation source)
		{
			var draft=new DraftOperation{ Name=source.Name };
			draft.Canvas.Id="operation-"+source.Name;
			draft.Parameters.AddRange(source.Parameters);
			draft.Locals.AddRange(source.Locals);
			draft.ReturnType=source.ReturnType;
			foreach(var block in source.Blocks)
			{
				// The predicate tells DraftBlock.From whether a name is one of the source
				// operation's locals.
				bool local(string name)=>source.Locals.Any(l=>l.Name==name);
				draft.Blocks.Add(DraftBlock.From(block,local));
			}
			return draft;
		}
		public DraftOperation Clone()
		{
			// The cloned canvas carries the blocks and label, so Name and Blocks come with it;
			// parameters and locals go into new lists holding the same entries.
			var clone=new DraftOperation{ Canvas=Canvas.Clone() };
			clone.Parameters.AddRange(Parameters);
			clone.Locals.AddRange(Locals);
			clone.ReturnType=ReturnType;
			return clone;
		}
		public ProgramOperation Build()
		{
			// Each draft block is built in order into a fixed array of the same length.
			var blocks=new ProgramBlock[Blocks.Count];
			for(var i=0;i<Blocks.Count;i++)
				blocks[i]=Blocks[i].Build();
			return new ProgramOperation(Name,Parameters,blocks,Locals,ReturnType);
		}
	}
	private readonly partial record struct DraftProblem(string Message, string BlockId, DraftEvent Canvas);
	private struct LandingEditorAssertions
	{
		public System.Action<bool,string> require;
	}
	private string LandingChoiceSignature(ref LandingEditorAssertions A)
{
var landing=FindAnyBlock("landing");
// Joining the four guidance fields with '|' gives a string that changes when any one of the
// choices changes.
return $"{landing.GuidanceLandingSite}|{landing.GuidanceLandingBodyId}|{landing.GuidanceLandingStructureId}|{landing.GuidanceLandingAutoLegs}";
}

/// <summary>
/// When text is given, the picker item with exactly that text is used and index is ignored; if
/// several items match, the last one wins.
/// </summary>
void CheckLandingPicker(string first,int index,[Optional, DefaultParameterValue(null)] string text,ref LandingEditorAssertions A)
{
DevSelectBlock("landing");
var before=LandingChoiceSignature(ref A);
// The inspector is built into a throwaway container only to reach the picker, and the container is
// freed once the selection signal has run.
var landingSection=new VBoxContainer();BuildInspectorInto(landingSection);
var option=FindPickerStartingWith(landingSection,first)??throw new InvalidOperationException("Missing landing picker "+first);
if(text!=null)
{
index=-1;
for(var i=0;i<option.ItemCount;i++)if(option.GetItemText(i)==text)index=i;
A.require(index>=0,"landing body found");
}
A.require(option.ItemCount>index,"landing picker has selection");
option.EmitSignal(OptionButton.SignalName.ItemSelected,index);
landingSection.Free();
var after=LandingChoiceSignature(ref A);
// Undo must bring back the earlier signature and redo the edited one, so the choice goes through
// the editor's history.
A.require(after!=before,"landing choice changes program");
Undo();A.require(LandingChoiceSignature(ref A)==before,"landing choice undo");
Redo();A.require(LandingChoiceSignature(ref A)==after,"landing choice redo");
}

void CheckLandingExpression(int slot,ProgramExpression expression,ref LandingEditorAssertions A)
{
var landing=FindAnyBlock("landing");
var key=new ExpressionSlotKey(landing.Id,false,ExpressionField.Argument,slot);
// The slot's expected type must equal the expression's type before the edit is tried.
A.require(SlotExpectedType(key,landing)==expression.Type,"landing expression unit");
FocusExpressionSlot(key);
var signature=DraftSignature(false);
// An empty path commits the expression at the root of the focused slot.
A.require(CommitExpression(expression,Array.Empty<int>(),"landing edit failed"),"landing expression edit");
var editedSignature=DraftSignature(false);
Undo();A.require(DraftSignature(false)==signature,"landing expression undo");
Redo();A.require(DraftSignature(false)==editedSignature,"landing expression redo");
}
	/// <summary>
	/// Throws when no option button in the tree has an item with exactly this text.
	/// </summary>
	internal static void SelectSensorChoice(Node root,string text)
	{
		ByText choices=new(text);
		OptionButton choice=FindOptionWithItem(root,choices)??throw new InvalidOperationException("Missing sensor choice "+choices.Text);
		// The ItemSelected signal is emitted by hand because Select alone does not raise it.
		for(int index=0;index<choice.ItemCount;index++)if(choice.GetItemText(index)==choices.Text){choice.Select(index);choice.EmitSignal(OptionButton.SignalName.ItemSelected,index);return;}
	}
	private readonly record struct ByText(string Text);
	/// <summary>
	/// Depth-first search that checks the node itself before its children and returns the first
	/// option button holding the text.
	/// </summary>
	private static OptionButton FindOptionWithItem(Node node,ByText choices)
	{
		if(node is OptionButton menu)for(int index=0;index<menu.ItemCount;index++)if(menu.GetItemText(index)==choices.Text)return menu;
		foreach(Node child in node.GetChildren())
		{
			var result=FindOptionWithItem(child,choices);
			if(result!=null)return result;
		}
		return null;
	}
	internal static OptionButton FindTargetKindOption(Node node)
	{
		// Matches only an option button whose two items are exactly "Body" and "Target craft", in
		// that order.
		if(node is OptionButton option&&option.ItemCount==2&&option.GetItemText(0)=="Body"&&option.GetItemText(1)=="Target craft")return option;
		foreach(Node child in node.GetChildren())
		{
			var result=FindTargetKindOption(child);
			if(result!=null)return result;
		}
		return null;
	}
	private string BlueprintName()=>_blueprint.Name;
	/// <summary>
	/// Shows the localized not-saved notice in red through the validation display.
	/// </summary>
	private void MarkNotSaved()=>SetValidation(Loc.T("NOT SAVED"),AppTheme.Red);
}
