/*
 * Runs the main menu. It opens and closes the panels for single-player against a bot, solitaire,
 * random matchmaking, hosting or joining a game by numeric code, classmate invitations, resuming a
 * game and account actions. The shared state is the five wildcard toggles and the two scoring
 * toggles. They are filled from DataHandler preferences in Start, from the server's last-played
 * record (LoadLastSavedLevel, then DisplaySavedLevel) or from an incoming invitation. They are
 * read back whenever a payload goes to serverCommunicationScript.SendMessageToServer. Public
 * methods are called by UI events or by server replies such as DisplayInvitation,
 * UpdateHostGameWaitingPanelMessage and InvitationDeclined. Start defers the server lookup, the
 * multiplayer layout and the last-played-levels request by one second through Invoke.
 */
using System.Collections;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System.Net.Http;
using System.Text;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// Panels are switched only with SetActive, so several can be open at once; HidePopupPanels is the
/// one method that closes most of them together.
/// </summary>
public class MainMenuManager : MonoBehaviour
{
    /// <summary>
    /// Index order is fixed throughout: 0 subtraction, 1 multiplication and division, 2 simple
    /// fraction, 3 complex fraction, 4 indices. Every save, load, payload and texture swap uses
    /// these hard-coded indexes, so the array needs at least five entries in this order.
    /// </summary>
    [SerializeField] private UnityEngine.UI.Toggle[] wildcardsToggles = new UnityEngine.UI.Toggle[5];
    /// <summary>
    /// Index 0 is the most-cards condition and index 1 is points. For matchmaking, hosting,
    /// invitations and bot games, the selected toggle's GameObject name is sent as the
    /// victoryConditions string, so renaming these objects changes what the server receives.
    /// </summary>
    [SerializeField] private UnityEngine.UI.Toggle[] scoringToggles = new UnityEngine.UI.Toggle[2];
    [SerializeField] private Toggle additionToggle;
    [SerializeField] private ToggleGroup victoryConditionsToggleGroup;
    /// <summary>
    /// ChangeCheckboxImages reads indexes 0 to 5: 0 for the addition toggle and 1 to 5 for the five
    /// wildcard toggles, so at least six textures are required.
    /// </summary>
    [SerializeField] private Texture[] levelCheckboxTextures;
    /// <summary>
    /// Same layout as levelCheckboxTextures: six entries, 0 for addition and 1 to 5 for the
    /// wildcard toggles, used when the toggles mean card types rather than levels.
    /// </summary>
    [SerializeField] private Texture[] wildcardCheckboxTextures;
    
    [Space(10)]
    [SerializeField] private GameObject multiplayerModeSelectionPanel;
    [SerializeField] private GameObject levelSelectionPanel;
    [SerializeField] private GameObject searchingMatchPanel;
    [Header("Account Area")]
    [SerializeField] private GameObject accountButton;
    [SerializeField] private GameObject userAccountPanel;
    [SerializeField] private GameObject cancelSubscriptionButton;
    [SerializeField] private GameObject cancelSubscriptionConfirmationPrompt;
    [SerializeField] private GameObject deleteAccountButton;
    [SerializeField] private GameObject deleteAccountConfirmationPrompt;
    [SerializeField] private TextMeshProUGUI userAccountName;
    [SerializeField] private TextMeshProUGUI userAccountEmail;
    [SerializeField] private TextMeshProUGUI subscriptionStatus;
    [SerializeField] private TextMeshProUGUI subscriptionExpiryDate;
    [Header("Hamburger Panel")]
    [SerializeField] private GameObject hamburgerMenuPanel;
    [SerializeField] private TextMeshProUGUI userDisplayName;
    [Header("Multiplayer options")]
    [SerializeField] private GameObject getMatchedPanel;
    [SerializeField] private GameObject panelSeparator;
    [SerializeField] private GameObject playFriendPanel;
    [Header("Multiplayer selection panel")]
    [SerializeField] private Button classmatesButton;
    [SerializeField] private Button schoolmatesButton;
    [Header("Wild Card Selection Panel")]
    [SerializeField] private GameObject wildCardSelectionPanel;
    [SerializeField] private GameObject inviteButton;              
    [SerializeField] private GameObject acceptInvitationButton;
    [SerializeField] private GameObject declineInvitationButton;
    [SerializeField] private GameObject wildCardSelectionBackButton;
    [SerializeField] private GameObject playBOTButton;
    [SerializeField] private GameObject playSolitaireButton;
    [SerializeField] private GameObject publicInviterArea;
    [SerializeField] private GameObject studentInviterArea;
    [SerializeField] private GameObject invitationSettingsPanel;
    [SerializeField] private GameObject joinGameCodeArea;
    [SerializeField] private TextMeshProUGUI opponentPlayerName;
    [SerializeField] private TextMeshProUGUI headerMessage;
    [SerializeField] private TextMeshProUGUI cardsToIncludeHeader;
    [SerializeField] private TMP_InputField gameCodeInput;
    [SerializeField] private UnityEngine.UI.Toggle randomGameToggle;
    [SerializeField] private GameObject playRandomButton;
    [SerializeField] private GameObject playHostedButton;
    [Header("Waiting Response Panel")]
    [SerializeField] private GameObject waitingResponsePanel;
    [SerializeField] private GameObject cancelWaitingResponseInvite;
    [SerializeField] private GameObject cancelWaitingResponseBot;
    [SerializeField] private GameObject cancelWaitingResponseResume;
    [Header("Waiting Response Panels")]
    [SerializeField] private GameObject hostGameWaitingPanel;
    [SerializeField] private GameObject randomGameWaitingPanel;
    [SerializeField] private GameObject joinGameWaitingPanel;
    [SerializeField] private GameObject joinGameWithCodeErrorPanel;
    [SerializeField] private GameObject waitingForOpponentPanel;
    [Header("Game mode Buttons")]
    [SerializeField] private Button singlePlayerButton;
    [SerializeField] private Button multiplayerButton;
    [Header("Error Panel")]
    [SerializeField] private GameObject errorPanel;
    [SerializeField] private TextMeshProUGUI errorMessage;
    [SerializeField] private GameObject updateVersionPanel;
    [Header("Resume Panel")]
    [SerializeField] private GameObject resumeGamePanel;
    [SerializeField] private GameObject confirmCancelResumeGamePanel;
    [Space(20)]
    [Space(10)]
    [SerializeField] private GameObject logoutPanel;
    /// <summary>
    /// Whatever the Inspector assigns here is replaced one second after Start, when
    /// GetServerHandler looks the component up by object name.
    /// </summary>
    [SerializeField] private ServerCommunication serverCommunicationScript;
    [SerializeField] private CameraTransitionManager cameraTransitionManagerScript;
    [SerializeField] private FriendsListManager friendsListManagerScript;

    /// <summary>
    /// Set by SelectLevel and read only by SearchMatch, which turns level n into the first n-1
    /// wildcards being enabled.
    /// </summary>
    public int selectedLevel;
    /// <summary>
    /// Zero means no hosted game code yet. It is set when the server reports a code and sent back
    /// when hosting is cancelled.
    /// </summary>
    public uint gameCode;
    /// <summary>
    /// Passed to SceneController.LoadSelectedScene by PlayGame. HidePopupPanels sets it to null.
    /// </summary>
    private string selectedScene;
    /// <summary>
    /// Remembers whether the last friends fetch was for schoolmates, so PlayerUnavailable can
    /// refresh the same list.
    /// </summary>
    private bool isSchoolmates;

    /// <summary>
    /// True only after a non-student opens the multiplayer panel. It gates the per-frame texture
    /// swap in Update and the cumulative level behaviour of the wildcard toggles.
    /// </summary>
    private bool isMultiplayerSelected;

    //use the player preferences to set the toggles at the start of the game.
    void Start()
    {
        // Only the subtraction key is tested; when it exists, all seven keys that SaveConfig
        // writes are read back, so the two methods must keep the same key names.
        if (PlayerPrefs.HasKey("subtraction"))
        {
            wildcardsToggles[0].isOn = DataHandler.GetData("subtraction");
            wildcardsToggles[1].isOn = DataHandler.GetData("multiplicationAndDivision");
            wildcardsToggles[2].isOn = DataHandler.GetData("simpleFraction");
            wildcardsToggles[3].isOn = DataHandler.GetData("complexFraction");
            wildcardsToggles[4].isOn = DataHandler.GetData("indices");
            scoringToggles[0].isOn = DataHandler.GetData("mostCards");
            scoringToggles[1].isOn = DataHandler.GetData("points");
        }

        // Invoke looks methods up by name string, so renaming GetServerHandler,
        // SetupMultiplayerOptions or GetLastSavedLevels requires changing these strings too. The
        // one-second delay gives the communication object time to exist before it is used.
        Invoke("GetServerHandler", 1);
        Invoke("SetupMultiplayerOptions", 1);
        Invoke("GetLastSavedLevels", 1);
        // Clearing the checksum and opponent data here means a menu reached after a game starts
        // with no leftover opponent.
        ServerCommunication.checksum = "";
        ServerCommunication.opponentID = "";
        ServerCommunication.opponentName = "";

        userDisplayName.text = "User Name: \n" + ServerCommunication.playerName;
        userAccountName.text = ServerCommunication.playerName;
        userAccountEmail.text = ServerCommunication.playerEmail;
        // lockMultiplayer can disable the button here, and GetServerHandler can disable it again
        // later if the version is not valid.
        multiplayerButton.interactable = !ServerCommunication.lockMultiplayer;
        accountButton.SetActive(!ServerCommunication.isStudent);
        gameCode = 0;

        // Each listener must know which toggle it belongs to, so OnWildcardToggleValueChanged can
        // cascade up or down from that index.
        for (int i = 0; i < wildcardsToggles.Length; i++)
        {
            // A C# for loop shares one variable across iterations, so capturing i directly would
            // give every listener the value 5 after the loop. The per-iteration copy gives toggle
            // 2 the index 2.
            var toggleIndex = i; 
            wildcardsToggles[i].onValueChanged.AddListener((isSelected) => OnWildcardToggleValueChanged(toggleIndex, isSelected));
        }
    }

    private void Update()
    {
        // Every frame in non-student multiplayer, the checkbox art follows the random-game toggle:
        // on shows level textures, off shows wildcard textures.
        if (!ServerCommunication.isStudent && isMultiplayerSelected)
        {
            ChangeCheckboxImages(randomGameToggle.isOn);
        }
    }
    /// <summary>
    /// Students see only the play-with-friend panel and everyone else sees only the get-matched
    /// panel; the separator is hidden in both cases.
    /// </summary>
    void SetupMultiplayerOptions()
    {
        if (ServerCommunication.isStudent)
        {
            getMatchedPanel.SetActive(false);
            panelSeparator.SetActive(false);
        }
        else
        {
            panelSeparator.SetActive(false);
            playFriendPanel.SetActive(false);
        }
    }

    private void GetLastSavedLevels()
    {
        serverCommunicationScript.SendMessageToServer("getLastPlayedLevels", null);
    }

    //After the player logs in gets the serverCommunication component
    private void GetServerHandler()
    {
        // GameObject.Find needs the exact object name. If no such object exists, it returns null
        // and the GetComponent call throws a NullReferenceException.
        serverCommunicationScript = GameObject.Find("Server Communication Manager").GetComponent<ServerCommunication>();

        // With an invalid version, both play buttons are disabled and the update panel is shown,
        // which blocks every game mode from this menu.
        if (!ServerCommunication.hasValidVersion)
        {
            singlePlayerButton.interactable = false;
            multiplayerButton.interactable = false;

            updateVersionPanel.SetActive(true);
        }
    }

    #region Search opponent
    /// <summary>
    /// Toggles are reset to their defaults first, so each visit starts with no wildcards and the
    /// most-cards condition. Students get the friend-based mode selection with a cleared friends
    /// list. Others get the wildcard panel set up for random or hosted games.
    /// </summary>
    public void ShowMutiplayerModePanel()
    {
        selectedScene = "Multiplayer";
        ResetToggles();

        if (ServerCommunication.isStudent)
        {
            friendsListManagerScript.ClearFriendsList();
            multiplayerModeSelectionPanel.SetActive(true);
            publicInviterArea.SetActive(false);
            studentInviterArea.SetActive(true);
        }
        else
        {
            isMultiplayerSelected = true;
            playRandomButton.SetActive(true);
            wildCardSelectionPanel.SetActive(true);
            wildCardSelectionBackButton.SetActive(true);
            playBOTButton.SetActive(false);
            playSolitaireButton.SetActive(false);
            publicInviterArea.SetActive(true);
            studentInviterArea.SetActive(false);
            randomGameToggle.isOn = true; //sets the default option. Call is made last as it triggers visibility of waiting panels
        }
    }

    /// <summary>
    /// A type containing "school" requests the full list; any other text, for example "class",
    /// requests fetchAvailableFriends. The same test also sets isSchoolmates for later refreshes.
    /// </summary>
    public void FetchFriends(string type)
    {
        isSchoolmates = type.Contains("school");
        string messageType = type.Contains("school") ? "fetchAvailableFriendsFull" : "fetchAvailableFriends";
        

        StartCoroutine(FetchFriendsList(messageType));
    }

    /// <summary>
    /// Disables both friend buttons while a request is outstanding, then waits until
    /// friendsListManagerScript reports the list as loaded. If that flag is never set, the buttons
    /// stay disabled.
    /// </summary>
    private IEnumerator FetchFriendsList(string messageType)
    {
        classmatesButton.interactable = false;
        schoolmatesButton.interactable = false;

        serverCommunicationScript.SendMessageToServer(messageType, null);

        yield return new WaitUntil(() => friendsListManagerScript.isFriendListLoaded);

        classmatesButton.interactable = true;
        schoolmatesButton.interactable = true;

        // Clearing the flag after use makes the next fetch wait for its own reply instead of
        // passing at once on the old value.
        friendsListManagerScript.isFriendListLoaded = false;
    }

    /// <summary>
    /// The bot game uses the "Multiplayer" scene with the opponent shown as "BOT".
    /// </summary>
    public void ShowSinglePlayerPanel()
    {
        // Fix the checkbox textures if the initial panel was multiplayer which displays a different texture.
        ChangeCheckboxImages(false);

        isMultiplayerSelected = false;
        playRandomButton.SetActive(false);
        playHostedButton.SetActive(false);

        selectedScene = "Multiplayer";
        opponentPlayerName.text = "BOT";
        // The reset runs before DisplaySavedLevel, so the player's saved choices overwrite the
        // defaults rather than the other way round.
        ResetWildCardSelectionPanel();
        wildCardSelectionPanel.SetActive(true);
        playBOTButton.SetActive(true); //there's no invite button in single player mode
        publicInviterArea.SetActive(false);
        studentInviterArea.SetActive(true);
        invitationSettingsPanel.SetActive(true);
        joinGameCodeArea.SetActive(false);

        // Refills the toggles from the locally stored last-played level.
        DisplaySavedLevel();
    }

    /// <summary>
    /// Same sequence as ShowSinglePlayerPanel, but the scene is "Solitaire", no opponent name is
    /// shown, and the solitaire play button replaces the bot button.
    /// </summary>
    public void ShowSolitairePanel()
    {
        // Fix the checkbox textures if the initial panel was multiplayer which displays a different texture.
        ChangeCheckboxImages(false);

        isMultiplayerSelected = false;
        playRandomButton.SetActive(false);
        playHostedButton.SetActive(false);

        selectedScene = "Solitaire";
        opponentPlayerName.text = "-";
        ResetWildCardSelectionPanel();
        wildCardSelectionPanel.SetActive(true);
        playSolitaireButton.SetActive(true);
        playBOTButton.SetActive(false); 
        publicInviterArea.SetActive(false);
        studentInviterArea.SetActive(true);
        invitationSettingsPanel.SetActive(true);
        joinGameCodeArea.SetActive(false);

        DisplaySavedLevel();
    }

    /// <summary>
    /// The scene name is always stored, but the level selection panel opens only when it contains
    /// "Multiplayer".
    /// </summary>
    public void SelectMultiplayerMode(string scene)
    {
        selectedScene = scene;
        if(scene.Contains("Multiplayer"))
        {
            levelSelectionPanel.SetActive(true);
        }
    }

    //hide all avaiable panels
    public void HidePopupPanels()
    {
        levelSelectionPanel.SetActive(false);
        searchingMatchPanel.SetActive(false);
        errorPanel.SetActive(false);
        logoutPanel.SetActive(false);
        multiplayerModeSelectionPanel.SetActive(false);
        wildCardSelectionPanel.SetActive(false);
        waitingResponsePanel.SetActive(false);
        userAccountPanel.SetActive(false);
        resumeGamePanel.SetActive(false);
        cancelWaitingResponseInvite.SetActive(false);
        cancelWaitingResponseBot.SetActive(false);
        cancelWaitingResponseResume.SetActive(false);
        updateVersionPanel.SetActive(false);
        waitingForOpponentPanel.SetActive(false);
        confirmCancelResumeGamePanel.SetActive(false);
        resumeGamePanel.SetActive(false);

        // After this, PlayGame would pass null as the scene until another panel sets selectedScene
        // again.
        selectedScene = null;
    }

    //when player selected the level get the value
    public void SelectLevel(int level)
    {
        selectedLevel = level;
    }

    //send message to server set level 
    #region searchMatch
    public void SearchMatch(string victoryConditions)
    {
        bool subtraction = false;
        bool multiplicationAndDivision = false;
        bool fraction = false;
        bool complexFraction = false;
        bool indices = false;

        if (selectedLevel > 1)
        {
            subtraction = true;
        }
        if (selectedLevel > 2)
        {
            multiplicationAndDivision = true;
        }
        if (selectedLevel > 3)
        {
            fraction = true;
        }
        if (selectedLevel > 4)
        {
            complexFraction = true;
        } 
        if (selectedLevel > 5)
        {
            indices = true;
        }
            
        serverCommunicationScript.SendMessageToServer("startSearch",
            new { subtraction = subtraction, multiplicationAndDivision = multiplicationAndDivision, fraction = fraction, complexFraction= complexFraction, indices = indices, victoryConditions = victoryConditions });
        // The chosen condition is kept on the static field so it is still available after the
        // scene changes.
        ServerCommunication.victoryConditions = victoryConditions;
        levelSelectionPanel.SetActive(false);
        searchingMatchPanel.SetActive(true);
    }

    /// <summary>
    /// Returns to level selection instead of closing everything, so the player can pick another
    /// level and search again.
    /// </summary>
    public void CancelSearch()
    {
        serverCommunicationScript.SendMessageToServer("cancelSearch", "");
        levelSelectionPanel.SetActive(true);
        searchingMatchPanel.SetActive(false);
    }

    public void PlayGame()
    {
        SceneController.LoadSelectedScene(selectedScene);
    }

    #endregion 
    #endregion 

    /// <summary>
    /// Writes the same seven keys that Start reads back on the next visit.
    /// </summary>
    public void SaveConfig()
    {
        DataHandler.SaveData("subtraction", wildcardsToggles[0].isOn);
        DataHandler.SaveData("multiplicationAndDivision", wildcardsToggles[1].isOn);
        DataHandler.SaveData("simpleFraction", wildcardsToggles[2].isOn);
        DataHandler.SaveData("complexFraction", wildcardsToggles[3].isOn);
        DataHandler.SaveData("indices", wildcardsToggles[4].isOn);
        DataHandler.SaveData("mostCards", scoringToggles[0].isOn);
        DataHandler.SaveData("points", scoringToggles[1].isOn);

    }

    public void ShowLogoutPanel()
    {
        logoutPanel.SetActive(true);
    }

    /// <summary>
    /// Disconnects first, then clears the token and auto sign-in, so the Login scene does not log
    /// back in on its own.
    /// </summary>
    public void Logout()
    {
        serverCommunicationScript.DisconnectFromServer();

        ServerCommunication.idToken = "";
        ServerCommunication.isAutoSignIn = false;
        cameraTransitionManagerScript.LoadScene("Login");
    }

    public void SearchRandomGame()
    {
        
        // The first scoring toggle's name is used if it is on; otherwise the second one's name is
        // used, even if neither is on.
        string victoryConditions = scoringToggles[0].isOn ? scoringToggles[0].name : scoringToggles[1].name;
        // In random mode the wildcard toggles are kept cumulative by OnWildcardToggleValueChanged,
        // so this payload describes a level, for example subtraction and multiplication/division
        // on and the rest off.
        serverCommunicationScript.SendMessageToServer(
            "startSearch", 
            new
            { 
                subtraction = wildcardsToggles[0].isOn, 
                multiplicationAndDivision = wildcardsToggles[1].isOn, 
                fraction = wildcardsToggles[2].isOn, 
                complexFraction= wildcardsToggles[3].isOn, 
                indices = wildcardsToggles[4].isOn, 
                victoryConditions = victoryConditions 
            });

        ServerCommunication.victoryConditions = victoryConditions;
        randomGameWaitingPanel.SetActive(true);
    }

    public void CancelRandomGameSearch()
    {
        serverCommunicationScript.SendMessageToServer("cancelSearch", "");

        randomGameWaitingPanel.SetActive(false);
    }

    /// <summary>
    /// Sends the current toggles as the hosted game's rules. The waiting text reads "Creating
    /// game..." until UpdateHostGameWaitingPanelMessage replaces it with the code.
    /// </summary>
    public void HostGame()
    {
        serverCommunicationScript.SendMessageToServer(
            "createGame", 
            new
            {
                subtraction = wildcardsToggles[0].isOn,
                multiplicationAndDivision = wildcardsToggles[1].isOn,
                fraction = wildcardsToggles[2].isOn,
                complexFraction = wildcardsToggles[3].isOn,
                indices = wildcardsToggles[4].isOn,
                victoryConditions = scoringToggles[0].isOn ? scoringToggles[0].name : scoringToggles[1].name
            });

        // GetComponentInChildren returns the first TextMeshProUGUI found on the panel or its
        // children, so the panel needs that text as the first one.
        hostGameWaitingPanel.GetComponentInChildren<TextMeshProUGUI>().text = "Creating game...";
        hostGameWaitingPanel.SetActive(true);
    }

    /// <summary>
    /// Stores the code for a later cancel and shows it in large blue rich text. For example, 4821
    /// appears as "Game code:" followed by 4821 at size 60 and the waiting message.
    /// </summary>
    public void UpdateHostGameWaitingPanelMessage(uint newGameCode)
    {
        gameCode = newGameCode;
        var strWaitingText = String.Format(
            "Game code: \n\n<size=60><color=blue>{0}</color></size>\n \n" +
            "(share it with other player)\n" +
            "\n" +
            "Waiting for other player...", newGameCode);
        hostGameWaitingPanel.GetComponentInChildren<TextMeshProUGUI>().text = strWaitingText;
    }

    /// <summary>
    /// Sends whatever code is stored, which is 0 if the cancel happens before the server reported
    /// one, and then clears it.
    /// </summary>
    public void CancelHostGame()
    {
        serverCommunicationScript.SendMessageToServer("createGameCancelled", new { code = gameCode });

        hostGameWaitingPanel.SetActive(false);
        gameCode = 0;
    }

    public void JoinGameWithCode()
    {
        try
        {
            // Input that is empty, non-numeric, negative or above uint.MaxValue throws here; nothing
            // is sent and the join error panel opens, as for a code the server refuses.
            uint code = uint.Parse(gameCodeInput.text);
            serverCommunicationScript.SendMessageToServer("joinGame", new { code = code });

            joinGameWaitingPanel.SetActive(true);
        }
        catch { DisplayJoinGameWithCodeErrorPanel(); }
    }

    /// <summary>
    /// Only closes the waiting panel; no message goes to the server.
    /// </summary>
    public void CancelJoinGameWithCode()
    {
        joinGameWaitingPanel.SetActive(false);
    }

    /// <summary>
    /// The waiting panel is hidden first so the error panel is not left showing behind it.
    /// </summary>
    public void DisplayJoinGameWithCodeErrorPanel()
    {
        joinGameWaitingPanel.SetActive(false);
        joinGameWithCodeErrorPanel.SetActive(true);
    }

    public void CloseJoinGameWithCodeErrorPanel()
    {
        joinGameWithCodeErrorPanel.SetActive(false);
    }

    #region Classmates invitation
    public void SendInvitation()
    {
        // opponentUID comes from ServerCommunication.opponentID, which Start empties, so it must
        // hold the invitee's id by the time this runs.
        InvitationSentMessage invitationMsg = new InvitationSentMessage();
        invitationMsg.myName = ServerCommunication.playerName;
        invitationMsg.myUID = ServerCommunication.userID;
        invitationMsg.opponentUID = ServerCommunication.opponentID;
        invitationMsg.subtraction = wildcardsToggles[0].isOn;
        invitationMsg.multAndDiv = wildcardsToggles[1].isOn;
        invitationMsg.simpleFraction = wildcardsToggles[2].isOn;
        invitationMsg.complexFraction = wildcardsToggles[3].isOn;
        invitationMsg.index = wildcardsToggles[4].isOn;
        invitationMsg.victoryConditions = scoringToggles[0].isOn ? scoringToggles[0].name : scoringToggles[1].name;

        // Only the invite-specific cancel button is shown, so cancelling routes to
        // CancelInvitation rather than the bot or resume cancel.
        waitingResponsePanel.SetActive(true);
        cancelWaitingResponseInvite.SetActive(true);
        cancelWaitingResponseBot.SetActive(false);
        cancelWaitingResponseResume.SetActive(false);

        // The condition is stored before sending, so it is already in place when the server
        // answers.
        ServerCommunication.victoryConditions = invitationMsg.victoryConditions;
        serverCommunicationScript.SendMessageToServer("invitationSent", invitationMsg);
    }

    //Display the invitation that someone sent
    public void DisplayInvitation(InvitationReceivedMessage msg)
    {
        ServerCommunication.opponentID = msg.opponentUID;
        ServerCommunication.opponentName = msg.opponentName;
        opponentPlayerName.text = msg.opponentName;
        headerMessage.text = "You have been invited";
        wildCardSelectionBackButton.SetActive(false);
        wildCardSelectionPanel.SetActive(true);
        inviteButton.SetActive(false);
        playBOTButton.SetActive(false);
        playSolitaireButton.SetActive(false);
        acceptInvitationButton.SetActive(true);
        declineInvitationButton.SetActive(true);

        // Setting isOn fires the listeners added in Start, so OnWildcardToggleValueChanged also
        // runs for each change here.
        wildcardsToggles[0].isOn = msg.subtraction;
        wildcardsToggles[1].isOn = msg.multAndDiv;
        wildcardsToggles[2].isOn = msg.simpleFraction;
        wildcardsToggles[3].isOn = msg.complexFraction;
        wildcardsToggles[4].isOn = msg.index;
        // The check is case-sensitive: only text containing lowercase "cards" selects the
        // most-cards toggle and the "cards" condition; any other string selects points.
        if(msg.victoryConditions.Contains("cards"))
        {
            scoringToggles[0].isOn = true;
            ServerCommunication.victoryConditions = "cards";
        }
        else
        {
            scoringToggles[1].isOn = true;
            ServerCommunication.victoryConditions = "points";
        }
        // Locks every toggle so the receiver sees the inviter's rules but cannot change them
        // before accepting.
        SetWildCardSelectionToggles(false);
    }

    /// <summary>
    /// Puts the panel back into the sender's state: default toggles, header text, invitation
    /// buttons hidden, back button shown and toggles unlocked. It does not touch the bot button;
    /// the callers set that themselves.
    /// </summary>
    internal void ResetWildCardSelectionPanel()
    {
        headerMessage.text = "How do you want to play?";
        ResetToggles();
        playSolitaireButton.SetActive(false);
        inviteButton.SetActive(false);
        acceptInvitationButton.SetActive(false);
        declineInvitationButton.SetActive(false);
        wildCardSelectionBackButton.SetActive(true);
        SetWildCardSelectionToggles(true);
    }

    /// <summary>
    /// Applies one interactable value to all seven toggles. The addition toggle is not part of
    /// either array.
    /// </summary>
    private void SetWildCardSelectionToggles(bool areTogglesActive)
    {
        foreach (var toggle in wildcardsToggles)
        {
            toggle.interactable = areTogglesActive;
        }
        foreach (var toggle in scoringToggles)
        {
            toggle.interactable = areTogglesActive;
        }
    }

    //Decline invitation, displayed on navbar for the invitation sender
    public void CancelInvitation()
    {
        //when the user decides to cancel the invite
        waitingResponsePanel.SetActive(false);
        // On the sender's side, opponentID is the invitee, so the invitee's id travels in the
        // sender_uid field.
        serverCommunicationScript.SendMessageToServer("invitationDeclined", new { sender_uid = ServerCommunication.opponentID });
    }

    //Decline invitation, displayed on the wild card selection panel for the invitation receiver
    public void DeclineInvitation()
    {
        //when the user decides to cancel the invite
        wildCardSelectionPanel.SetActive(false);
        // On the receiver's side, opponentID was set by DisplayInvitation to the inviter.
        serverCommunicationScript.SendMessageToServer("invitationDeclined", new { sender_uid = ServerCommunication.opponentID });
    }

    //Accept invitation
    public void AcceptInvitation()
    {
        // The accepter sends its own id as sender_uid and the inviter as receiver_uid. The victory
        // condition comes from the static field set in DisplayInvitation, not from the scoring
        // toggles.
        serverCommunicationScript.SendMessageToServer("invitationAccepted",
            new
            {
                sender_uid = ServerCommunication.userID,
                receiver_uid = ServerCommunication.opponentID,
                subtraction = wildcardsToggles[0].isOn,
                multiplicationAndDivision = wildcardsToggles[1].isOn,
                fraction = wildcardsToggles[2].isOn,
                complexFraction = wildcardsToggles[3].isOn,
                indices = wildcardsToggles[4].isOn,
                victoryConditions = ServerCommunication.victoryConditions
            });
        // Hiding both buttons stops a second accept or a decline being sent after acceptance.
        acceptInvitationButton.SetActive(false);
        declineInvitationButton.SetActive(false);
    }

    //Displayed to the sender of the invitation
    public void InvitationDeclined()
    {
        if(waitingResponsePanel.activeInHierarchy)
        {
            waitingResponsePanel.SetActive(false);
        }
        errorPanel.SetActive(true);
        errorMessage.text = "Invitation cancelled";
        SetWildCardSelectionToggles(true);
        wildCardSelectionBackButton.SetActive(true);
    }

    //Displayed to the sender of the invitation
    public void PlayerUnavailable()
    {
        errorPanel.SetActive(true);
        errorMessage.text = "Invitation failed. Invited user unavailable";
        SetWildCardSelectionToggles(true);
        wildCardSelectionBackButton.SetActive(true);

        // refresh your friends list
        string messageType = isSchoolmates ? "school" : "class";
        FetchFriends(messageType);
    }

    //Play game against BOT
    public void PlayBOT()
    {
        PlayBotMessage playBotMsg = new PlayBotMessage();
        playBotMsg.myUID = ServerCommunication.userID;
        playBotMsg.subtraction = wildcardsToggles[0].isOn;
        playBotMsg.multAndDiv = wildcardsToggles[1].isOn;
        playBotMsg.simpleFraction = wildcardsToggles[2].isOn;
        playBotMsg.complexFraction = wildcardsToggles[3].isOn;
        playBotMsg.index = wildcardsToggles[4].isOn;
        playBotMsg.victoryConditions = scoringToggles[0].isOn ? scoringToggles[0].name : scoringToggles[1].name;

        waitingResponsePanel.SetActive(true);
        cancelWaitingResponseInvite.SetActive(false);
        cancelWaitingResponseBot.SetActive(true);
        cancelWaitingResponseResume.SetActive(false);
        ServerCommunication.victoryConditions = playBotMsg.victoryConditions;
        serverCommunicationScript.SendMessageToServer("startAIGame", playBotMsg);
        SaveLastPlayedLevel();
    }

    //Play game in Solitaire mode
    public void PlaySolitaire()
    {
        cameraTransitionManagerScript.LoadScene("Solitaire");
        SaveLastPlayedLevel();
        DataHandler.SaveData("subtraction", wildcardsToggles[0].isOn);
        DataHandler.SaveData("multiplicationAndDivision", wildcardsToggles[1].isOn);
        DataHandler.SaveData("simpleFraction", wildcardsToggles[2].isOn);
        DataHandler.SaveData("complexFraction", wildcardsToggles[3].isOn);
        DataHandler.SaveData("indices", wildcardsToggles[4].isOn);
        DataHandler.SaveData("isForPoints", scoringToggles[1].isOn);
    }
    #endregion

    /// <summary>
    /// Turns every wildcard off and turns on most-cards. The points toggle is not set directly
    /// here.
    /// </summary>
    private void ResetToggles()
    {
        foreach (var toggle in wildcardsToggles)
        {
            toggle.isOn = false;
        }
        scoringToggles[0].isOn = true;
    }

    /// <summary>
    /// Copies the server's record into local storage only; the toggles change when
    /// DisplaySavedLevel runs as a panel opens. isForPoints becomes false only when the condition
    /// contains lowercase "cards".
    /// </summary>
    public void LoadLastSavedLevel(LastSavedLevel msg)
    {
        DataHandler.SaveData("subtraction", msg.subtraction);
        DataHandler.SaveData("multiplicationAndDivision", msg.multAndDiv);
        DataHandler.SaveData("simpleFraction", msg.simpleFraction);
        DataHandler.SaveData("complexFraction", msg.complexFraction);
        DataHandler.SaveData("indices", msg.index);
        DataHandler.SaveData("isForPoints", msg.victoryConditions.Contains("cards") ? false : true);
    }

    public void DisplaySavedLevel()
    {
        wildcardsToggles[0].isOn = DataHandler.GetData("subtraction");
        wildcardsToggles[1].isOn = DataHandler.GetData("multiplicationAndDivision");
        wildcardsToggles[2].isOn = DataHandler.GetData("simpleFraction");
        wildcardsToggles[3].isOn = DataHandler.GetData("complexFraction");
        wildcardsToggles[4].isOn = DataHandler.GetData("indices");
        // Exactly one scoring toggle is turned on; turning the other off is left to the toggles
        // themselves.
        if (DataHandler.GetData("isForPoints"))
        {
            scoringToggles[1].isOn = true;
        }
        else
        {
            scoringToggles[0].isOn = true;
        }
    }

    /// <summary>
    /// Writes "points" or "cards", which LoadLastSavedLevel turns back into the isForPoints flag,
    /// so a saved level makes the round trip intact.
    /// </summary>
    private void SaveLastPlayedLevel()
    {
        LastSavedLevel lastSavedObj = new LastSavedLevel();
        lastSavedObj.victoryConditions = scoringToggles[1].isOn ? "points" : "cards";
        lastSavedObj.subtraction = wildcardsToggles[0].isOn;
        lastSavedObj.multAndDiv = wildcardsToggles[1].isOn;
        lastSavedObj.simpleFraction = wildcardsToggles[2].isOn;
        lastSavedObj.complexFraction = wildcardsToggles[3].isOn;
        lastSavedObj.index = wildcardsToggles[4].isOn;
        serverCommunicationScript.SendMessageToServer("saveLastPlayedLevels", lastSavedObj);
    }

    /// <summary>
    /// The menu toggles only when layer 0's current state has reached normalizedTime 1 or more,
    /// meaning its animation has finished. Clicks during an open or close animation are ignored.
    /// The isOpen parameter records which trigger to fire next.
    /// </summary>
    public void ToggleHamburgerMen()
    {
        Animator animator = hamburgerMenuPanel.GetComponent<Animator>();

        if (animator.GetCurrentAnimatorStateInfo(0).normalizedTime >= 1) // looking for the animator to be in a normalised state
        {
            if (!animator.GetBool("isOpen"))
            {
                animator.SetTrigger("Open");
                animator.SetBool("isOpen", true);   
            }
            else
            {
                animator.SetTrigger("Close");
                animator.SetBool("isOpen", false);
            }
        }
    }


    /// <summary>
    /// Flips the account panel between shown and hidden on each call.
    /// </summary>
    public void ToggleUserAccountPanel()
    {
        userAccountPanel.SetActive(!userAccountPanel.activeSelf);
    }

    public void CancelSubscriptionConfirmationPrompt()
    {
        cancelSubscriptionConfirmationPrompt.SetActive(true);
    }

    /// <summary>
    /// Posts the cancel request only when confirm is true; the prompt closes in both cases.
    /// </summary>
    public void CancelSubscription(bool confirm)
    {
        if(confirm)
        {
            serverCommunicationScript.PostRequestWithHeader("/subscription/game/cancel", "Subscription cancelled.", false);
        }
        cancelSubscriptionConfirmationPrompt.SetActive(false);
    }

    public void DeleteAccountConfirmationPrompt()
    {
        deleteAccountConfirmationPrompt.SetActive(true);
    }

    /// <summary>
    /// Same pattern as CancelSubscription: the delete request is posted only on confirm, and the
    /// prompt closes either way.
    /// </summary>
    public void DeleteAccount(bool confirm)
    {
        if (confirm)
        {
            serverCommunicationScript.PostRequestWithHeader("/account/delete", "Your account was deleted, you will receive a confirmation email soon.", true);
        }
        deleteAccountConfirmationPrompt.SetActive(false);
    }

    /// <summary>
    /// Resets the toggles, then shows either the code entry area (isActive true) or the invitation
    /// settings, never both.
    /// </summary>
    public void ToggleGameCodeInputArea(bool isActive)
    {
        ResetToggles();
        invitationSettingsPanel.SetActive(!isActive);
        joinGameCodeArea.SetActive(isActive);
    }

    /// <summary>
    /// Random mode shows only the random play button.
    /// </summary>
    public void RandomGameToggleValueChanged()
    {
        playRandomButton.SetActive(true);
        playHostedButton.SetActive(false);
    }

    /// <summary>
    /// Host mode shows only the host play button.
    /// </summary>
    public void HostGameToggleValueChanged()
    {
        playHostedButton.SetActive(true);
        playRandomButton.SetActive(false);
    }

    /// <summary>
    /// Join mode hides both play buttons.
    /// </summary>
    public void JoinGameToggleValueChanged()
    {
        playRandomButton.SetActive(false);
        playHostedButton.SetActive(false);
    }

    /// <summary>
    /// In non-student random multiplayer, the wildcards act as levels. Turning on index k turns on
    /// every lower index, and turning it off turns off every higher one. For example, turning on
    /// complex fraction (3) also turns on 2, 1 and 0, and turning off multiplication (1) turns off
    /// 2, 3 and 4. Each assignment fires this listener again, but only in the same direction, so
    /// the cascade stops.
    /// </summary>
    private void OnWildcardToggleValueChanged(int selectedToggleIndex, bool isSelected)
    {
        if(!ServerCommunication.isStudent && isMultiplayerSelected && randomGameToggle.isOn)
        {
            if (isSelected)
            {
                for (int i = selectedToggleIndex - 1; i >= 0; i--)
                {
                    wildcardsToggles[i].isOn = true;
                }
            }
            else
            {
                for (int i = selectedToggleIndex + 1; i < wildcardsToggles.Length; i++)
                {
                    wildcardsToggles[i].isOn = false;
                }
            }
        }
    }

    /// <summary>
    /// Called every frame from Update in non-student multiplayer, and once from the single-player
    /// and solitaire panels with false. True shows level art and the "Select your level" header;
    /// false shows wildcard art.
    /// </summary>
    private void ChangeCheckboxImages(bool isForLevels) 
    {
        #region For Levels
        if (isForLevels)
        {
            cardsToIncludeHeader.text = "Select your level";
            additionToggle.GetComponent<RawImage>().texture = levelCheckboxTextures[0];

            wildcardsToggles[0].GetComponent<RawImage>().texture = levelCheckboxTextures[1];
            wildcardsToggles[1].GetComponent<RawImage>().texture = levelCheckboxTextures[2];
            wildcardsToggles[2].GetComponent<RawImage>().texture = levelCheckboxTextures[3];
            wildcardsToggles[3].GetComponent<RawImage>().texture = levelCheckboxTextures[4];
            wildcardsToggles[4].GetComponent<RawImage>().texture = levelCheckboxTextures[5];
            return;
        }
        #endregion

        #region For Wildcards
        cardsToIncludeHeader.text = "Cards to include";
        additionToggle.GetComponent<RawImage>().texture = wildcardCheckboxTextures[0];

        wildcardsToggles[0].GetComponent<RawImage>().texture = wildcardCheckboxTextures[1];
        wildcardsToggles[1].GetComponent<RawImage>().texture = wildcardCheckboxTextures[2];
        wildcardsToggles[2].GetComponent<RawImage>().texture = wildcardCheckboxTextures[3];
        wildcardsToggles[3].GetComponent<RawImage>().texture = wildcardCheckboxTextures[4];
        wildcardsToggles[4].GetComponent<RawImage>().texture = wildcardCheckboxTextures[5];
        #endregion
    }

    public void DisplayResumePanel()
    {
        resumeGamePanel.SetActive(true);
    }

    /// <summary>
    /// Shows the waiting panel with only the resume-specific cancel button before asking the server
    /// to resume.
    /// </summary>
    public void AcceptResumeGame()
    {
        waitingResponsePanel.SetActive(true);
        cancelWaitingResponseInvite.SetActive(false);
        cancelWaitingResponseBot.SetActive(false);
        cancelWaitingResponseResume.SetActive(true);

        serverCommunicationScript.ResumeGame();
    }

    public void DisplayWaitingForOpponentPanel()
    {
        waitingForOpponentPanel.SetActive(true);
    }

    public void DisplayPromptConfirmCancelResume()
    {
        confirmCancelResumeGamePanel.SetActive(true);
    }

    public void HidePromptConfirmCancelResume()
    {
        confirmCancelResumeGamePanel.SetActive(false);
    }

    /// <summary>
    /// Closes every popup and clears resumingDisconnection before asking the server to cancel the
    /// existing game.
    /// </summary>
    public void ConfirmCancelResumeGame()
    {
        HidePopupPanels();
        ServerCommunication.resumingDisconnection = false;
        serverCommunicationScript.CancelExistingGame();
    }

    /// <summary>
    /// Shows the reason and clears the session id, so the cancelled game is not resumed.
    /// </summary>
    public void ResumeGameCancelled() {
        errorPanel.SetActive(true);
        errorMessage.text = "The other player cancelled the game.";
        ServerCommunication.sessionID = "";
    }

    #region Check version update
    /// <summary>
    /// Posts the app version to the server's base URL with "/" appended, also sending it in an
    /// X-App-Version header. A success status disables both play buttons and shows the update
    /// panel. The response body is read but not used, and any exception is only logged.
    /// </summary>
    async void CheckVersion()
    {
        string targetURL = serverCommunicationScript.GetBaseURL();
        string method = "/";
        string myVersion = Application.version;
        Debug.Log(myVersion);
        string json = JsonUtility.ToJson(new { version = myVersion });

        try
        {
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Clear();
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Content-Type", "application/json");
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("X-App-Version", Application.version);

                HttpResponseMessage response = await httpClient.PostAsync(targetURL + method, new StringContent(json, Encoding.UTF8, "application/json"));

                await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    singlePlayerButton.interactable = false;
                    multiplayerButton.interactable = false;

                    updateVersionPanel.SetActive(true);
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("Error: " + ex.Message);
        }
    }
    /// <summary>
    /// Opens the package download page in the system browser through Application.OpenURL.
    /// </summary>
    public void RedirectToUpdatePage()
    {
        Application.OpenURL("https://www.cardgame.example/app/package-download/");
    }

    

    #endregion
}
