/*
 * Keeps one persistent object that owns the WebSocket link to the game server and the HTTP calls
 * to the backend API. Each frame it drains the client's received-message queue, decodes each JSON
 * envelope by its message type and passes the typed payload to the game manager or the main-menu
 * manager found in the current scene. Outgoing messages go through SendMessageToServer, which
 * stamps them with the shared sessionID and checksum. After a non-undo move in the Multiplayer
 * scene the checksum is recomputed locally as an MD5 hex string; the server supplies it on turn
 * starts, undos, resumes and resyncs. Losing the connection outside the Login scene shows a popup,
 * drops the client and returns to Login after five seconds. Player identity, tokens, turn flag and
 * match state live in public static fields that survive scene loads.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using UnityEngine;
using TMPro;
using UnityEngine.SceneManagement;
using System.Threading.Tasks;
using System.Net.Http;
using System;
using System.Text;
using System.Security.Cryptography;
using System.Net.Http.Headers;

/// <summary>
/// Initialize and Awake together leave one live instance, kept alive across scene loads with
/// DontDestroyOnLoad.
/// </summary>
public class ServerCommunication : MonoBehaviour
{

    /// <summary>
    /// WebSocket host read in LoadFromEnvFile and passed as is to the client by ConnectToServer. It
    /// stays null when the env file is missing.
    /// </summary>
    private string server;
    /// <summary>
    /// Prefix joined with an endpoint path by each HTTP method, e.g. the base plus "/token/login".
    /// GetBaseURL exposes it.
    /// </summary>
    private string baseApiURL;
    /// <summary>
    /// Set by ConnectToServer and reset to null by DisconnectFromServer; Update does nothing while
    /// it is null.
    /// </summary>
    public WsClient client;
    /// <summary>
    /// Envelope of the message being handled, overwritten on every HandleMessage call.
    /// </summary>
    private ServerMessage serverMessage;
    /// <summary>
    /// Scene references filled lazily by GetReferences: gameManagerScript and centre only in the
    /// Multiplayer scene, mainMenuManagerScript in any other scene.
    /// </summary>
    private GameManager gameManagerScript;
    private MainMenuManager mainMenuManagerScript;
    private Transform centre;
    private GameObject warningPopupPrefab;
    /// <summary>
    /// One shared slot for whichever popup was shown last: connection-lost, account or general
    /// error. HandleDisconnection treats any live object here as a popup already on screen.
    /// </summary>
    private GameObject warningPopup;
    private ResumeGameMessage resumeGameMsg;
    /// <summary>
    /// Last existingGame payload; its sessionID is also copied into the static sessionID.
    /// </summary>
    public ExistingGameMessage existingGameMesage;

    public static string userID = "";
    public static string opponentID = "";
    public static string playerName = "";
    public static string playerEmail = "";
    public static string opponentName = "";
    /// <summary>
    /// Sent with every outgoing message. It is set by matchFound, existingGame, resumeGame,
    /// pauseGame and resync, and cleared by CancelExistingGame.
    /// </summary>
    public static string sessionID = "";
    /// <summary>
    /// Sent with every outgoing message. It is replaced by the server's value on initialState,
    /// startTurn, the undo replies, resumeGame and resync, and by a local MD5 hash after each
    /// non-undo send in the Multiplayer scene.
    /// </summary>
    public static string checksum;

    /// <summary>
    /// Turned false by DisconnectFromServer, including the call made on a lost connection.
    /// </summary>
    public static bool isAutoSignIn = true;
    public static bool isStudent;
    public static bool lockMultiplayer;
    /// <summary>
    /// Set from resumeGame. The winner and loser branches report card counts when it contains
    /// "cards" and scores otherwise.
    /// </summary>
    public static string victoryConditions;
    public static bool isMyTurn;
    public static bool resumingDisconnection = false;
    /// <summary>
    /// Sent as the Bearer token on every HTTP request in this class.
    /// </summary>
    public static string idToken;
    public static string refreshToken;
    public static bool hasValidVersion;
    
    /// <summary>
    /// Kept static because it may arrive before the Multiplayer scene exists, in which case it is
    /// dealt later rather than in the handler.
    /// </summary>
    public static InitialState initialState;
    
    
    
    private static ServerCommunication _instance;
    
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Initialize()
    {
        if (_instance == null)
        {
            _instance = FindObjectOfType<ServerCommunication>();
            if (_instance == null)
            {
                GameObject obj = new GameObject();
                _instance = obj.AddComponent<ServerCommunication>();
                obj.name = "Server Communication Manager";
            }
        }
    }
    
    /// <summary>
    /// A copy brought in later by a scene finds _instance already set and destroys its own
    /// GameObject, keeping the first instance as the only one.
    /// </summary>
    private void Awake()
    {
        
        // Ensure that there is only one instance of this script
        if (_instance == null)
        {
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }

        // Also runs for a duplicate, because Destroy takes effect only at the end of the frame; it
        // touches that copy's fields and the process environment.
        LoadFromEnvFile();
    }

    /// <summary>
    /// Expects a JSON TextAsset at Resources/env/env holding hostUrl, baseApiUrl and stripeUrl.
    /// </summary>
    private void LoadFromEnvFile()
    {
        TextAsset envFile = Resources.Load<TextAsset>("env/env");

        if (envFile != null)
        {
            EnvFile env = JsonUtility.FromJson<EnvFile>(envFile.text);
            // All three values are written to process environment variables named by EnvKeys so
            // other code can read them; only the host and API URLs are read back into fields here.
            System.Environment.SetEnvironmentVariable(EnvKeys.hostUrl.ToString(), env.hostUrl);
            System.Environment.SetEnvironmentVariable(EnvKeys.baseApiUrl.ToString(), env.baseApiUrl);
            System.Environment.SetEnvironmentVariable(EnvKeys.stripeUrl.ToString(), env.stripeUrl);
            
            server = System.Environment.GetEnvironmentVariable(EnvKeys.hostUrl.ToString());
            baseApiURL = System.Environment.GetEnvironmentVariable(EnvKeys.baseApiUrl.ToString());
        }
        else
        {
            Debug.LogWarning("Could not find env file in Resources folder");
        }
    }

    /// <summary>
    /// Runs on Unity's main thread, so every handler reached from here may safely touch scene
    /// objects.
    /// </summary>
    private void Update()
    {
        if (client != null)
        {
            // Any of three conditions counts as lost: no internet reachability, or a socket that
            // is Closed or Aborted.
            if (Application.internetReachability == NetworkReachability.NotReachable || client.GetConnectionState() == System.Net.WebSockets.WebSocketState.Closed || client.GetConnectionState() == System.Net.WebSockets.WebSocketState.Aborted)
            {
                // On the Login scene a missing connection is expected, so no popup or scene change
                // is triggered there.
                if (!SceneController.GetLoadedScene().Equals("Login"))
                {
                    HandleDisconnection();
                }
            }

            // HandleDisconnection goes through DisconnectFromServer, which nulls client, so this
            // stops the queue from being read after a disconnection in the same frame.
            if (client == null)
            {
                return;
            }

            ConcurrentQueue<string> receivedMessages = client.receiveQueue;

            // Loops until the queue is empty, handling every message received so far in arrival
            // order within this one frame.
            while (receivedMessages.TryPeek(out string peekedMessage))
            {

                receivedMessages.TryDequeue(out string dequeuedMessage);
                
                HandleMessage(dequeuedMessage);

            }
        }
    }

    /// <summary>
    /// The payload is parsed twice: first the envelope with messageType and data, then
    /// data.ToString() into the type each branch expects. A messageType that matches no branch is
    /// ignored.
    /// </summary>
    private void HandleMessage(string msg)
    {
        Debug.Log("Received :" + msg);
        serverMessage = DataHandler.ReadJsonMessage<ServerMessage>(msg);
        
        if (serverMessage.messageType.Equals("connected"))
        {

            ConnectedMessage connectedMessage = DataHandler.ReadJsonMessage<ConnectedMessage>(serverMessage.data.ToString());

            
            isStudent = connectedMessage.isStudent;
            lockMultiplayer = connectedMessage.lockMultiplayer;
            hasValidVersion = connectedMessage.hasValidVersion;
            // Persists the student flag across sessions while the static copy serves the running
            // session.
            PlayerPrefsHandler.SaveData("isStudent", isStudent);
            // Only a signed-in player connects: no longer a guest
            PlayerPrefsHandler.SaveData("isGuest", false);
        }
        else if (serverMessage.messageType.Equals("matchFound"))
        {

            MatchData matchData = DataHandler.ReadJsonMessage<MatchData>(serverMessage.data.ToString());

            sessionID = matchData.sessionID;
            opponentName = matchData.opponentName;
            // Scene change goes through the object named "Camera Transitions", which must exist in
            // the current scene.
            GameObject.Find("Camera Transitions").GetComponent<CameraTransitionManager>().LoadScene("Multiplayer");

        }
        else if (serverMessage.messageType.Equals("initialState"))
        {

            initialState = DataHandler.ReadJsonMessage<InitialState>(serverMessage.data.ToString());
            
            isMyTurn = initialState.isMyTurn;
            checksum = initialState.checksum;
            // A table that has already started is dealt now; otherwise PlayerManager deals it at its start
            if (SceneController.GetLoadedScene() == "Multiplayer")
                GameObject.Find("Player Manager").GetComponent<PlayerManager>().DealInitialState();
        }
        else if (serverMessage.messageType.Equals("discard"))
        {

            // The first opponent move in the Multiplayer scene finds the "Game Manager" and
            // "Centre" objects; later moves reuse them.
            if (gameManagerScript == null)
            {
                GetReferences();
            }

            DiscardMessage discardMessage = DataHandler.ReadJsonMessage<DiscardMessage>(serverMessage.data.ToString());

            // The three axis values rebuild the world position the opponent's card is sent to.
            Vector3 targetPosition = new Vector3(discardMessage.targetPosX, discardMessage.targetPosY, discardMessage.targetPosZ);

            gameManagerScript.OpponentDiscard(discardMessage.cardID, discardMessage.cardPositionInHand, targetPosition);

        }
        else if (serverMessage.messageType.Equals("build"))
        {

            if (gameManagerScript == null)
            {
                GetReferences();
            }

            BuildMessage buildMessage = DataHandler.ReadJsonMessage<BuildMessage>(serverMessage.data.ToString());

            // stackIndexInCentre is a child index of the Centre transform; e.g. 2 selects its
            // third child.
            gameManagerScript.OpponentBuild(buildMessage.cardID, buildMessage.cardPositionInHand, centre.GetChild(buildMessage.stackIndexInCentre).gameObject);

        }
        else if (serverMessage.messageType.Equals("join"))
        {

            if (gameManagerScript == null)
            {
                GetReferences();
            }

            JoinMessage joinMessage = DataHandler.ReadJsonMessage<JoinMessage>(serverMessage.data.ToString());

            gameManagerScript.OpponentJoin(joinMessage.selectedStackIndexInCentre, joinMessage.otherStackIndexInCentre);

        }
        else if (serverMessage.messageType.Equals("addCardToTakeArea"))
        {

            if (gameManagerScript == null)
            {
                GetReferences();
            }

            AddCardToTakeAreaMessage addCardToTakeAreaMessage = DataHandler.ReadJsonMessage<AddCardToTakeAreaMessage>(serverMessage.data.ToString());

            gameManagerScript.OpponentAddCardToTake(addCardToTakeAreaMessage.cardID, addCardToTakeAreaMessage.cardPositionInHand);

        }
        else if (serverMessage.messageType.Equals("addStackToTakeArea"))
        {

            if (gameManagerScript == null)
            {
                GetReferences();
            }

            AddStackToTakeAreaMessage addStackToTakeAreaMessage = DataHandler.ReadJsonMessage<AddStackToTakeAreaMessage>(serverMessage.data.ToString());

            gameManagerScript.OpponentAddStackToTake(addStackToTakeAreaMessage.stackIndexInCentre);

        }
        else if (serverMessage.messageType.Equals("endTurn"))
        {

            if (gameManagerScript == null)
            {
                GetReferences();
            }

            EndTurnMessage endTurnMessage = DataHandler.ReadJsonMessage<EndTurnMessage>(serverMessage.data.ToString());

            gameManagerScript.EndTurn(endTurnMessage.drawnCards, endTurnMessage.isMyTurn, endTurnMessage.score, endTurnMessage.isDeckEmpty);

        }
        else if (serverMessage.messageType.Equals("startTurn"))
        {

            if (gameManagerScript == null)
            {
                GetReferences();
            }


            StartTurnMessage startTurnMessage = DataHandler.ReadJsonMessage<StartTurnMessage>(serverMessage.data.ToString());

            // An opponent's win stack is updated before the new turn is applied, so the take from
            // the previous turn is shown first.
            if (startTurnMessage.opponentHasTaken)
            {

                gameManagerScript.OpponentAddToWinStack();
                
            }

            // Stored before StartTurn so any message sent during the new turn carries the server's
            // value.
            checksum = startTurnMessage.checksum;
            gameManagerScript.StartTurn(startTurnMessage.drawnCards, startTurnMessage.isMyTurn, startTurnMessage.score, startTurnMessage.isDeckEmpty);
            gameManagerScript.isLastTurn = startTurnMessage.isLastTurn;
        }
        else if (serverMessage.messageType.Equals("undoDiscard"))
        {

            if (gameManagerScript == null)
            {
                GetReferences();
            }

            UndoDiscardMessage undoDiscardMessage = DataHandler.ReadJsonMessage<UndoDiscardMessage>(serverMessage.data.ToString());

            checksum = undoDiscardMessage.checksum;

            gameManagerScript.UndoDiscard(undoDiscardMessage);
            // The action history is cleared after undoing a discard, a join or a build, but not
            // after undoing an add to the take area.
            gameManagerScript.actionManagerScript.ClearHistoryEntryList();

        }
        else if (serverMessage.messageType.Equals("undoAddToTakeArea"))
        {

            if (gameManagerScript == null)
            {
                GetReferences();
            }


            UndoAddToTakeAreaMessage undoAddToTakeAreaMessage = DataHandler.ReadJsonMessage<UndoAddToTakeAreaMessage>(serverMessage.data.ToString());

            checksum = undoAddToTakeAreaMessage.checksum;

            gameManagerScript.UndoAddToTakeArea(undoAddToTakeAreaMessage);

        }
        else if (serverMessage.messageType.Equals("undoJoin"))
        {

            if (gameManagerScript == null)
            {
                GetReferences();
            }


            UndoJoinMessage undoJoinMessage = DataHandler.ReadJsonMessage<UndoJoinMessage>(serverMessage.data.ToString());

            checksum = undoJoinMessage.checksum;

            gameManagerScript.UndoJoin(undoJoinMessage);
            gameManagerScript.actionManagerScript.ClearHistoryEntryList();


        }
        else if (serverMessage.messageType.Equals("undoBuild"))
        {

            if (gameManagerScript == null)
            {
                GetReferences();
            }


            UndoBuildMessage undoBuildMessage = DataHandler.ReadJsonMessage<UndoBuildMessage>(serverMessage.data.ToString());

            checksum = undoBuildMessage.checksum;




            gameManagerScript.UndoBuild(undoBuildMessage);
            gameManagerScript.actionManagerScript.ClearHistoryEntryList();


        }
        else if (serverMessage.messageType.Equals("winner"))
        {

            if (gameManagerScript == null)
            {
                GetReferences();
            }

            EndGameMessage endGameMessage = DataHandler.ReadJsonMessage<EndGameMessage>(serverMessage.data.ToString());
            // The flag true marks this player as the winner, so the player's score comes from the
            // winner fields below.
            gameManagerScript.DisplayEndGamePanel(endGameMessage, true);



            // Example: with victoryConditions "most cards", winnerCards 30 and loserCards 22 set
            // player 30 and opponent 22; any value without "cards" uses the score fields instead.
            if (victoryConditions.Contains("cards"))
            {
                gameManagerScript.UpdatePlayerScore("player", endGameMessage.winnerCards);
                gameManagerScript.UpdatePlayerScore("opponent", endGameMessage.loserCards);
            }
            else
            {
                gameManagerScript.UpdatePlayerScore("player", endGameMessage.winnerScore);
                gameManagerScript.UpdatePlayerScore("opponent", endGameMessage.loserScore);
            }


        }
        else if (serverMessage.messageType.Equals("loser"))
        {

            if (gameManagerScript == null)
            {
                GetReferences();
            }

            EndGameMessage endGameMessage = DataHandler.ReadJsonMessage<EndGameMessage>(serverMessage.data.ToString());

            // Mirror of the winner branch: here the opponent gets the winner fields and the player
            // the loser fields.
            gameManagerScript.DisplayEndGamePanel(endGameMessage, false);

            if (victoryConditions.Contains("cards"))
            {

                gameManagerScript.UpdatePlayerScore("opponent", endGameMessage.winnerCards);
                gameManagerScript.UpdatePlayerScore("player", endGameMessage.loserCards);

            }
            else
            {

                gameManagerScript.UpdatePlayerScore("opponent", endGameMessage.winnerScore);
                gameManagerScript.UpdatePlayerScore("player", endGameMessage.loserScore);

            }


        }
        else if (serverMessage.messageType.Equals("tie"))
        {
            if (gameManagerScript == null)
            {
                GetReferences();
            }

            TieMessage tieMessage = DataHandler.ReadJsonMessage<TieMessage>(serverMessage.data.ToString());
            gameManagerScript.DisplayTieGamePanel(tieMessage);

        }
        else if (serverMessage.messageType.Equals("existingGame"))
        {
            // The resume panel can only be shown on the main menu, so it is deferred to
            // DelayResumeGameMessage.
            existingGameMesage = DataHandler.ReadJsonMessage<ExistingGameMessage>(serverMessage.data.ToString());
            sessionID = existingGameMesage.sessionID;
            StartCoroutine(DelayResumeGameMessage());


        }
        else if (serverMessage.messageType.Equals("resumeGame"))
        {
            // Set for the rest of the session; the Multiplayer scene can read it to tell a resumed
            // game from a new one.
            resumingDisconnection = true;

            if (!SceneController.GetLoadedScene().Contains("Multiplayer"))
            {
                SceneController.LoadSelectedScene("Multiplayer");
                
            }
            else
            {
                // Already in the game: only the warning popup is hidden, and the state is applied
                // by the coroutine below.
                gameManagerScript.HidePopupWarningHelper();
            }

            resumeGameMsg = DataHandler.ReadJsonMessage<ResumeGameMessage>(serverMessage.data.ToString());

            sessionID = resumeGameMsg.sessionID;
            isMyTurn = resumeGameMsg.isMyTurn;
            checksum = resumeGameMsg.checksum;
            victoryConditions = resumeGameMsg.victoryConditions;

            // WaitSceneChange applies the saved state once the Multiplayer scene has loaded, or at
            // once if it is already loaded.
            StartCoroutine(WaitSceneChange(resumeGameMsg));
            
        }
        else if (serverMessage.messageType.Equals("waitingForOpponent"))
        {

            // GetReferences fills only the manager of the loaded scene, so on the main menu
            // gameManagerScript stays null and this check refreshes mainMenuManagerScript every
            // time.
            if (gameManagerScript == null)
            {
                GetReferences();
            }

            mainMenuManagerScript.DisplayWaitingForOpponentPanel();

        }
       
        else if (serverMessage.messageType.Equals("cancelExistingGame"))
        {
            if (gameManagerScript == null)
            {
                GetReferences();
            }
            // The same message is routed by the loaded scene's name; in any other scene it has no
            // effect.
            if (SceneController.GetLoadedScene().Contains("Multiplayer"))
            {
                
                gameManagerScript.ExistingGameCancelled();
                
            }else if (SceneController.GetLoadedScene().Contains("MainMenu"))
            {
                mainMenuManagerScript.ResumeGameCancelled();
            }
            
        }
        else if (serverMessage.messageType.Equals("pauseGame"))
        {
            if (gameManagerScript == null)
            {
                GetReferences();
            }

            PausedGameData pausedGameData = DataHandler.ReadJsonMessage<PausedGameData>(serverMessage.data.ToString());
            sessionID = pausedGameData.sessionID;

            // sessionID is kept so the paused game can be resumed later.
            gameManagerScript.PauseGameOnDisconnection();

        }
        else if (serverMessage.messageType.Equals("friendsList"))
        {
            if (gameManagerScript == null)
            {
                GetReferences();
            }

            FriendsListMessage friends = DataHandler.ReadJsonMessage<FriendsListMessage>(serverMessage.data.ToString());


            // The friends list lives on an object found by name; if it is missing, GetComponent is
            // called on null and throws.
            GameObject.Find("Friends List Manager").GetComponent<FriendsListManager>().LoadFriendList(friends);

        }
        else if (serverMessage.messageType.Equals("invitationReceived"))
        {

            if (gameManagerScript == null)
            {
                GetReferences();
            }

            InvitationReceivedMessage invitationReceivedMessage = DataHandler.ReadJsonMessage<InvitationReceivedMessage>(serverMessage.data.ToString());

            GameObject.Find("Main Menu Manager").GetComponent<MainMenuManager>().DisplayInvitation(invitationReceivedMessage);
        }
        else if (serverMessage.messageType.Equals("invitationDeclined"))
        {

            if (gameManagerScript == null)
            {
                GetReferences();
            }

            GameObject.Find("Main Menu Manager").GetComponent<MainMenuManager>().InvitationDeclined();
        }
        else if (serverMessage.messageType.Equals("playerUnavailable"))
        {

            if (gameManagerScript == null)
            {
                GetReferences();
            }

            GameObject.Find("Main Menu Manager").GetComponent<MainMenuManager>().PlayerUnavailable();
        }
        else if (serverMessage.messageType.Equals("resync"))
        {
            // Stops every pending coroutine of this component, so an earlier delayed send cannot
            // recompute the checksum after the server's value arrives.
            StopAllCoroutines();
            if (gameManagerScript == null)
            {
                GetReferences();
            }

            ResumeGameMessage resumeGameMessage = DataHandler.ReadJsonMessage<ResumeGameMessage>(serverMessage.data.ToString());
            
            sessionID = resumeGameMessage.sessionID;
            isMyTurn = resumeGameMessage.isMyTurn;
            
            // The server's checksum is applied 0.3 s later, after the resync has started.
            StartCoroutine(DelayChecksumUpdate(resumeGameMessage.checksum));
                
            gameManagerScript.ResyncGame(resumeGameMessage, "Invalid move. \nTurn restarted.");
            
        }
        else if (serverMessage.messageType.Equals("getLastPlayedLevels"))
        {
            // Besides pending sends and checksum updates, this also stops the Login return timer
            // and any general-error popup hide started here.
            StopAllCoroutines();
            if (gameManagerScript == null)
            {
                GetReferences();
            }
            
            LastSavedLevel lastSavedLevel = DataHandler.ReadJsonMessage<LastSavedLevel>(serverMessage.data.ToString());
            
            mainMenuManagerScript.LoadLastSavedLevel(lastSavedLevel);
            
        }
        else if (serverMessage.messageType.Equals("createGame"))
        {
            StopAllCoroutines();
            if (gameManagerScript == null)
            {
                GetReferences();
            }
            
            GameCode gameCode = DataHandler.ReadJsonMessage<GameCode>(serverMessage.data.ToString());
            // The code returned by the server is shown in the host's waiting panel.
            mainMenuManagerScript.UpdateHostGameWaitingPanelMessage(gameCode.code);
            
        }
        else if (serverMessage.messageType.Equals("joinGameFailed"))
        {
            StopAllCoroutines();
            if (gameManagerScript == null)
            {
                GetReferences();
            }
            
            
            mainMenuManagerScript.DisplayJoinGameWithCodeErrorPanel();
            
        }
        else if (serverMessage.messageType.Equals("error"))
        {
            GenericErrorMessage errorMessage = DataHandler.ReadJsonMessage<GenericErrorMessage>(serverMessage.data.ToString());
            // Any server-side error is shown as a popup that hides itself.
            ShowGeneralErrorPopup(errorMessage.message);
        }

    }

    private IEnumerator DelayChecksumUpdate(string newChecksum)
    {
        yield return new WaitForSeconds(.3f);
        // Overwrites whatever value is current when the delay ends.
        checksum = newChecksum;
    }

    private IEnumerator DelayResumeGameMessage()
    {
        // Polls every frame until a scene whose name contains "MainMenu" is loaded, then looks up
        // its manager.
        yield return new WaitUntil(() => SceneController.GetLoadedScene().Contains("MainMenu"));
        if (mainMenuManagerScript == null)
        {
            GetReferences();
        }
        mainMenuManagerScript.DisplayResumePanel();
    }

    public void ResumeGame()
    {
        // The message carries null data; the pending game is identified by the sessionID set from
        // existingGame.
        SendMessageToServer("reconnectExistingGame", null);
        
        
        
    }

    public IEnumerator WaitSceneChange(ResumeGameMessage resumeGameMsg)
    {

        

        // Waits for the exact name "Multiplayer", while the resumeGame branch checks the name with
        // Contains.
        yield return new WaitUntil(() => SceneController.GetLoadedScene() == "Multiplayer");
        if (gameManagerScript == null)
        {
            GetReferences();
        }
        // opponentName is set before ResyncGame so the resumed table can show it.
        opponentName = resumeGameMsg.opponentName;
        gameManagerScript.ResyncGame(resumeGameMsg, "Game resumed.");


    }

    /// <summary>
    /// The caller regains control at the first await and gets no Task back, so it cannot wait for
    /// the socket to open.
    /// </summary>
    public async void ConnectToServer()
    {
        // Create a new instance of the client and connect to the server
        client = new WsClient(server);
        await client.Connect();
    }

    public void DisconnectFromServer()
    {
        // Stopping auto sign-in here means a lost or closed connection does not sign straight back
        // in.
        isAutoSignIn = false;
        client.Disconnect();
        client = null;
    }

    public void SendMessageToServer(string messageType, object data)
    {
        
        // StartCoroutine runs DelayMessageToServer up to its first yield immediately, so the
        // message is sent within this call.
        StartCoroutine(DelayMessageToServer(messageType, data));
        
    }

    private IEnumerator DelayMessageToServer(string messageType, object data)
    {
        
        // Built before any yield, so it carries the sessionID and checksum as they are at the
        // moment of the call, i.e. the state before this move.
        string message = DataHandler.CreateJsonMessage(sessionID, messageType, data, checksum);
        
        Debug.Log(message);
        client.Send(message);
        // Only moves sent from the Multiplayer scene trigger a local checksum update.
        if (SceneManager.GetActiveScene().name.Contains("Multiplayer"))
        {
            if (gameManagerScript == null)
            {
                GetReferences();
            }
            
            // Waits until the game manager reports an animation running, then 0.2 s more, before
            // reading the game state.
            yield return new WaitUntil(() => gameManagerScript.isAnythingAnimating);
            yield return new WaitForSeconds(0.2f);
            // Undo replies bring the checksum from the server, so undo sends skip the local hash.
            if (!messageType.Contains("undo"))
            {
            
                checksum = EncodeChecksum(gameManagerScript.GenerateChecksum());

            }
        }
        
    }

    /// <summary>
    /// Looks objects up by exact name; if one is missing, GetComponent is called on null and
    /// throws.
    /// </summary>
    private void GetReferences()
    {
        if (SceneController.GetLoadedScene() == "Multiplayer")
        {
            gameManagerScript = GameObject.Find("Game Manager").GetComponent<GameManager>();
            centre = GameObject.Find("Centre").transform;
        }
        else
        {
            mainMenuManagerScript = GameObject.Find("Main Menu Manager").GetComponent<MainMenuManager>();
        }
    }

    /// <summary>
    /// The empty catch swallows errors such as a NullReferenceException when client was already set
    /// to null by DisconnectFromServer.
    /// </summary>
    void OnApplicationQuit()
    {
        try
        {
            client.Disconnect();
        }
        catch
        {

        }
    }

    void OnDestroy()
    {
        try
        {
            client.Disconnect();
        }
        catch
        {

        }
    }


    /// <summary>
    /// Logs the Base64-decoded text of a checksum as UTF-8; it returns nothing and does not change
    /// the stored checksum.
    /// </summary>
    public void DecodeChecksum(string checksum)
    {
        byte[] data = Convert.FromBase64String(checksum);
        Debug.Log(Encoding.UTF8.GetString(data));

    }

    /// <summary>
    /// Hashes the UTF-8 bytes of the text with MD5 and writes each of the 16 bytes as two lowercase
    /// hex digits, e.g. byte 10 becomes "0a", giving a 32-character string.
    /// </summary>
    private string EncodeChecksum(string checksum)
    {
        using (MD5 md5 = MD5.Create())
        {
            byte[] inputBytes = Encoding.UTF8.GetBytes(checksum);
            byte[] hashBytes = md5.ComputeHash(inputBytes);

            StringBuilder hashStringBuilder = new StringBuilder();
            for (int i = 0; i < hashBytes.Length; i++)
            {
                hashStringBuilder.Append(hashBytes[i].ToString("x2"));
            }

            return hashStringBuilder.ToString();
        }
    }

    private void HandleDisconnection()
    {
        // The null check lets one loss produce only one popup and one return timer, even though
        // Update sees the closed state every frame; any live popup in the shared field also blocks
        // it.
        if ((warningPopup == null))
        {
            if (gameManagerScript != null)
            {
                // Pausing keeps the game manager from acting while the connection-lost popup is
                // shown.
                gameManagerScript.isPaused = true;
            }

            warningPopupPrefab = Resources.Load<GameObject>("Popups/ConnectionLostPopup");
            warningPopup = Instantiate(warningPopupPrefab);
            DisconnectFromServer();
            StartCoroutine(ReturnToMainMenu());
        }
    }

    private IEnumerator ReturnToMainMenu()
    {
        // After five seconds the popup is removed and the Login scene is loaded; clearing the
        // field lets a later loss show a new popup.
        yield return new WaitForSeconds(5f);
        Destroy(warningPopup);
        SceneController.LoadSelectedScene("Login");
        warningPopup = null;
        if (gameManagerScript != null)
        {
            gameManagerScript.isPaused = false;
        }
    }


    /// <summary>
    /// async void: the caller cannot await it, and failures are reported only through the popup.
    /// </summary>
    public async void PostRequestWithHeader(string endPoint, string successMessage, bool isDeleteAccount)
    {
        string url = baseApiURL + endPoint;
        string warningMessage = "";
        try
        {
            using (HttpClient httpClient = new HttpClient())
            {
                if (isDeleteAccount)
                {
                    warningPopupPrefab = Resources.Load<GameObject>("Popups/DeleteAccountPopup");
                }
                else
                {
                    warningPopupPrefab = Resources.Load<GameObject>("Popups/CancelSubscriptionPopup");
                }

                // The popup appears before the request, with its spinner visible and its buttons
                // hidden until the reply arrives.
                warningPopup = Instantiate(warningPopupPrefab);

                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Content-Type", "application/json");
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + idToken);
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("X-App-Version", Application.version);
                
                // The body carries only the player id, for both account deletion and subscription
                // cancellation.
                CancelSubscriptionRequestData data = new CancelSubscriptionRequestData()
                {
                    player_id = userID
                };


                string jsonData = JsonUtility.ToJson(data);
                HttpContent content = new StringContent(jsonData, Encoding.UTF8, "application/json");

                HttpResponseMessage response = await httpClient.PostAsync(url, content);
                string responseBody = await response.Content.ReadAsStringAsync();
                Debug.Log(responseBody);
               

                if (response.IsSuccessStatusCode)
                {
                    
                    warningMessage = successMessage;
                    // Account deletion also logs out through mainMenuManagerScript, which must
                    // already be set by GetReferences.
                    if (isDeleteAccount)
                    {
                        mainMenuManagerScript.Logout();
                    }
                }
                else
                {
                    // A failed request is expected to return a JSON body with an Error array; only
                    // its first entry is shown.
                    PublicApiRequestResponse errorMessage = JsonUtility.FromJson<PublicApiRequestResponse>(responseBody);
                    warningMessage = errorMessage.Error[0];
                }
                warningPopup.GetComponentInChildren<TextMeshProUGUI>().text = warningMessage;
                // Includes inactive children, so the hidden buttons are found and switched on
                // while every object named with "Spinner" is turned off.
                Transform[] allChildren = warningPopup.transform.GetComponentsInChildren<Transform>(true);
                foreach (Transform child in allChildren)
                {
                    if (child.name.Contains("Spinner"))
                    {
                        child.gameObject.SetActive(false);
                    }

                    if (child.name.Contains("Button"))
                    {
                        child.gameObject.SetActive(true);
                    }
                }
               
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"Error: {e.Message}");
            warningPopup.GetComponentInChildren<TextMeshProUGUI>().text = "Something went wrong. Please contact Numero support.";
            Transform[] allChildren = warningPopup.transform.GetComponentsInChildren<Transform>(true);
            foreach (Transform child in allChildren)
            {
                if (child.name.Contains("Spinner"))
                {
                    child.gameObject.SetActive(false);
                }

                if (child.name.Contains("Button"))
                {
                    child.gameObject.SetActive(true);
                }
            }
        }
    }

    /// <summary>
    /// The status code is not checked; the body is parsed the same way on success or failure, so
    /// callers read the returned fields.
    /// </summary>
    public async Task<SignInWithBackendResponse> SignInWithBackend()
    {
        string url = baseApiURL + "/token/login";
        try
        {
            using (HttpClient httpClient = new HttpClient())
            {

                
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Content-Type", "application/json");
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + idToken);
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("X-App-Version", Application.version);
                
                // The request body is empty; the identity travels only in the Authorization
                // header.
                HttpContent content = new StringContent("");


                HttpResponseMessage response = await httpClient.PostAsync(url, content);
                string responseBody = await response.Content.ReadAsStringAsync();


                return JsonUtility.FromJson<SignInWithBackendResponse>(responseBody);

            }
        }
        catch (Exception e)
        {
            // Exceptions become a response whose Error array holds one entry, the exception
            // message, so callers check Error rather than catching.
            SignInWithBackendResponse response = new SignInWithBackendResponse();
            response.Error = new string[1];
            response.Error[0] = e.Message;
            return response;
        }
    }

    public async Task<PublicApiRequestResponse> SetGameVersionOnFirestore()
    {
        string url = baseApiURL + "/account/game-version";
        try
        {
            using (HttpClient httpClient = new HttpClient())
            {

                
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Content-Type", "application/json");
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + idToken);
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("X-App-Version", Application.version);
                
                SetGameVersionRequestData data = new SetGameVersionRequestData();

                // The email comes from PlayerPrefs, not from the static playerEmail field.
                data.email = PlayerPrefsHandler.GetStringValue(PlayerPrefsHandler.EMAIL);

                
                string jsonData = JsonUtility.ToJson(data);
                HttpContent content = new StringContent(jsonData, Encoding.UTF8, "application/json");

                HttpResponseMessage response = await httpClient.PostAsync(url, content);
                string responseBody = await response.Content.ReadAsStringAsync();


                // Parsed the same way whatever the status code.
                return JsonUtility.FromJson<PublicApiRequestResponse>(responseBody);

            }
        }
        catch (Exception e)
        {
            // Same error shape as SignInWithBackend: one Error entry holding the exception
            // message.
            PublicApiRequestResponse response = new PublicApiRequestResponse();
            response.Error = new string[1];
            response.Error[0] = e.Message;
            return response;
        }
    }

    public string GetBaseURL()
    {
        return baseApiURL;
    }

    public void CancelExistingGame()
    {
        // The message is built before sessionID is cleared, so the server still receives the
        // session being cancelled.
        SendMessageToServer("cancelExistingGame", null);
        sessionID = "";

    }

    private void ShowGeneralErrorPopup(string message)
    {
        warningPopupPrefab = Resources.Load<GameObject>("Popups/GeneralErrorPopup");
        // Replaces the shared warningPopup reference, so HandleDisconnection sees this popup while
        // it is alive.
        warningPopup = Instantiate(warningPopupPrefab);

        warningPopup.GetComponentInChildren<GeneralErrorAnimation>().SetMessageText(message);
        // HidePopup runs as a coroutine on this component, so StopAllCoroutines in the resync,
        // getLastPlayedLevels, createGame and joinGameFailed handlers also stops it.
        StartCoroutine(warningPopup.GetComponentInChildren<GeneralErrorAnimation>().HidePopup());
    }
}
