using System;
using Godot;

namespace GarleZa.UI;

internal sealed partial class MissionStudioSceneController
{
    /// <summary>
    /// The state the event-group checks share: the studio, the check that throws on a failure,
    /// the event the picks edit and the last guidance outcome picker found.
    /// </summary>
    private sealed partial class EventSelectorObjectionContext
    {
        public MissionStudioSceneController Studio = null!;
        public Action<bool, string> require = null!;
        public string eventId = null!;
        public OptionButton? outcomePicker;

        /// <summary>The event the checks edit, found again by id since undo replaces the drafts.</summary>
        public DraftEvent DefaultEvent() => Studio._events.Find(candidate => candidate.Id == eventId)!;

        /// <summary>The first picker below root that offers an item with this label.</summary>
        private static T? Find<T>(Node root, string label) where T : OptionButton => FindOptionButtonWithItem(root, label) as T;
    }
}
