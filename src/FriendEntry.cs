/*
 * Drives one row of a friends list: it shows a friend's initials and username, stores their uid,
 * and forwards clicks to the friends list manager found by name at Start. Selecting a row asks the
 * manager to deselect all rows first, so only one stays highlighted.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class FriendEntry : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI playerInitials;
    [SerializeField] private TextMeshProUGUI playerUsername;
    [SerializeField] private Button selectFriendButton;
    [SerializeField] private Button challengeFriendButton;
    [SerializeField] private GameObject outlineObject;

    private string uid;

    private FriendsListManager friendsListManagerScript;

    private void Start()
    {
        friendsListManagerScript = GameObject.Find("Friends List Manager").GetComponent<FriendsListManager>();
        selectFriendButton.onClick.AddListener(SelectFriend);
        challengeFriendButton.onClick.AddListener(ChallengeFriendHelper);
    }

    public void SetPlayerInitials(string initials)
    {
        playerInitials.text = initials;
    }

    public void SetPlayerUsername(string username)
    {
        playerUsername.text = username;
    }

    public string GetPlayerUsername()
    {
        return playerUsername.text;
    }

    public void SetPlayerUID(string uid)
    {
        this.uid = uid;
    }

    public string GetUID()
    {
        return uid;
    }

    public void SelectFriend()
    {
        friendsListManagerScript.DeselectAllFriends();
        // The select button is hidden and the outline is shown while the row is selected, and
        // DeselectFriend reverses both.
        selectFriendButton.gameObject.SetActive(false);
        outlineObject.gameObject.SetActive(true);
    }

    public void DeselectFriend()
    {
        selectFriendButton.gameObject.SetActive(true);
        outlineObject.gameObject.SetActive(false);
    }

    public void ChallengeFriendHelper()
    {
        // The row's sibling index is passed as the friend's identity, so the row order under its
        // parent must match the manager's own order.
        friendsListManagerScript.ChallengeFriend(transform.GetSiblingIndex());
    }
}
