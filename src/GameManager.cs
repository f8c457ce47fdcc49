/*
 * Turns server messages and local turn events into changes in the card-game scene: the hands, the
 * centre stacks, the take area and the score and turn HUD. Turn and opponent-move methods rebuild
 * or move cards by cloning templates from playerManagerScript. Undo methods reverse one action
 * each, using snapshots carried in the message, and lower actionManagerScript.numberOfActions by
 * one. Resync and popup methods handle reconnects and ends of games. Centre stacks are addressed
 * by child index, so after most changes ReorderStacks runs again, often delayed, because Unity's
 * Destroy only takes effect at the end of the frame.
 */
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Assets.Scripts;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class GameManager : MonoBehaviour
{
	// script references for scene
	public ServerCommunication serverCommunicationScript;
	public CameraTransitionManager cameraTransitionManagerScript;
    public PlayerManager playerManagerScript;
    public ActionManager actionManagerScript;
    public DragDropManager dragDropManagerScript;
    public CentreCards centreCardsScript;
    public PlayerHand playerHandScript;
	public HistoryManager HistoryManagerScript;
    public ScoreManager scoreManagerScript;

	// game object references
    public Transform playerHand;
    public Transform opponentHand;
    public Transform opponentWinStack;
    public Transform centre;
    public Transform takeArea;
    public GameObject stackPrefab;
    public GameObject cardPrefab;
    public GameObject deckObject;

    // global variables
    public bool isPaused = false;
    public bool isAnythingAnimating = false;
    public bool isLastTurn = false;
    /// <summary>
    /// Set once in Start from the active scene's name.
    /// </summary>
    public currentScene currentScene;

	[SerializeField] private GameObject optionsMenuPanel;

    // players info hud
    [Header("Players Info")]
    public TextMeshProUGUI playerNameLabel;
    public TextMeshProUGUI playerScore;
    public TextMeshProUGUI playerVictoryConditions;
    public TextMeshProUGUI opponentNameLabel;
    public TextMeshProUGUI opponentScore;
    public TextMeshProUGUI opponentVictoryConditions;

    [Header("Turn indicator")]
    [SerializeField] private Image[] opponentTurnIndicator;
    [SerializeField] private Image[] playerTurnIndicator;

    // end game display fields
    [Header("End game panel")]
    public GameObject endGameButton;
    public GameObject endGamePanel;
    public TextMeshProUGUI victoryConditionsText;
    public TextMeshProUGUI myScoreText;
    public TextMeshProUGUI opponentScoreText;
    public TextMeshProUGUI endGameMessageText;
    public GameObject wrapUpPanel;
    public TextMeshProUGUI centreCardsWrapUpText;
    public TextMeshProUGUI penaltiesWrapUpText;
    public TextMeshProUGUI bonusWrapUpText;

	// pop up references
	[Header("Popup Warning")]
	[SerializeField] private GameObject popupWarning;
	[SerializeField] private TMP_Text popupMessage;
	[SerializeField] private GameObject popupWarningHideButton;
	[SerializeField] private GameObject popupWarningReturnButton;
	[SerializeField] private GameObject abandonGameButton;
	[SerializeField] private GameObject spinner;
	[SerializeField] private GameObject promptAbandonGameConfirmPanel;

    /// <summary>
    /// Any scene whose name contains "Multiplayer" selects MULTIPLAYER; every other scene is
    /// treated as SOLITAIRE.
    /// </summary>
    private void Start() {
        // get current scene
        if(SceneManager.GetActiveScene().name.Contains("Multiplayer")) {
            currentScene = currentScene.MULTIPLAYER;
        } else {
            currentScene = currentScene.SOLITAIRE;
        }

        // invokes wait a bit then calls function
        Invoke("GetServerHandler", 1f);
        Invoke("SetUpGame", 2f);    }

    private void GetServerHandler() {
        // GameObject.Find matches the exact object name and returns null if it is absent, in which
        // case GetComponent throws.
        serverCommunicationScript = GameObject.Find("Server Communication Manager").GetComponent<ServerCommunication>();
    }

    private void SetUpGame() {
        playerNameLabel.text = ServerCommunication.playerName;
        playerVictoryConditions.text = ServerCommunication.victoryConditions;
        // The player side is shown green first. In multiplayer the next branch overwrites it with
        // the real turn owner.
        UpdateTurnIndicator(true);

        // show opponent info if not playing solo mode
        if(currentScene == currentScene.MULTIPLAYER) {
            UpdateTurnIndicator(playerManagerScript.isMyTurn);
            opponentNameLabel.text = ServerCommunication.opponentName;
            opponentVictoryConditions.text = ServerCommunication.victoryConditions;
        }
    }

    ///////////////////
    /// TURN CONTROLLER
    ///////////////////

    private void UpdateTurnIndicator(bool isMyTurn) {
        if(isMyTurn) {
            ChangeIndicatorColor(playerTurnIndicator, Color.green);
            if(currentScene == currentScene.MULTIPLAYER) {
                ChangeIndicatorColor(opponentTurnIndicator, Color.red);
            }
        } else {
            ChangeIndicatorColor(opponentTurnIndicator, Color.green);
            ChangeIndicatorColor(playerTurnIndicator, Color.red);
        }
    }
    /// <summary>
    /// An empty array is a no-op; a null array throws on Length.
    /// </summary>
    private void ChangeIndicatorColor(Image[] indicators, Color color) {
        for(int i = 0; i < indicators.Length; i++) {
            indicators[i].color = color;
        }
    }

    /**
        end turn sequence which includes:
        - update player score
        - draw cards
        - update turn indicator
        - reorder the stacks
    */
    public void EndTurn(int[] cardsToDraw, bool isMyTurn, int score, bool isDeckEmpty) {
        // A server-reported empty deck hides the deck object; nothing here shows it again.
        if(isDeckEmpty) {
            deckObject.SetActive(false);
        }

        playerManagerScript.isMyTurn = isMyTurn;
        UpdatePlayerScore("player", score);

        // draw cards if any from server
        if(cardsToDraw != null) {
            playerManagerScript.DrawCards(cardsToDraw);
        }

        // The indicator always moves to the opponent here, even though
        // playerManagerScript.isMyTurn takes the passed value.
        UpdateTurnIndicator(false);
        StartCoroutine(DelayReorderCentre(0.5f)); // delay to cater for player exact re-ordering

    }
    /**
        start of turn sequence
    */
    public void StartTurn(int cardsToDraw, bool isMyTurn, int score, bool isDeckEmpty) {
        if(isDeckEmpty) {
            deckObject.SetActive(false);
        }

        // Only the opponent's score is updated at the start of the local turn; EndTurn updates the
        // local player's score.
        UpdatePlayerScore("opponent", score);
        playerManagerScript.isMyTurn = isMyTurn;
        playerManagerScript.DealCardsToOpponent(cardsToDraw);
        // Logs the opponent's finished turn into the history as a coroutine, so the entry may land
        // a frame or more later.
        StartCoroutine(actionManagerScript.AddHistoryEntry(true));
        UpdateTurnIndicator(true);
        StartCoroutine(DelayReorderCentre(0.5f));
    }

    public void UpdatePlayerScore(string player, int score) {
        // Any label containing "opponent" updates the opponent score; every other string,
        // including an empty one, updates the player's score.
        if(player.Contains("opponent")) {
            opponentScore.text = score.ToString();
        } else {
            playerScore.text = score.ToString();
        }
    }

    /////////////////
    /// OPPONENT MOVES
    /////////////////
    private IEnumerator MoveCardToPosition(Transform card) {
        // Slides the card to its parent's local origin over 0.15s while the flip animation plays.
        float elapsedTime = 0;
        float waitTime = 0.15f;
        Vector3 startPos = card.localPosition;
        Vector3 targetPos = Vector3.zero; // 0,0,0

        // start of discard animation;
        card.GetChild(0).GetComponent<Animation>().Play("BottomFirst");
        while (elapsedTime < waitTime) {
            card.localPosition = Vector3.Lerp(startPos, targetPos, (elapsedTime / waitTime));
            elapsedTime += Time.deltaTime;
            yield return null;
        }

        // wait until animation is finish before returning card to standard position
        yield return new WaitUntil(() => !card.GetChild(0).GetComponent<Animation>().isPlaying); 
        card.localPosition = Vector3.zero;
    }

    /// <summary>
    /// Plays an opponent discard. A new stack is created in the centre, seeded with the card's
    /// operation and value as both starting and current state. A clone of the card template is put
    /// at the opponent's hand slot, and that slot is destroyed. The card is then animated to the
    /// stack's centre.
    /// </summary>
    public void OpponentDiscard(int cardID, int positionInHand, Vector3 targetPosition) {
        GameObject cardFromServer = playerManagerScript.GetCard(cardID);


        GameObject instance = Instantiate(stackPrefab, centre, true);
        instance.transform.position = targetPosition;

        Stack instanceScript = instance.GetComponent<Stack>();
        CardController cardFromServerScript = cardFromServer.GetComponent<CardController>();
        instanceScript.startingOperation = cardFromServerScript.card.operation;
        instanceScript.operation = cardFromServerScript.card.operation;
        instanceScript.startingValue = cardFromServerScript.card.value;
        instanceScript.value = cardFromServerScript.card.value;

        GameObject newCard = Instantiate(cardFromServer, instance.transform);
        newCard.transform.position = opponentHand.GetChild(positionInHand).transform.position;
        Destroy(opponentHand.GetChild(positionInHand).gameObject);
        // The card is already a child of the stack. Re-parenting with true keeps the world
        // position just copied from the hand slot, so the animation starts there.
        newCard.transform.SetParent(instance.transform, true);

        newCard.GetComponent<CardController>().wasPlayed = true;
        newCard.GetComponent<BoxCollider>().enabled = false;

        string entry;
        // Names containing "--" go through the fraction formatter. Other names drop the clone
        // suffix and get a closing colour tag, for example "7(Clone)" becomes "7</color>".
        if (newCard.name.Contains("--")) {
            entry = actionManagerScript.CreateFractionString(newCard.name);
        } else {
            entry = newCard.name.Replace("(Clone)", "") + "</color>";
        }
        actionManagerScript.PopulateEntry("Discard", entry);
        StartCoroutine(MoveCardToPosition(newCard.transform));
        // The 1s wait outlasts the 0.15s slide before the centre is reordered.
        StartCoroutine(DelayReorderCentre(1));
    }

    /// <summary>
    /// Clones the played card at the opponent's hand slot, destroys that slot and passes the clone
    /// to the shared Build routine for the target stack.
    /// </summary>
    public void OpponentBuild(int cardID, int positionInHand, GameObject parent) {
        GameObject buildCard = Instantiate(playerManagerScript.GetCard(cardID));
        buildCard.transform.position = opponentHand.GetChild(positionInHand).position;

        Destroy(opponentHand.GetChild(positionInHand).gameObject);
        buildCard.GetComponent<CardController>().wasPlayed = true;
        buildCard.GetComponent<BoxCollider>().enabled = false;

        actionManagerScript.Build(buildCard, parent, false);
    }

    /// <summary>
    /// Both indices are sibling positions under centre, so they address the intended stacks only
    /// while this client's centre order matches the sender's.
    /// </summary>
    public void OpponentJoin(int selectedStackIndex, int otherStackIndex) {
        GameObject selectedStack = centre.GetChild(selectedStackIndex).gameObject;
        GameObject otherStack = centre.GetChild(otherStackIndex).gameObject;
        actionManagerScript.Join(selectedStack, otherStack, false);
    }

    /// <summary>
    /// Same pattern as OpponentBuild: clone at the hand slot, remove the slot, then hand off to
    /// AddToTake.
    /// </summary>
    public void OpponentAddCardToTake(int cardID, int cardPositionInHand) {
        GameObject cardFromServer = Instantiate(playerManagerScript.GetCard(cardID));

        cardFromServer.transform.position = opponentHand.GetChild(cardPositionInHand).position;
        Destroy(opponentHand.GetChild(cardPositionInHand).gameObject);

        actionManagerScript.AddToTake(cardFromServer, false);
    }

    public void OpponentAddStackToTake(int stackIndexInCentre) {
        GameObject stack = centre.GetChild(stackIndexInCentre).gameObject;

        actionManagerScript.AddToTake(stack, false);
    }


    /// <summary>
    /// Moves whatever is in the take area to the opponent's win stack.
    /// </summary>
    public void OpponentAddToWinStack() {
        StartCoroutine(actionManagerScript.SendToWinStack(takeArea, opponentWinStack));
    }

    /// <summary>
    /// Undoes a discard: the single-card stack at currentIndex is replaced by a fresh clone of the
    /// card, animated back into the hand of whoever holds the turn at its previous index.
    /// </summary>
    public void UndoDiscard(UndoDiscardMessage msg) {
        Transform currentParent = centre.GetChild(msg.currentIndex);
        Transform newCard = Instantiate(playerManagerScript.GetCard(msg.cardID).transform);
		newCard.position = currentParent.position;

        Transform newParent;
		if (playerManagerScript.isMyTurn) {
			newParent = playerHand;
            // A card with no operation counts as a number card. Undoing it on the local turn lets
            // another number card be played and hides the submit button.
            if (newCard.GetComponent<CardController>().card.operation == ""){
                dragDropManagerScript.hasPlayedNumberCard = false;
                actionManagerScript.submitButton.SetActive(false);
            }
		} else {
			newParent = opponentHand;
		}

		StartCoroutine(actionManagerScript.MoveAndAnimate(newCard, newParent, true, default, msg.previousIndex));
		Destroy(currentParent.gameObject);
		actionManagerScript.numberOfActions -= 1;
		// Runs in the same frame as Destroy, so the removed stack may still be counted until the
		// frame ends.
		centreCardsScript.ReorderStacks();
    }

    /// <summary>
    /// Returns the item at currentIndex in the take area. If previousParent contains "Hand" it goes
    /// to the current player's hand; otherwise it goes to the centre.
    /// </summary>
    public void UndoAddToTakeArea(UndoAddToTakeAreaMessage msg) {
        Transform currentParent = takeArea;
        Transform newParent;
        if(msg.previousParent.Contains("Hand")) {
            if(playerManagerScript.isMyTurn) {
                newParent = playerHand;
                actionManagerScript.hasAnswerInTakeArea = false;
            } else {
                newParent = opponentHand;
            }
        } else {
            newParent = centre;
        }

        Transform card = currentParent.GetChild(msg.currentIndex);

        // Stacks are skipped by name because the number-card check reads a CardController, which
        // the code only reads from cards.
        if(!card.name.Contains("Stack") && card.GetComponent<CardController>().card.operation == "") {
            dragDropManagerScript.hasPlayedNumberCard = false;
            actionManagerScript.submitButton.SetActive(false);
        }

        // Assumes the most recent take-area addition is undone first. An empty stackValues list
        // makes RemoveAt(-1) throw.
        actionManagerScript.stackValues.RemoveAt(actionManagerScript.stackValues.Count - 1);

        // Re-enables the collider so the returned item can be dragged again.
        card.GetComponent<BoxCollider>().enabled = true;


        StartCoroutine(actionManagerScript.MoveAndAnimate(card, newParent, true, default, msg.previousIndex));
        // Flattens the item's local y and reorders after the default 0.4s, once the move has
        // begun.
        StartCoroutine(DelayReorderCentre(null, card));
        actionManagerScript.numberOfActions -= 1;
        centreCardsScript.ReorderStacks();
    }

    /// <summary>
    /// Optionally zeroes selectedStack's local y right away, then waits (0.4s when waitTime is
    /// null) before reordering the centre.
    /// </summary>
    public IEnumerator DelayReorderCentre(float? waitTime = null, Transform selectedStack = null) {
        if(selectedStack != null) {
            Vector3 position = selectedStack.localPosition;
            position.y = 0;
            selectedStack.localPosition = position;
        }

        if(!waitTime.HasValue) {
            waitTime = 0.4f;
        }

        yield return new WaitForSeconds(waitTime.Value);
        centreCardsScript.ReorderStacks();
    }

    /// <summary>
    /// Undoes a build by taking the top card, which is the last child, off the stack at
    /// currentIndex. A clone is sent to the current player's hand. The stack's fields are restored
    /// from the otherStack snapshot in the message.
    /// </summary>
    public void UndoBuild(UndoBuildMessage msg) {
        Transform currentParent = centre;
        Transform newParent;

        if (playerManagerScript.isMyTurn) {
            newParent = playerHand;
        } else {
            newParent = opponentHand;
        }

        Debug.Log(msg.currentIndex);
        Transform currentStack = currentParent.GetChild(msg.currentIndex);
        Transform newCard = Instantiate(playerManagerScript.GetCard(msg.cardID).transform);
        // The clone starts where the removed top card sat, so the animation looks like that card
        // leaving the stack.
        newCard.position = currentStack.GetChild(currentStack.childCount - 1).position;

        StartCoroutine(actionManagerScript.MoveAndAnimate(newCard, newParent, true, default, msg.previousIndex));
        newCard.SetSiblingIndex(msg.previousIndex);

        Destroy(currentStack.GetChild(currentStack.childCount-1).gameObject);

        Stack stackComponents = currentStack.GetComponent<Stack>();
        stackComponents.hasChangedThisTurn = msg.otherStack.hasChangedThisTurn;
        stackComponents.operation = msg.otherStack.operation;
        stackComponents.startingOperation = msg.otherStack.startingOperation;
        stackComponents.startingValue = msg.otherStack.startingValue;
        stackComponents.value = msg.otherStack.value;
        stackComponents.hasNewCards = msg.otherStack.hasNewCards;
        // The cardsToExpand entry is removed right away. The matching stackedCards and newCards
        // entries are removed 0.3s later by DelayCardRemove.
        stackComponents.cardsToExpand.RemoveAt(stackComponents.cardsToExpand.Count - 1);
        StartCoroutine(DelayCardRemove(stackComponents));


        if (newCard.GetComponent<CardController>().card.operation == "") {
            dragDropManagerScript.hasPlayedNumberCard = false;
            actionManagerScript.submitButton.SetActive(false);
        }

        actionManagerScript.numberOfActions -= 1;
    }

    /// <summary>
    /// Removes the last entry of both lists after 0.3s. Both must be non-empty by then, or RemoveAt
    /// throws.
    /// </summary>
    private IEnumerator DelayCardRemove(Stack stack) {

        yield return new WaitForSeconds(0.3f);
        stack.stackedCards.RemoveAt(stack.stackedCards.Count - 1);
        stack.newCards.RemoveAt(stack.newCards.Count-1);
    }

    /// <summary>
    /// Splits the joined stack at currentIndex back into the two stacks recorded in the message,
    /// then restores their sibling positions.
    /// </summary>
    public void UndoJoin(UndoJoinMessage msg) {
        Transform currentParent = centre.GetChild(msg.currentIndex);

        GameObject selectedStack = CreateStack(msg.selectedStack);
        // joinedStacksData is popped in last-in, first-out order, so undoing joins out of order
        // would pair a stack with the wrong expansion data.
        selectedStack.GetComponent<Stack>().cardsToExpand = new List<List<int>>(actionManagerScript.joinedStacksData.Last());
        actionManagerScript.joinedStacksData.RemoveAt(actionManagerScript.joinedStacksData.Count-1);

        foreach (Transform child in currentParent) {
            // Places the selected stack where its first original card sits inside the joined
            // stack. Every child must have a CardController, and if several IDs match, the last
            // one wins.
            if (child.GetComponent<CardController>().card.cardID == msg.selectedStack.prevID[0]) {
                selectedStack.transform.position = child.position;
            }
        }

        GameObject otherStackCard = CreateStack(msg.otherStack);
        otherStackCard.transform.position = currentParent.transform.position;
        // The other stack takes a copy of the joined stack's expansion list minus its final entry.
        otherStackCard.GetComponent<Stack>().cardsToExpand = new List<List<int>>(currentParent.GetComponent<Stack>().cardsToExpand);
        otherStackCard.GetComponent<Stack>().cardsToExpand.RemoveAt(otherStackCard.GetComponent<Stack>().cardsToExpand.Count - 1);

        Destroy(currentParent.gameObject);


        selectedStack.transform.SetSiblingIndex(msg.previousIndex);
        otherStackCard.transform.SetSiblingIndex(msg.previousIndexOther);

        StartCoroutine(DelayReorderCentre());
        actionManagerScript.numberOfActions -= 1;
        centreCardsScript.ReorderStacks();
    }


    /// <summary>
    /// Builds a centre stack from a snapshot. If prevID is non-empty it is used; otherwise
    /// currentID is used. For example, prevID {3,5} yields cards 3 then 5 in that child order.
    /// </summary>
    private GameObject CreateStack(StackState stackValues) {
        GameObject instance = Instantiate(stackPrefab, centre, true);
        Stack instanceScript = instance.GetComponent<Stack>();
        instanceScript.startingOperation = stackValues.operation;
        instanceScript.operation = stackValues.operation;
        instanceScript.startingValue = stackValues.value;
        instanceScript.value = stackValues.value;
        // Clears whatever the prefab carries so that callers can assign cardsToExpand themselves.
        instanceScript.cardsToExpand.Clear();

        int[] cardIDs = stackValues.prevID != null && stackValues.prevID.Length>0 ? stackValues.prevID : stackValues.currentID;

        foreach (int cardValue in cardIDs) {
            GameObject newCard = Instantiate(playerManagerScript.GetCard(cardValue), instance.transform);
            newCard.GetComponent<CardController>().wasPlayed = true;
            newCard.GetComponent<BoxCollider>().enabled = false;   // disable cards in stack
        }

        return instance;
    }

    /// <summary>
    /// Fills the end panel from the server result. When the victory condition is "cards", card
    /// counts are used as scores and the bonus line is hidden; any other condition uses points.
    /// </summary>
    public void DisplayEndGamePanel(EndGameMessage msg, bool isWinner) {
		endGamePanel.SetActive(true);
        string winnerScore, loserScore;

        string penatlySummary = "Penalty: ";

        if(msg.victoryConditions.Equals("cards")) {
            winnerScore = msg.winnerCards.ToString();
            loserScore = msg.loserCards.ToString();
            bonusWrapUpText.gameObject.SetActive(false);
        } else {
            winnerScore = msg.winnerScore.ToString();
            loserScore = msg.loserScore.ToString();
        }

        // A non-zero penalty such as 5 reads "Penalty: -5 applied to" plus the name; zero reads
        // "No penalties applied".
        penatlySummary += msg.penaltyScore != 0 ? "-" + msg.penaltyScore.ToString() + " applied to " +  msg.penaltyName : "No penalties applied";

        centreCardsWrapUpText.text = "Centre cards: " + msg.lastTakeScore.ToString() + " added to " + msg.lastTakeName;
        penaltiesWrapUpText.text = penatlySummary;
        // The bonus amount of 10 is fixed text and is not read from the message.
        bonusWrapUpText.text = "Bonus: 10 added to " + msg.bonusName;

		if (isWinner) {
			endGameMessageText.text = "You won!";
			myScoreText.text = winnerScore;
			opponentScoreText.text = loserScore;

            if (msg.matchSurrendered) {
                wrapUpPanel.SetActive(false);
				myScoreText.text = "Your Opponent Conceded";
                victoryConditionsText.text = "";
            }

		} else {
			endGameMessageText.text = "Better Luck \nNext Time!";
			myScoreText.text = loserScore;
			opponentScoreText.text = winnerScore;

            if (msg.matchSurrendered) {
                wrapUpPanel.SetActive(false);
				myScoreText.text = "You Conceded";
                victoryConditionsText.text = "";
            }
        }
        if (!msg.matchSurrendered) {
            victoryConditionsText.text = ServerCommunication.victoryConditions;
        }
    }

    /// <summary>
    /// Both score labels show the single shared tie score.
    /// </summary>
    public void DisplayTieGamePanel(TieMessage msg) {
        endGamePanel.SetActive(true);
        endGameMessageText.text = "Tie Game!";
        myScoreText.text = msg.score.ToString();
        opponentScoreText.text = msg.score.ToString();
    }

	/////////////////////
	/// POP UP WARNINGS
	/////////////////////

	// HANDLE RESYNCING OF PLAYERS BACK INTO CURRENT GAME
	public void ResyncGame(ResumeGameMessage msg, string warningMessage) {
        // first reset entire centre state for fresh sync up
		ClearChildren(playerHand);
		// Wipes all four card containers first. Destroy is deferred, so the old children still
		// exist this frame while new ones are added.
		ClearChildren(opponentHand);
		ClearChildren(centre);
		ClearChildren(takeArea);

        // The number-card flag comes from the server so the resumed turn keeps its limit.
        dragDropManagerScript.hasPlayedNumberCard = msg.hasPlayedNumberCard;
        playerManagerScript.ResetDiscardedWildCards();

		actionManagerScript.hasAnswerInTakeArea = false;
		actionManagerScript.isTaking = false;
		actionManagerScript.ClearHistoryEntryList();
		actionManagerScript.numberOfActions = 0;
        actionManagerScript.stackValues.Clear();

		playerManagerScript.DrawCards(msg.playerCards);
		playerManagerScript.DealCardsToOpponent(msg.opponentCards);
		playerManagerScript.isMyTurn = msg.isMyTurn;

		playerScore.text = msg.playerScore.ToString();
		opponentScore.text = msg.opponentScore.ToString();
        UpdateTurnIndicator(playerManagerScript.isMyTurn);
        opponentNameLabel.text = msg.opponentName;

		// Stacks are created in message order, which sets their centre sibling order.
		foreach(StackState stackValue in msg.centrePiles) {
			CreateStack(stackValue);
		}

		// The popup shows only the hide button, so after a resync the player can dismiss it but
		// not leave from it.
		popupWarning.SetActive(true);
		popupMessage.text = warningMessage;
		popupWarningHideButton.SetActive(true);
		popupWarningReturnButton.SetActive(false);
		abandonGameButton.SetActive(false);

		spinner.SetActive(false);
		// Clearing this static flag ends the resume state kept on ServerCommunication.
		ServerCommunication.resumingDisconnection = false;

        StartCoroutine(DelayReorderCentre());
    }

    

    private void ClearChildren(Transform parent) {
		// Iterates backwards by index; each Destroy is deferred, so the count does not change
		// during the loop.
		for(int i = parent.childCount-1; i >= 0; i--) {
			Destroy(parent.GetChild(i).gameObject);
		}
	}
	/// <summary>
	/// A blocking popup with no hide or return button, only the abandon option and a spinner.
	/// </summary>
	public void PauseGameOnDisconnection() {
		popupWarning.SetActive(true);
		popupMessage.text = "Waiting for other player to reconnect...";
		popupWarningHideButton.SetActive(false);
		popupWarningReturnButton.SetActive(false);
		abandonGameButton.SetActive(true);
		spinner.SetActive(true);
	}
	public void ExistingGameCancelled() {
		popupWarning.SetActive(true);
		popupMessage.text = "Other player cancelled the game.";
		popupWarningReturnButton.SetActive(true);
		abandonGameButton.SetActive(false);
		spinner.SetActive(false);
        // Clears the stored session ID so the cancelled game is not resumed.
        ServerCommunication.sessionID = "";
	}
    /// <summary>
    /// Notifies the server before leaving for the main menu.
    /// </summary>
    public void PromptAbandonGameConfirm() {
        serverCommunicationScript.CancelExistingGame();
        cameraTransitionManagerScript.LoadScene("MainMenu");
    }
    public void PromptAbandonGameCancel() {
        promptAbandonGameConfirmPanel.SetActive(false);
    }
    public void AbandonGame() {
        promptAbandonGameConfirmPanel.SetActive(true);
    }

    public void HidePopupWarningHelper() {
        actionManagerScript.HidePopupWarning(); 
    }

    /////////////
    /// OPTIONS 
    /////////////
	public void ToggleOptionsMenu() {
		// The panel and isPaused are toggled separately. They stay in step only if they start
		// matching, with the panel hidden and isPaused false.
		optionsMenuPanel.SetActive(!optionsMenuPanel.activeInHierarchy);
        isPaused = !isPaused;       

    }
    /////////////
    /// HISTORY
    /////////////
    public void AddOpponentHistoryEntry(HistoryEntryMessage msg) {
        HistoryManagerScript.AddNewEntry(msg.playerName, msg.actions, msg.details);
    }


    /// Basic checksum functions to debug de-syncing

    public string GenerateChecksum() {
        // Summarises the card IDs in the hand, centre and take area for comparing client states.
        // For example, hand 1,2, centre stacks {3,4} and {5}, and a loose take card 6 give
        // P:(1,2)|C:((3,4),(5))|T:((6)).
        string[] checksumArr = new string[3] {
            ChecksumEntry(playerHand),
            ChecksumEntry(centre),
            ChecksumEntry(takeArea)
        };

        return string.Format("P:({0})|C:(({1}))|T:(({2}))", checksumArr[0], checksumArr[1], checksumArr[2]);
    }

    private string ChecksumEntry(Transform parent) {
        string entry = "";

        // A parent whose name contains "Player" is read as a flat card list. Any other parent is
        // read as a mix of stacks and loose cards.
        if(parent.name.Contains("Player")) {
            int childCount = parent.childCount;
            for(int i = 0; i < childCount; i++) {
                CardController cardController = parent.GetChild(i).GetComponent<CardController>();
                entry += cardController.card.cardID.ToString();
                if(i < childCount-1) {
                    entry += ",";
                }
            }
        } else {
            foreach(Transform child in parent) {
                if(child.name.Contains("Stack")) {
                    for(int i = 0; i < child.childCount; i++) {
                        CardController cardController = child.GetChild(i).GetComponent<CardController>();
                        entry += cardController.card.cardID.ToString();
                        if(i < child.childCount - 1) {
                            entry += ",";
                        }
                    }
                } else {
                    CardController cardController = child.GetComponent<CardController>();
                    entry += cardController.card.cardID.ToString();
                }
                // Groups are separated using the sibling index, so no separator follows the last
                // child.
                if(child.GetSiblingIndex() < parent.childCount - 1) {
                    entry += "),(";
                }
            }
        }
        return entry;
    }

    //////////
    /// SOLITAIRE
    /// 
    public IEnumerator EndSolitareGame() {
        // The 1.5s delay lets the final move play before the panel covers the board.
        yield return new WaitForSeconds(1.5f);
        endGamePanel.SetActive(true);
        endGameMessageText.text = "Congratulations! \nYou've beat the game!";
        victoryConditionsText.text = scoreManagerScript.isForPoints ? "points" : "cards";
        // Shows total points or cards in the win pile, matching the label set on the line above.
        myScoreText.text = (scoreManagerScript.isForPoints ? scoreManagerScript.totalPoints : scoreManagerScript.totalCardsInWinPile).ToString();
    }

	/// <summary>
	/// Always false outside scenes whose name contains "Multiplayer", even if a panel is open.
	/// </summary>
	public bool IsPopupOpen() {
        if(SceneManager.GetActiveScene().name.Contains("Multiplayer")) {
            if(popupWarning.activeInHierarchy) {
                return true;
            }
            if(promptAbandonGameConfirmPanel.activeInHierarchy) {
                return true;
            }
            if(endGamePanel.activeInHierarchy) {
                return true;
            }
            if(optionsMenuPanel.activeInHierarchy) {
                return true;
            }
        }
        return false;
	}
}
