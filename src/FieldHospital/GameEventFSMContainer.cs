/*
 * Singleton asset that loads every asset under the Resources folder "Events" once, then looks
 * events up by chapter or by name. Both lookups scan the whole array in a straight line.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;

namespace FieldHospital {
[CreateAssetMenu(fileName = "GameEventFSMContainer", menuName = "Singleton/GameEventFSMContainer")]
public class GameEventFSMContainer : ScriptableSingleton<GameEventFSMContainer> {

    private GameEventFSMObject[] _allEvents;

    protected override void Initialize() {
        base.Initialize();

        var res = Resources.LoadAll("Events");
        _allEvents = new GameEventFSMObject[res.Length];
        for (int i = 0; i < res.Length; i++) {
            // Assets that are not GameEventFSMObject become null here through the as cast.
            _allEvents[i] = res[i] as GameEventFSMObject;
        }
    }

    /// <summary>
    /// Appends to the caller's list without clearing it first.
    /// </summary>
    public static void GetAllEventsForChapter(string chapter, ref List<GameEventFSMObject> events) {
        GameEventFSMObject[] allEvents = Instance._allEvents;
        foreach (GameEventFSMObject eventFsmObject in allEvents) {
            if (eventFsmObject.IsChapterCompatible(chapter)) {
                events.Add(eventFsmObject);
            }
        }
    }

    public static GameEventFSMObject FindEvent(string name) {
        GameEventFSMObject[] allEvents = Instance._allEvents;
        foreach (GameEventFSMObject eventFsmObject in allEvents) {
            // Compares the Unity asset name and returns the first match, or null if there is none.
            if (eventFsmObject.name == name) {
                return eventFsmObject;
            }
        }
        return null;
    }

}
}
