using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// The student's list of classmates or schoolmates to challenge, one FriendEntry row each.
/// </summary>
public class FriendsListManager : MonoBehaviour
{
    [SerializeField] private GameObject friendEntryPrefab;
    [SerializeField] private Transform friendsListContent;

    [Header("Challenge")]
    [SerializeField] private GameObject wildCardSelectionPanel;
    [SerializeField] private GameObject inviteButton;
    [SerializeField] private GameObject playBOTButton;
    [SerializeField] private TextMeshProUGUI opponentPlayerName;
    [SerializeField] private MainMenuManager mainMenuManagerScript;

    public bool isFriendListLoaded = false;
    private List<FriendInfo> friends = new List<FriendInfo>();

    public void LoadFriendList(FriendsListMessage friendsList)
    {
        ClearFriendsList();
        foreach (FriendInfo friend in friendsList.list)
        {
            FriendEntry entry = Instantiate(friendEntryPrefab, friendsListContent).GetComponent<FriendEntry>();
            entry.SetPlayerInitials(GetInitials(friend.name));
            entry.SetPlayerUsername(friend.name);
            entry.SetPlayerUID(friend.uid);
            friends.Add(friend);
        }
        isFriendListLoaded = true;
    }

    public void ClearFriendsList()
    {
        friends.Clear();
        for (int i = friendsListContent.childCount - 1; i >= 0; i--)
        {
            Transform entry = friendsListContent.GetChild(i);
            // Taken out of the list at once, as the rows' sibling indices must match the new list
            entry.SetParent(null);
            Destroy(entry.gameObject);
        }
    }

    public void DeselectAllFriends()
    {
        foreach (Transform entry in friendsListContent)
        {
            entry.GetComponent<FriendEntry>().DeselectFriend();
        }
    }

    public void ChallengeFriend(int index)
    {
        ServerCommunication.opponentID = friends[index].uid;
        ServerCommunication.opponentName = friends[index].name;
        opponentPlayerName.text = friends[index].name;

        // The panel opens in its plain state, whatever an earlier use (bot, solitaire, an invitation
        // received) left on it: the invite button is the only way on from a challenge.
        mainMenuManagerScript.ResetWildCardSelectionPanel();
        wildCardSelectionPanel.SetActive(true);
        inviteButton.SetActive(true);
        playBOTButton.SetActive(false);
    }

    private string GetInitials(string name)
    {
        string initials = "";
        foreach (string word in name.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
        {
            initials += char.ToUpper(word[0]);
        }
        return initials;
    }
}
