/*
 * Carries out a player's moves on the table and ends their turn. The moves are dropping a hand
 * card into the centre as a new stack, building a card onto a stack, joining two stacks and
 * gathering items into the take area. Act works on the pair of touching objects that Colliding
 * stores, and picks Join or Build from their names and the game rules. Each move goes to the
 * server in multiplayer, or is saved as a Move in solitaire, and adds a line to the turn's history
 * lists, which Commit sends with endTurn and AddHistoryEntry later flushes. MoveAndAnimate is the
 * shared glide-and-reparent step, so most reparenting lands about 0.15 s after the call that
 * starts it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Assets.Scripts;
using TMPro;
using UnityEngine.UI;

public class ActionManager : MonoBehaviour
{

    [Header("-- Reference to other scripts --")]
    public DragDropManager dragDropScript;
    public DeckManager deckManagerScript;
    public TakeArea takeAreaScript;
    public CentreCards centreCardsScript;
    public WinStack winStackScript;
    public ServerCommunication serverCommunicationScript;
    public GameManager gameManagerScript;
    public PlayerManager playerManagerScript;
    public CameraTransitionManager cameraTransitionManagerScript;
    public HistoryManager historyManagerScript;
    public ScoreManager scoreManagerScript;
    public StateManager stateManagerScript;

    [Header("-- Cards in action --")]
    public GameObject otherStack;
    public GameObject selectedStack;
    /// <summary>
    /// Values of the take-area items in the order AddToTake added them. Commit treats the last one
    /// as the answer, and both Commit and SendToWinStack clear the list.
    /// </summary>
    public List<float> stackValues = new List<float>();
    /// <summary>
    /// One copy of the cardsToExpand list of each stack joined this turn, added by Join and cleared
    /// at the end of Commit.
    /// </summary>
    public List<List<List<int>>> joinedStacksData = new List<List<List<int>>>();

    [Header("-- Reference to in-game objects --")]
    public GameObject centre;
    public GameObject playerHand;
    public GameObject winStack;
    public GameObject takeArea;
    public GameObject stackPrefab;
    public GameObject popupWarning;
    public TMP_Text popupMessage;

    [Header("-- Reference to buttons --")]
    public GameObject undoButton;
    public GameObject submitButton;
    public GameObject returnButton;
    public GameObject popupWarningHideButton;
    public GameObject popupWarningReturnButton;

    /// <summary>
    /// Parallel lists for the current turn's history: entry i of actionsList names a move and entry
    /// i of detailsList holds its two text parts, so they are added and removed together.
    /// </summary>
    [Header("History Entry")]
    private List<string> actionsList = new List<string>();
    private List<List<string>> detailsList = new List<List<string>>();

    [Header("-- Flags for cards --")]
    public bool isColliding = false;
    public bool isOverTakeStack = false;
    public bool isOverTable = false;
    /// <summary>
    /// Must be true for Commit to accept a take with two or more values, and is reset after each
    /// accepted turn.
    /// </summary>
    public bool hasAnswerInTakeArea = false;
    /// <summary>
    /// Set by Commit: true once the take area holds any value, false when it is empty.
    /// </summary>
    public bool isTaking;

    public bool isGameOver = false;
    /// <summary>
    /// Moves made this turn. Update hides the undo button and resets this to zero whenever it is
    /// zero or below, or it is not this player's turn.
    /// </summary>
    public int numberOfActions = 0;
    public bool isAnythingAnimating = false;

    void Awake() {
        // Time.timeScale is global and survives scene loads, so a scene left while a popup had it
        // at zero would otherwise start frozen.
        Time.timeScale = 1;
    }

    private void Start()
    {
        // Looked up by object name at start, replacing any value set in the Inspector.
        serverCommunicationScript = GameObject.Find("Server Communication Manager").GetComponent<ServerCommunication>();
    }

    // Update is called once per frame
    void Update()
    {
        // Once the drag no longer touches the stored pair, the highlight on the other stack's
        // cards is removed; selectedStack and otherStack keep their last values.
        if (isColliding == false && selectedStack != null && otherStack != null)
        {
            foreach (Transform card in otherStack.transform)
            {
                card.GetComponent<CardController>().HighlightCard(false);
            }
        }
        // Checked every frame, so undo is also hidden as soon as the turn passes to the opponent.
        if (numberOfActions <= 0 || playerManagerScript.isMyTurn == false)
        {
            undoButton.SetActive(false);
            numberOfActions = 0;
        }

        // Only allow submit button to be active when its the last turn of the game
        if (gameManagerScript.isLastTurn) {
            submitButton.SetActive(true);
        }
    }

    /// <summary>
    /// Ends the turn. A take needs at least two take-area values, hasAnswerInTakeArea set, and
    /// every value rounding to the answer; each centre stack changed this turn must also match a
    /// number card still in the hand. Any failure shows a popup and returns before the turn state
    /// is reset, so the moves, counter and stack flags stay as they are.
    /// </summary>
    public void Commit()
    {
        bool takeChecker = false, inHand;
        if (stackValues.Count > 1) // Check if validity of TAKE
        {
            if (hasAnswerInTakeArea == false)
            {
                Debug.Log("Invalid TAKE");
                ShowPopupWarning("An answer card is required (number card directly from your hand).");
                return;
            }
            foreach (float value in stackValues) // Check the values in takestack until the last, last item is always the answer
            {
                // Compares whole numbers: with values 5.6, 6.4 and answer 6 each rounds to 6 and
                // the take passes, while 5.4 rounds to 5 and fails. Mathf.Round sends halves to
                // the even number, so 6.5 rounds to 6 and 7.5 to 8. The last value is compared
                // with itself and always matches.
                if (Mathf.Round(value) == Mathf.Round(stackValues[stackValues.Count - 1]))
                {
                    takeChecker = true;
                }
                else // Invalid Take
                {
                    Debug.Log("Invalid TAKE");
                    popupWarning.SetActive(true);
                    popupMessage.text = "You’ve made an invalid move. Please undo your actions and try again!";
                    if(gameManagerScript.currentScene == currentScene.MULTIPLAYER) {
                        serverCommunicationScript.SendMessageToServer("invalidTake", null);
                    }
                    // Freezes scaled time, stalling WaitForSeconds delays and deltaTime motion
                    // until HidePopupWarning sets it back to 1. Unlike ShowPopupWarning, this path
                    // leaves the hide button and isPaused as they are.
                    Time.timeScale = 0;
                    return;
                }
            }
            isTaking = true;
        }
        else // take stack count <= 1
        {
            // A single value cannot form a take; the method returns with isTaking set to true and
            // nothing reset.
            if (stackValues.Count == 1)
            {
                Debug.Log("At least two cards necessary in the take stack");
                ShowPopupWarning("At least two cards necessary in the take stack.");
                isTaking = true;
                return;
            }
            else
            {
                // With nothing in the take area the turn is a plain end of turn, which still has
                // to pass the hand check below.
                isTaking = false;
            }
        }

        inHand = true;
        // The first changed stack with no answer in the hand leaves inHand false. With an empty
        // hand and a changed stack, inHand stays true.
        foreach (Transform slot in centre.transform) // Check if center stack that changed are still available in player's hand to check for valid bluffing
        {
            Stack stack = slot.GetComponent<Stack>();
            if (stack.hasChangedThisTurn == true && inHand == true)
            {
                foreach (Transform handCard in playerHand.transform)
                {
                    CardController handCardControllerScript = handCard.GetComponent<CardController>();
                    // Only number cards (empty operation) count, and the stack value is rounded
                    // before comparing, so a stack worth 7.2 is covered by a 7 in hand.
                    if (handCardControllerScript.card.operation == "" && Mathf.Round(stack.value) == handCardControllerScript.card.value)
                    {
                        inHand = true;
                        break;
                    }
                    else
                    {
                        inHand = false;
                    }
                }
            }
        }

        // takeChecker is only true here when the take loop above passed every value, so this
        // branch means all checks held.
        if (inHand == true && takeChecker == true && isTaking == true) // If valid TAKE, take coroutine
        {
            Debug.Log("Valid TAKE");
            // Iterates over the number of stacks inside the take area from its last stack to the first one and send them back to the player's winstack
            StartCoroutine(SendToWinStack(takeArea.transform, winStack.transform));
        }
        else
        {
            if (inHand == false)
            {
                Debug.Log("No bluffing...");
                popupWarning.SetActive(true);
                popupMessage.text = "You don't have the answer in your hand! \nPlease undo your actions and try again.";
                if (gameManagerScript.currentScene == currentScene.MULTIPLAYER) {
                    serverCommunicationScript.SendMessageToServer("bluff", null);
                }
                // Returns before the reset below, leaving the turn's moves and flags in place.
                Time.timeScale = 0;
                return;
            }
            else if(isTaking == false) // player ended their turn without taking
            {
                Debug.Log("discarded and ended");
            }
        }

        // From here the turn is accepted. startingValue takes each stack's current value as the
        // base for the next turn.
        numberOfActions = 0;
        undoButton.SetActive(false);
        submitButton.SetActive(false);
        dragDropScript.hasPlayedNumberCard = false;
        stackValues.Clear();
        foreach (Transform slot in centre.transform)
        {
            Stack stack = slot.GetComponent<Stack>();
            stack.newCards.Clear();
            stack.hasNewCards = false;
            stack.hasChangedThisTurn = false;
            stack.startingValue = stack.value;
        }

        // An empty hand after an accepted turn marks the game as over.
        if (playerHand.transform.childCount == 0)
        {
            isGameOver = true;
        }

        if (gameManagerScript.currentScene == currentScene.MULTIPLAYER) {
            // The history lists go out with endTurn here; AddHistoryEntry, started below, clears
            // them only after its 0.6 s wait.
            serverCommunicationScript.SendMessageToServer("endTurn", new { playerName = ServerCommunication.playerName, actions = actionsList, details = detailsList });
        } else { // Solitaire
            EndSolitaireTurn();
            // Solitaire ends when the draw deck and the centre are both empty.
            if (deckManagerScript.deck.Count == 0 && centre.transform.childCount == 0) {
                StartCoroutine(gameManagerScript.EndSolitareGame());
            }
        }

        StartCoroutine(AddHistoryEntry(false));
        centreCardsScript.ReorderStacks();
        playerManagerScript.ResetDiscardedWildCards();
        joinedStacksData.Clear();
        hasAnswerInTakeArea = false;
        isTaking = false;
    }

    /// <summary>
    /// Stores the pair of touching objects for Act and for the highlight reset in Update; which one
    /// is being dragged is sorted out later in Act.
    /// </summary>
    public void Colliding(GameObject card1, GameObject card2)
    {
        isColliding = true;
        selectedStack = card1;
        otherStack = card2;
    }

    /// <summary>
    /// Moves a centre stack or a single hand card into the take area and records its value in
    /// stackValues. Objects whose name contains "Stack" are treated as stacks, anything else as a
    /// card. The solitaire Move is saved whatever shouldSendMessage is; that flag only controls the
    /// server message.
    /// </summary>
    public void AddToTake(GameObject objectToAdd, bool shouldSendMessage)
    {
        AddStackToTakeAreaMessage addStackMessage = new AddStackToTakeAreaMessage();
        AddCardToTakeAreaMessage addCardMessage = new AddCardToTakeAreaMessage();
        Move move = new Move();

        if (gameManagerScript.currentScene == currentScene.SOLITAIRE) {
            move.moveType = moveType.TO_TAKE_AREA;
            move.previousIndex = objectToAdd.transform.GetSiblingIndex();
            move.previousParent = objectToAdd.transform.parent.name;
            // The take-area index the object will have, since MoveAndAnimate appends it as the
            // last child after the glide.
            move.currentIndex = takeArea.transform.childCount;
            stateManagerScript.SaveMove(move);
        }

        // if it is a stack to be added to the take area
        if(objectToAdd.name.Contains("Stack")){
            // add value of stack as recorded in the sending player
            stackValues.Add(objectToAdd.GetComponent<Stack>().value);

            if (shouldSendMessage && gameManagerScript.currentScene == currentScene.MULTIPLAYER) {
                addStackMessage.stackIndexInCentre = objectToAdd.transform.GetSiblingIndex();
                serverCommunicationScript.SendMessageToServer("addStackToTakeArea", addStackMessage);
            }

            // Calls the animation from each card of the stack
            for(int i = objectToAdd.transform.childCount - 1; i >= 0; i--){
                objectToAdd.transform.GetChild(i).GetChild(0).GetComponent<Animation>().Play("PlayCard3");
            }
        }
        else // if it is only one card
        {
            // add value of card as recorded in the sending player
            stackValues.Add(objectToAdd.GetComponent<CardController>().card.value);
            
            if (shouldSendMessage && gameManagerScript.currentScene == currentScene.MULTIPLAYER) {
                addCardMessage.cardID = objectToAdd.GetComponent<CardController>().card.cardID;
                addCardMessage.cardPositionInHand = objectToAdd.transform.GetSiblingIndex();
                serverCommunicationScript.SendMessageToServer("addCardToTakeArea", addCardMessage);
            }

            // Calls the animation from inside the card
            objectToAdd.transform.GetChild(0).GetComponent<Animation>().Play("BendRight");
        }

        // Reparenting happens inside the coroutine about 0.15 s later; meanwhile the object
        // already has its collider off and its Rigidbody kinematic, so it cannot be picked up
        // again or moved by physics.
        StartCoroutine(MoveAndAnimate(objectToAdd.transform, takeArea.transform, true));
        // Disable hitbox for item that has been added to be taken
        objectToAdd.GetComponent<BoxCollider>().enabled = false;

        numberOfActions++;
        undoButton.SetActive(true);
        isOverTakeStack = false; // To help decide if it goes to takestack or back to the centre array
        objectToAdd.GetComponent<Rigidbody>().isKinematic = true;
    }

    /// <summary>
    /// Applies the drop stored by Colliding and returns whether it was accepted; a false result
    /// leaves the table unchanged.
    /// </summary>
    public bool Act()
    {
        // Makes selectedStack the object actually being dragged, whatever order Colliding received
        // the pair in.
        if (selectedStack != dragDropScript.selectedCard)
        {
            GameObject temp = selectedStack;
            selectedStack = otherStack;
            otherStack = temp;
        }

        // A drop on the take area only reparents at once; unlike the paths below, it does not
        // count as an action or reset isColliding.
        if (otherStack.CompareTag("Take Area"))
        {
            selectedStack.transform.SetParent(takeArea.transform);
            Debug.Log(selectedStack.name + " to take stack");
            DelaySubmitButton();
            return true;
        }
        // Check which action to proceed with, if the selected card is a stack then it can only be a Join
        if (selectedStack.name.Contains("Stack") && otherStack.name.Contains("Stack"))
        {
            // Two stacks that both carry an operation cannot be joined; if at most one has an
            // operation, the dragged stack joins onto the other.
            if (selectedStack.GetComponent<Stack>().operation != "" && otherStack.GetComponent<Stack>().operation != "")
            {
                Debug.Log("Invalid JOIN");
                return false;
            }
            else
            {
                Join(selectedStack, otherStack, true);
            }
        }
        else // check if last turn (no Build when last turn) and then check if the card is a number card to Build OR a wild card to Build
        {
            if (gameManagerScript.isLastTurn)
            {
                Debug.Log("No builds in the final play...");
                return false;
            }
            // A stack dropped on a single card is rejected.
            if (selectedStack.name.Contains("Stack") && !otherStack.name.Contains("Stack")) {
                return false;
            }
            // Wild cards skip DelaySubmitButton, so building one does not show the submit button.
            if (selectedStack.GetComponent<CardController>().card.color.Contains("WILD")) // selected card is a Wild Card, so Build it
            {
                //Wild card cannot be played on top of an operation stack
                if (otherStack.GetComponent<Stack>().operation != "")
                {
                    Debug.Log("Invalid BUILD");
                    return false;
                }
            }
            else // selected card is not WILD, so Build it
            {
                // can't move a discarded card onto a card that's not been played
                if (selectedStack.GetComponent<CardController>().wasPlayed && !otherStack.GetComponent<CardController>().wasPlayed){
                    Debug.Log("Invalid movement");
                    return false;
                }

                DelaySubmitButton();
            }
            Build(selectedStack, otherStack, true);
        }

        // Only accepted joins and builds reach here.
        numberOfActions++;
        undoButton.SetActive(true);
        isColliding = false;
        return true;
    }

    /// <summary>
    /// Shows submit but keeps it unclickable for 0.5 s of scaled time, a wait that stops while
    /// Time.timeScale is 0.
    /// </summary>
    private void DelaySubmitButton()
    {
        StartCoroutine(DelaySubmitButtonInteractable());
        submitButton.SetActive(true);
    }
    public IEnumerator DelaySubmitButtonInteractable()
    {
        submitButton.GetComponent<Button>().interactable = false;

        yield return new WaitForSeconds(0.5f);

        submitButton.GetComponent<Button>().interactable = true;
    }

    /// <summary>
    /// Puts a hand card on the table as a new single-card stack at the card's current position.
    /// finalPosition is only sent to the server; locally the stack takes the card's own position.
    /// </summary>
    public void DiscardCard(GameObject cardToPlay, Vector3 finalPosition)
    {
        gameManagerScript.isAnythingAnimating = true;

        DiscardMessage discardMessage = new DiscardMessage();
        Move move = new Move();
        if (gameManagerScript.currentScene == currentScene.MULTIPLAYER) {
            // The hand index is read here, before the card is reparented below.
            discardMessage.cardID = cardToPlay.GetComponent<CardController>().card.cardID;
            discardMessage.cardPositionInHand = cardToPlay.transform.GetSiblingIndex();
            discardMessage.targetPosX = finalPosition.x;
            discardMessage.targetPosY = finalPosition.y;
            discardMessage.targetPosZ = finalPosition.z;
        } else {
            move.moveType = moveType.DISCARD;
            move.cardID = cardToPlay.GetComponent<CardController>().card.cardID;
            move.previousIndex = cardToPlay.transform.GetSiblingIndex();
        }

        // Created as a child of centre, so the new stack is appended after the existing ones; the
        // card is moved into it and centred with a zero local position.
        GameObject cardStack = Instantiate(stackPrefab, centre.transform);
        cardStack.transform.position = cardToPlay.transform.position;
        cardToPlay.GetComponent<CardController>().wasPlayed = true;
        cardToPlay.GetComponent<BoxCollider>().enabled = false;
        cardToPlay.transform.SetParent(cardStack.transform);
        cardToPlay.transform.localPosition = Vector3.zero;

        if (gameManagerScript.currentScene == currentScene.SOLITAIRE) {
            // The new stack's index in the centre, where UndoDiscard looks for it.
            move.currentIndex = cardStack.transform.GetSiblingIndex();
            stateManagerScript.SaveMove(move);
        }
        
        // Only number cards (empty operation) show the submit button after a discard.
        if (cardToPlay.GetComponent<CardController>().card.operation == "")
        {
            DelaySubmitButton();
        }

        numberOfActions++;
        undoButton.SetActive(true);

        Debug.Log("DISCARD");

        string formatedValue;
        // Names with "--" are fraction cards and get a superscript/subscript label; other names
        // lose Unity's "(Clone)" suffix and get a closing colour tag.
        if (cardToPlay.name.Contains("--")){
            formatedValue = CreateFractionString(cardToPlay.name);
        } else {
            formatedValue = cardToPlay.name.Replace("(Clone)", "") + "</color>";
        }

        PopulateEntry("Discard", formatedValue, null);

        if (gameManagerScript.currentScene == currentScene.MULTIPLAYER) {
            serverCommunicationScript.SendMessageToServer("discard", discardMessage);
        }

        // The centre is reordered after 1 s, once the new stack is in place.
        StartCoroutine(gameManagerScript.DelayReorderCentre(1f, null));
    }

    /// <summary>
    /// Plays a hand card onto a centre stack and updates the stack's value through
    /// Stack.CalculateStackValue. In solitaire the Move keeps the stack's state and IDs from before
    /// the build (prevID) and after it (currentID).
    /// </summary>
    public void Build(GameObject cardToPlay, GameObject otherStack, bool shouldSendMessage)
    {
        BuildMessage buildMessage = new BuildMessage();
        Move move = new Move();
        if (gameManagerScript.currentScene == currentScene.MULTIPLAYER) {
            buildMessage.cardID = cardToPlay.GetComponent<CardController>().card.cardID;
            buildMessage.cardPositionInHand = cardToPlay.transform.GetSiblingIndex();
            buildMessage.stackIndexInCentre = otherStack.transform.GetSiblingIndex();
        } else {
            move.moveType = moveType.BUILD;
            move.cardID = cardToPlay.GetComponent<CardController>().card.cardID;
            move.previousIndex = cardToPlay.transform.GetSiblingIndex();
            move.currentIndex = otherStack.transform.GetSiblingIndex();
            move.otherStack = stateManagerScript.CreateStackState(otherStack);
            move.otherStack.prevID = stateManagerScript.GetIDs(otherStack);
        } 

        // Determines which card stack is the most recent stack for calculating answers for values
        if (shouldSendMessage)
        {
            // Local moves (shouldSendMessage true) mark the stack for Commit's hand check; moves
            // applied with shouldSendMessage false clear the mark.
            otherStack.GetComponent<Stack>().hasChangedThisTurn = true;
        }
        else
        {
            otherStack.GetComponent<Stack>().hasChangedThisTurn = false;
        }
        
        string firstPart;
        if (cardToPlay.name.Contains("--")){
            firstPart = CreateFractionString(cardToPlay.name) + " on ";
        } else {
            firstPart = cardToPlay.name.Replace("(Clone)", "") + "</color> on ";
        }

        string secondPart;
        // A single-card stack is described by its card name, a larger one by its current value.
        // The text is built before CalculateStackValue, so the entry reads the old description,
        // then " = " and the new value.
        if (otherStack.transform.childCount == 1){
            string otherName = otherStack.transform.GetChild(0).name;
            if (otherName.Contains("--")){
                secondPart = CreateFractionString(otherName);
            } else {
                secondPart = otherStack.transform.GetChild(0).name.Replace("(Clone)", "") + "</color>";
            }
        } else {
            secondPart = otherStack.GetComponent<Stack>().value.ToString();
        }

        StartCoroutine(MoveAndAnimate(cardToPlay.transform, otherStack.transform, true));

        cardToPlay.transform.GetChild(0).GetComponent<Animation>().Play("TopFirst");

        // Called while the card is still outside the stack; MoveAndAnimate reparents it about 0.15
        // s later.
        otherStack.GetComponent<Stack>().CalculateStackValue(cardToPlay);

        secondPart = secondPart + " = " + otherStack.GetComponent<Stack>().value.ToString();

        PopulateEntry("Build", firstPart, secondPart);

        cardToPlay.GetComponent<BoxCollider>().enabled = false;
        Debug.Log(otherStack.GetComponent<Stack>().value);
        Debug.Log("BUILD");

        if (shouldSendMessage && gameManagerScript.currentScene == currentScene.MULTIPLAYER)
        {
            serverCommunicationScript.SendMessageToServer("build", buildMessage);
        } 
        
        if (gameManagerScript.currentScene == currentScene.SOLITAIRE) {
            // The after-state IDs are taken once the value has been recalculated, then the Move is
            // saved.
            move.otherStack.currentID = stateManagerScript.GetIDs(otherStack);
            stateManagerScript.SaveMove(move);
        }

    }

    /// <summary>
    /// Merges selectedStack into otherStack: the value of otherStack is recalculated from the
    /// selected stack, the selected stack's cards glide over and the empty stack is destroyed by
    /// DelayDestroyOnJoin. In solitaire the Move is saved only there, after the cards have settled,
    /// together with otherStack's final index.
    /// </summary>
    public void Join(GameObject selectedStack, GameObject otherStack, bool shouldSendMessage)
    {
        JoinMessage joinMessage = new JoinMessage();
        Move move = new Move();

        if (gameManagerScript.currentScene == currentScene.MULTIPLAYER) {
            joinMessage.selectedStackIndexInCentre = selectedStack.transform.GetSiblingIndex();
            joinMessage.otherStackIndexInCentre = otherStack.transform.GetSiblingIndex();
        } else {
            move.moveType = moveType.JOIN;
            move.previousIndex = selectedStack.transform.GetSiblingIndex();
            move.previousIndexOther = otherStack.transform.GetSiblingIndex();
            move.selectedStack = stateManagerScript.CreateStackState(selectedStack);
            move.selectedStack.prevID = stateManagerScript.GetIDs(selectedStack);
            move.otherStack = stateManagerScript.CreateStackState(otherStack);
            move.otherStack.prevID = stateManagerScript.GetIDs(otherStack);
        } 

        // Determines which card stack is the most recent stack for calculating answers for values
        if (shouldSendMessage)
        {
            otherStack.GetComponent<Stack>().hasChangedThisTurn = true;
        }
        else
        {
            otherStack.GetComponent<Stack>().hasChangedThisTurn = false;
        }

        string firstPart;
        if (selectedStack.transform.childCount == 1) {
            GameObject lastCard = selectedStack.transform.GetChild(0).gameObject;
            if (lastCard.name.Contains("--")){
                firstPart = CreateFractionString(lastCard.name) + " on ";
            } else {
                firstPart = lastCard.name.Replace("(Clone)", "") + "</color> on ";
            }
        } else {
            firstPart = selectedStack.GetComponent<Stack>().value.ToString() + " on ";
        }

        string secondPart;
        if (otherStack.transform.childCount == 1){
            string otherName = otherStack.transform.GetChild(0).name;
            if (otherName.Contains("--")){
                secondPart = CreateFractionString(otherName);
            } else {
                secondPart = otherName.Replace("(Clone)", "") + "</color>";
            }
        } else {
            secondPart = otherStack.GetComponent<Stack>().value.ToString();
        }
        // Recalculated before any card moves, while the selected stack still holds all its
        // children.
        otherStack.GetComponent<Stack>().CalculateStackValue(selectedStack);
        Debug.Log(otherStack.GetComponent<Stack>().value);

        int numberOfCardsInSelectedStack = selectedStack.transform.childCount;
        secondPart = secondPart + " = " + otherStack.GetComponent<Stack>().value.ToString();

        PopulateEntry("Join", firstPart, secondPart);

        // A new outer list is made, so this record does not share the stack's own list object,
        // though the inner lists are the same objects.
        joinedStacksData.Add(new List<List<int>>(selectedStack.GetComponent<Stack>().cardsToExpand));

        // Moves each child to the end, from the last index down, which reverses the order:
        // children A, B, C become A, C, B and then C, B, A.
        for (int i = numberOfCardsInSelectedStack - 1; i >= 0; i--)
        {
            selectedStack.transform.GetChild(i).SetAsLastSibling();
        }
        // Indices stay valid in this loop because each card leaves the stack only when its
        // MoveAndAnimate finishes the glide, after this loop has run.
        for (int i = numberOfCardsInSelectedStack - 1; i >= 0; i--)
        {
            if(numberOfCardsInSelectedStack > 1){
                selectedStack.transform.GetChild(i).GetChild(0).GetComponent<Animation>().Play("PlayCard3");
            }
            else{
                selectedStack.transform.GetChild(i).GetChild(0).GetComponent<Animation>().Play("BendRight");
            }

            StartCoroutine(MoveAndAnimate(selectedStack.transform.GetChild(i), otherStack.transform, true));
        }

        StartCoroutine(DelayDestroyOnJoin(selectedStack, move, otherStack.transform));
        if (shouldSendMessage && gameManagerScript.currentScene == currentScene.MULTIPLAYER)
        {
            serverCommunicationScript.SendMessageToServer("join", joinMessage);
        }

        Debug.Log("JOIN");
    }

    /// <summary>
    /// Builds a rich-text fraction label from a card name: character 0 is the numerator and
    /// characters 3 and 4 are the denominator, with character 4 dropped when it is "(". For
    /// "1--4(Clone)" the result shows 1 over 4, for "2--10(Clone)" 2 over 10. Names shorter than
    /// five characters throw IndexOutOfRangeException.
    /// </summary>
    public string CreateFractionString(string cardName)
    {
        char[] characters = cardName.ToCharArray();
        //<sup>2</sup>⁄<sub>10</sub>
        return "<sup>" + characters[0] + "</sup>⁄<sub>" + characters[3] + (characters[4].Equals('(') ? "" : characters[4].ToString()) + "</sub>";
    }

    IEnumerator DelayDestroyOnJoin(GameObject stackToDestroy, Move joinMove, Transform otherStack)
    {
        // The 0.2 s wait lets the 0.15 s glides reparent the cards first, since destroying a
        // GameObject also destroys its children. The second wait lets the moves end before the
        // solitaire Move takes otherStack's index and the centre is reordered.
        yield return new WaitForSeconds(0.2f);
        Destroy(stackToDestroy);
        yield return new WaitForSeconds(0.5f);
        if (gameManagerScript.currentScene == currentScene.SOLITAIRE) {
            joinMove.currentIndex = otherStack.transform.GetSiblingIndex();
            stateManagerScript.SaveMove(joinMove);
        }
        centreCardsScript.ReorderStacks();
    }

    /*
        For each card in take stack, instantiates 1 card in winstack
     */
    public IEnumerator SendToWinStack(Transform fromParent, Transform toParent)
    {
        // Runs 0.5 s after a valid take in Commit. Children are walked from the last index down
        // because each one moved out shrinks fromParent; the same holds inside each stack.
        yield return new WaitForSeconds(0.5f);
        if (gameManagerScript.currentScene == currentScene.SOLITAIRE) {
            scoreManagerScript.CalculateScore();
        }

        // The pile count is every take-area item but one. Example: two stacks of 2 and 3 cards
        // plus one single card give "2</color> pile(s)" and a takenPiles of 6, because takenPiles
        // counts cards, not piles.
        string firstChunck =  (fromParent.childCount - 1).ToString() + "</color> pile(s)";
        string secondChunck = "";
        int startingCount = fromParent.childCount - 1;
        int takenPiles = 0;
        for (int i = startingCount; i >= 0; i--)
        {
            GameObject obj = fromParent.GetChild(i).gameObject;
            if (obj.name.Contains("Stack"))
            {
                for (int j = obj.transform.childCount - 1; j >= 0; j--)
                {
                    obj.transform.GetChild(j).gameObject.transform.SetParent(toParent, true);
                    takenPiles++;
                }
                Destroy(obj);
            } else {
                obj.transform.SetParent(toParent, true);
                // Each single card overwrites this text, so with several of them the one at the
                // lowest index is named.
                secondChunck =  " with " + obj.name.Replace("(Clone)", "") + "</color>";
                takenPiles++;
            }
        }

        stackValues.Clear();
        takeAreaScript.StopAllCoroutines();

        // WinStack receives the number of cards moved, not the number of piles.
        StartCoroutine(toParent.GetComponent<WinStack>().GetCards(takenPiles));

        PopulateEntry("Take", firstChunck + secondChunck, null);
    }

    public void RestartGame(string sceneName)
    {
        SceneController.LoadSelectedScene(sceneName);
    }

    #region Guest Button functions
    // if true, the two floats are equal within the specified precision
    public bool IsEqual(float x, float y, float precision = 0.001f)
    {
        // Example: 0.3333 and 0.3338 differ by 0.0005, so they count as equal at the default
        // precision.
        if (Mathf.Abs(x - y) <= precision)
            return true;
        else
            return false;
    }
    #endregion

    /// <summary>
    /// Closes any popup and unpauses; restoring timeScale 1 resumes coroutines waiting on
    /// WaitForSeconds, such as the submit and undo delays.
    /// </summary>
    public void HidePopupWarning()
    {
        popupWarning.SetActive(false);
        gameManagerScript.isPaused = false;
        Time.timeScale = 1;
    }

    /// <summary>
    /// Shows the message with its hide button and freezes scaled time until HidePopupWarning runs.
    /// </summary>
    public void ShowPopupWarning(string message)
    {
        popupWarning.SetActive(true);
        popupWarningHideButton.SetActive(true);
        popupMessage.text = message;
        gameManagerScript.isPaused = true;
        Time.timeScale = 0;
    }

    /// <summary>
    /// Glides an object to targetParent's position over 0.15 s with y fixed at 0.005, then either
    /// reparents it, keeping its world position and optionally placing it at siblingIndex, or
    /// destroys it. An optional animation plays on its first child. GameManager's
    /// isAnythingAnimating is set at the start and cleared 0.5 s after the snap; concurrent calls
    /// all set and clear this same flag.
    /// </summary>
    public IEnumerator MoveAndAnimate(Transform movingObject, Transform targetParent, bool shouldParent, string animation = null, int? siblingIndex = null)
    {
        gameManagerScript.isAnythingAnimating = true;

        float elapsedTime = 0;
        float waitTime = 0.15f;
        Vector3 currentPos = movingObject.position;
        Vector3 targetPos = targetParent.position;
        targetPos.y = 0.005f;

        // The lerp stops with t just below 1, so the final position is set explicitly below.
        while (elapsedTime < waitTime)
        {
            movingObject.position = Vector3.Lerp(currentPos, targetPos, (elapsedTime / waitTime));
            // Scaled time, so the glide halts while Time.timeScale is 0.
            elapsedTime += Time.deltaTime;
            yield return null;
        }

        if (shouldParent)
        {
            movingObject.SetParent(targetParent, true);
            if (siblingIndex != null) {
                movingObject.SetSiblingIndex((int)siblingIndex);
            }
        }
        else
        {
            // Destroy takes effect at the end of the frame, so the animation and position lines
            // below still run on the object.
            Destroy(movingObject.gameObject);
        }

        if (animation != null)
        {
            movingObject.GetChild(0).GetComponent<Animation>().Play(animation);
        }

        movingObject.position = targetPos;
        yield return new WaitForSeconds(0.5f);

        gameManagerScript.isAnythingAnimating = false;
    }

    public void EndGame()
    {
        // The scene loads only after the transition delay, so sessionID is already cleared by
        // then.
        cameraTransitionManagerScript.LoadScene("MainMenu");
        ServerCommunication.sessionID = "";
    }

    #region History Functions

    /// <summary>
    /// Adds one history line: the action name plus a two-slot detail list whose second slot may be
    /// null.
    /// </summary>
    public void PopulateEntry(string action, string firstPart, string secondPard = null)
    {
        List<string> second = new List<string>();

        second.Add(firstPart);
        second.Add(secondPard);

        actionsList.Add(action);
        detailsList.Add(second);
    }

    // Calls the add new entry function from history class
    public IEnumerator AddHistoryEntry(bool isOpponents)
    {
        // The lists are read after the 0.6 s wait, so moves recorded during the wait join this
        // entry. isOpponents picks which player name the entry is filed under.
        yield return new WaitForSeconds(0.6f);

        // check if entry is empty
        if(actionsList.Count > 0){
            if (isOpponents){
                historyManagerScript.AddNewEntry(ServerCommunication.opponentName, actionsList, detailsList);
            } else {
                historyManagerScript.AddNewEntry(ServerCommunication.playerName, actionsList, detailsList);                
            }

            actionsList.Clear();
            detailsList.Clear();
        }
    }   
    #endregion

    public void UndoAction()
    {
        // Undo is locked for 1 s after each press.
        undoButton.GetComponent<Button>().interactable = false;
        StartCoroutine(DelayUndoButton());

        bool removeActionEntry = true;
        // A solo undo of a take-area move keeps the history entry, because AddToTake never adds
        // one. In multiplayer the server's reply names the undone move, and only the replies to
        // moves that added an entry drop it.
        if (gameManagerScript.currentScene == currentScene.MULTIPLAYER || stateManagerScript.GetLastMoveType() == moveType.TO_TAKE_AREA) {
            removeActionEntry = false;
        }

        // The move type was read above, before UndoMove drops the move it describes.
        if (gameManagerScript.currentScene == currentScene.MULTIPLAYER) {
            serverCommunicationScript.SendMessageToServer("undo", null);
        } else {
            stateManagerScript.UndoMove();
        }

        if (removeActionEntry) {
            ClearHistoryEntryList();
        }
    }
    
    /// <summary>
    /// Removes the newest history line from both lists, and does nothing when they are empty.
    /// </summary>
    public void ClearHistoryEntryList(){
        if(actionsList.Count > 0){
            actionsList.RemoveAt(actionsList.Count-1);
            detailsList.RemoveAt(detailsList.Count-1);
        }
    }

    private IEnumerator DelayUndoButton()
    {
        yield return new WaitForSeconds(1f);
        undoButton.GetComponent<Button>().interactable = true;
    }

    private void EndSolitaireTurn() {
        playerManagerScript.NewSolitaireTurn();
    }
}
