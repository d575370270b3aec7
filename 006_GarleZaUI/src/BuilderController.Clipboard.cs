namespace GarleZa.UI;

using Godot;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using Decal = GarleZa.Core.Rocket.Decal.Decal;

internal sealed partial class BuilderController
{
    // Duplicate the selection beside itself. Selected decals duplicate on their
    // own; a lone mirrored part duplicates together with its twin as a mirrored
    // pair; otherwise the selection, widened by its mirror counterparts, is
    // pasted as a copy.
    public bool DuplicateSelected()
    {
        // Any locked import in the craft blocks duplication, even when it is not selected.
        if (HasLockedImports)
        {
            RejectLockedImportEdit();
            return false;
        }
        if (_selectedDecalInstanceIds.Count > 0)
        {
            return DuplicateSelectedDecal();
        }
        if (_selectedInstanceIds.Count == 0)
        {
            return false;
        }
        // A lone mirrored part is copied as a pair, so the copy stays mirrored.
        if (_mirrorMode && _selectedInstanceIds.Count == 1 && _selectedInstanceId is not null)
        {
            GridPart original = FindByInstanceId(_selectedInstanceId);
            PartDef partDefinition = original is null ? null : PartCatalog.Resolve(original);
            if (original is not null && partDefinition is not null
                && TryFindMirrorCounterpart(original, partDefinition, out GridPart counterpart, out _, out _)
                && counterpart is not null)
            {
                return DuplicateMirroredPair(original, counterpart);
            }
        }
        // Twins of selected parts are pasted too, while the original selection is passed
        // separately as the source.
        HashSet<string> pasteIds = ExpandPartIdsWithMirrorCounterparts(_selectedInstanceIds);
        var selectedParts = new List<GridPart>(pasteIds.Count);
        foreach (GridPart part in _blueprint.Parts)
        {
            if (pasteIds.Contains(part.InstanceId))
            {
                selectedParts.Add(part);
            }
        }
        return PasteParts(selectedParts, picked: _selectedInstanceIds);
    }

    private bool DuplicateMirroredPair(GridPart primary, GridPart counterpart)
    {
        (long offsetX, long offsetY) = DuplicateOffset([primary]);
        // Ids come from a local copy of the counter. That copy, advanced past both clones, is
        // handed to CommitPartClones.
        int nextId = _instanceCounter;
        GridPart primaryClone = new(primary) { InstanceId = $"p{nextId++}", GridX = primary.GridX + offsetX, GridY = primary.GridY + offsetY };
        // The twin copy moves the opposite way in X so the pair stays reflected. An offset of
        // (3,2) sends the primary 3 right and its twin 3 left, both 2 down.
        GridPart counterpartClone = new(counterpart) { InstanceId = $"p{nextId++}", GridX = counterpart.GridX - offsetX, GridY = counterpart.GridY + offsetY };
        GridPart[] clones = [primaryClone, counterpartClone];
        var map = new Dictionary<string, string>
        {
            [primary.InstanceId] = primaryClone.InstanceId,
            [counterpart.InstanceId] = counterpartClone.InstanceId,
        };
        // Decals on either original are copied onto the matching clone through the id map.
        var decals = CopiedDecals(_blueprint.Decals, [primary, counterpart], clones, map);
        return CommitPartClones(clones, nextId, decals, primaryClone.InstanceId);
    }

    private bool DuplicateSelectedDecal()
    {
        return PasteDecals(SelectedDecals());
    }

    private List<Decal> SelectedDecals()
    {
        var chosen = new List<Decal>();
        foreach (Decal decal in _blueprint.Decals)
        {
            if (_selectedDecalInstanceIds.Contains(decal.InstanceId))
            {
                chosen.Add(decal);
            }
        }
        return chosen;
    }

    // Paste copies of the decals shifted right by half the widest decal's width
    // and down by a third of the tallest one's height, at least one cell each
    // way, so the copy doesn't stack exactly on the original.
    private bool PasteDecals(IReadOnlyList<Decal> sources)
    {
        if (sources.Count == 0)
        {
            return false;
        }
        // Starting at 1 keeps zero-size decals from producing a zero shift.
        long maxWidth = 1;
        long maxHeight = 1;
        foreach (Decal decal in sources)
        {
            maxWidth = System.Math.Max(maxWidth, decal.GridWidthCells);
            maxHeight = System.Math.Max(maxHeight, decal.GridHeightCells);
        }
        // This is half the width and a third of the height, both rounded up. Width 5 gives 3 and
        // height 4 gives 2; 1x1 decals shift one cell each way.
        return PasteDecalsShifted(sources, System.Math.Max(1L, (maxWidth + 1L) / 2L), System.Math.Max(1L, (maxHeight + 2L) / 3L));
    }
}
