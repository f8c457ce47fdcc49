using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The move history: one row per turn with the player's name, the actions and their details.
/// </summary>
public class HistoryManager : MonoBehaviour
{
    [SerializeField] private GameObject historyEntryPrefab;
    [SerializeField] private Transform historyContent;

    public void AddNewEntry(string playerName, List<string> actions, List<List<string>> details)
    {
        HistoryEntry entry = Instantiate(historyEntryPrefab, historyContent).GetComponent<HistoryEntry>();
        entry.SetPlayerName(playerName);
        entry.SetActions(string.Join("\n", actions));

        List<string> detailLines = new List<string>();
        foreach (List<string> parts in details)
        {
            detailLines.Add(string.Concat(parts));
        }
        entry.SetDetails(string.Join("\n", detailLines));
    }
}
