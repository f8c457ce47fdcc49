/*
 * Shows one history entry as three text labels: player name, actions and details.
 */
using TMPro;
using UnityEngine;

public class HistoryEntry : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI playerName;
    [SerializeField] private TextMeshProUGUI actions;
    [SerializeField] private TextMeshProUGUI details;

    public void SetPlayerName(string playerName)
    {
        this.playerName.text = playerName;
    }

    public void SetActions(string actions)
    {
        this.actions.text = actions;
    }

    public void SetDetails(string details)
    {
        this.details.text = details;
    }
}
