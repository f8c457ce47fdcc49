/*
 * Drives the Solitaire table through scripted clicks and drags, and checks the rules for discards,
 * builds, joins, takes, commit refusals, undo, the one-number-card limit, scoring and leaving.
 * Most tests reach the table through the guest menu. StartWith then swaps the hand for fixed card
 * ids and empties the deck, so no refill changes the counts. Hand, Centre, History and Popup read
 * the scene back after each step. Cards leave the hand as they are played, so a repeated "drag
 * hand 0" moves whichever card is first at that moment.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

public class SolitaireTests : GameTest
{
    // Card ids of src/Resources/cards.json: red numbers 1-10 are 0-9
    private const int Plus = 40, Minus = 42, Times = 44, Divide = 46, Half = 48, TwoThirds = 51, Squared = 53, Cubed = 54;
    /// <summary>
    /// Maps a face value to its card id: Red(7) is 6 and Red(1) is 0.
    /// </summary>
    private static int Red(int value) => value - 1;

    /// <summary>A guest's try, the game's own way to the table, with the choices made on the guest's menu.</summary>
    private void PlayAsGuest(params string[] choices)
    {
        // A click needs its button shown and interactable, as the log checked in
        // PauseReplayAndLeave shows, so the session and the solitaire panel open before the
        // choices are set.
        Run("click GuestSessionManager.ToggleGuestDetailsPoup true", "click GuestSessionManager.StartGuestSession", "click GuestSessionManager.ToggleSolitairePanel true");
        Run(choices);
        // The wait gives the Solitaire scene time to load and deal before any test reads the hand.
        Run("click GuestSessionManager.PlaySolitaire", "wait 1.5");
    }

    private void StartWith(params int[] hand)
    {
        // Only the first call in a test loads the table. Later calls keep the centre stacks, and
        // CommitRefusals relies on that for its last case.
        if (SceneController.GetLoadedScene() != "Solitaire")
            PlayAsGuest();
        Transform playerHand = Area("Player Hand");
        // Walks backwards so that removing a child doesn't shift the children still to visit.
        for (int i = playerHand.childCount - 1; i >= 0; i--)
        {
            Transform card = playerHand.GetChild(i);
            // Destroy only takes effect at the end of the frame, so detaching first keeps the old
            // cards out of Hand() and out of the hand that DrawCards fills next.
            card.SetParent(null);
            Object.Destroy(card.gameObject);
        }
        Get<PlayerManager>().DrawCards(hand);
        // No refills: the hand holds only these cards
        Get<DeckManager>().deck.Clear();
        Run("wait 0.2");
    }

    private static Stack Centre(int index) => Area("Centre").GetChild(index).GetComponent<Stack>();

    /// <summary>
    /// Card ids in child order; the tests compare this against arrays in that same order.
    /// </summary>
    private static int[] Hand() => Area("Player Hand").Cast<Transform>().Select(c => c.GetComponent<CardController>().card.cardID).ToArray();

    /// <summary>
    /// Joins the texts of every history entry in the scene into one string, so a Contains check
    /// matches a line wherever it sits. Entries are checked only after a commit and a wait.
    /// </summary>
    private static string History() => string.Join("\n", Engine.AllObjects().Select(o => o.GetComponent<HistoryEntry>()).Where(h => h != null)
        .SelectMany(h => h.GetComponentsInChildren<TextMeshProUGUI>()).Select(t => t.text));

    /// <summary>
    /// Returns empty while the warning is hidden, so a StartsWith check fails rather than reading
    /// an old message.
    /// </summary>
    private static string Popup() => Get<ActionManager>().popupWarning.activeSelf ? Get<ActionManager>().popupMessage.text : "";

    [Fact]
    public void GuestStartsSolitaireWithFiveCardsOfTheChosenCategories()
    {
        // With the first wild-card toggle on, the test expects number, plus and minus cards only.
        PlayAsGuest("set GuestSessionManager.wildcardsToggles.0.isOn true");

        Assert.Equal("Solitaire", SceneController.GetLoadedScene());
        Assert.Equal(5, Hand().Length);
        PlayerManager player = Get<PlayerManager>();
        string[] operations = Hand().Concat(Get<DeckManager>().deck).Select(id => player.GetCard(id).GetComponent<CardController>().card.operation).ToArray();
        // Ordinal order puts "" first, then "+" (0x2B), then "-" (0x2D).
        Assert.Equal(new[] { "", "+", "-" }, operations.Distinct().OrderBy(o => o, System.StringComparer.Ordinal));
        // The count is written in its parts and totals 44 ids across the hand and the deck.
        Assert.Equal(40 + 2 + 2, operations.Length);
        AssertNoErrors();
    }

    [Fact]
    public void DiscardMakesAStackAndAHistoryLine()
    {
        // Red(7) is 6 and Red(2) is 1. Dropping the 7 makes stack 0 worth 7 and leaves only the 2
        // in hand. The history line appears only after the commit.
        StartWith(Red(7), Red(2));
        Run("drag hand 0 table");

        Assert.Equal(7, Centre(0).value);
        Assert.Equal(new[] { Red(2) }, Hand());
        Run("click ActionManager.Commit", "wait 1");
        Assert.Contains("Discard", History());
        Assert.Contains("<color=red>7</color>", History());
        AssertNoErrors();
    }

    [Fact]
    public void BuildAppliesOperatorsFractionsAndIndices()
    {
        // The 2 is discarded and committed. The times card and then the 3 go onto it, so 2 × 3 =
        // 6, and the operation clears once the number arrives.
        StartWith(Red(2), Times, Red(3), Half, Squared, Red(9));
        Run("drag hand 0 table", "click ActionManager.Commit", "wait 1");
        Run("drag hand 0 stack 0", "drag hand 0 stack 0");
        Assert.Equal(6, Centre(0).value);
        Assert.Equal("", Centre(0).operation);

        // Half and then Squared: 6 × 1/2 = 3, then 3² = 9. Only the 9 stays in hand.
        Run("drag hand 0 stack 0", "drag hand 0 stack 0");
        Assert.Equal(9, Centre(0).value);

        Run("click ActionManager.Commit", "wait 1");
        Assert.Contains("Build", History());
        // The leading space pins the line for the times card on 2, where the value stays 2 until a
        // number follows.
        Assert.Contains(" on <color=red>2</color> = 2", History());
        Assert.Contains("<color=red>3</color> on 2 = 6", History());
        Assert.Contains("<sup>1</sup>⁄<sub>2</sub> on 6 = 3", History());
        AssertNoErrors();
    }

    [Fact]
    public void BuildRefusesAWildCardOnAWaitingStackAndAnyBuildOnTheLastTurn()
    {
        // The first times card opens a stack that waits for a number. The second is refused there,
        // so two cards stay in hand.
        StartWith(Times, Times, Red(4));
        Run("drag hand 0 table", "drag hand 0 stack 0");
        Assert.Equal(2, Hand().Length);

        // Set directly to reach the last turn without playing out the deck.
        Get<GameManager>().isLastTurn = true;
        // The times card may still go on the table, but the 4 is refused on that new stack 1: its
        // value stays 0 and the 4 stays in hand.
        Run("drag hand 0 table", "drag hand 0 stack 1");
        Assert.Equal(0, Centre(1).value);
        Assert.Single(Hand());
        AssertNoErrors();
    }

    [Fact]
    public void JoinAddsTheStacksAndTheExpandedViewShowsBoth()
    {
        StartWith(Red(4), Red(5), Red(9), Times, Times);
        // The 4 and the 5 become stacks 0 and 1. Dragging stack 0 onto stack 1 joins them, 4 + 5 =
        // 9.
        Run("drag hand 0 table", "click ActionManager.Commit", "wait 1", "drag hand 0 table", "drag stack 0 stack 1", "wait 1");

        Assert.Equal(1, Area("Centre").childCount);
        Assert.Equal(9, Centre(0).value);
        Run("click ActionManager.Commit", "wait 1");
        Assert.Contains("Join", History());
        Assert.Contains("<color=red>4</color> on <color=red>5</color> = 9", History());

        // The panel's second child lists the joined cards with a plus sign between them, time
        // stops while the panel is open, and the third child's button closes it and resumes time.
        Run("expand 0");
        Transform panel = GameObject.FindGameObjectsWithTag("Expanded Stacks Panel").Single().transform;
        Assert.Equal(new[] { "<color=red>5(Clone)", "Plus Sign(Clone)", "<color=red>4(Clone)" }, panel.GetChild(1).Cast<Transform>().Select(c => c.name));
        Assert.Equal(0, Time.timeScale);
        panel.GetChild(2).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Run("wait 0.1");
        Assert.Equal(1, Time.timeScale);
        Assert.Empty(GameObject.FindGameObjectsWithTag("Expanded Stacks Panel"));

        // Two stacks that both wait for a number can't be joined
        Run("drag hand 1 stack 0", "drag hand 1 table", "drag stack 1 stack 0", "wait 1");
        // Stack 0 got a times card and a second times card became its own stack. Both wait for a
        // number, so the join is refused and two stacks remain.
        Assert.Equal(2, Area("Centre").childCount);
        AssertNoErrors();
    }

    [Fact]
    public void TakeSendsTheCardsToTheWinStackAndScores()
    {
        // The first 3 is discarded and committed. The stack and the second 3 go to the take area
        // as the answer.
        StartWith(Red(3), Red(3), Red(9));
        Run("drag hand 0 table", "click ActionManager.Commit", "wait 1");
        Run("drag stack 0 take", "drag hand 0 take", "click ActionManager.Commit", "wait 1.5");

        Assert.Equal(2, Area("Win Stack").childCount);
        Assert.Equal(0, Area("Take Area").childCount);
        Assert.True(Area("Win Stack").GetChild(0).GetComponent<CardController>().isInWinStack);
        // Each card lands on the pile face down
        Assert.Equal((0.03f, 180f), (Area("Win Stack").GetChild(1).localPosition.y, Area("Win Stack").GetChild(1).rotation.eulerAngles.z));
        // Points add the taken values, 3 + 3 = 6, while the shown score counts cards, 2.
        Assert.Equal(2, Get<ScoreManager>().totalCardsInWinPile);
        Assert.Equal(6, Get<ScoreManager>().totalPoints);
        Assert.Equal("2", Get<GameManager>().playerScore.text);
        Assert.Contains("Take", History());
        AssertNoErrors();
    }

    [Fact]
    public void CommitRefusalsShowTheWarningAndStopTime()
    {
        // After two discards the stacks hold 4 and 5, and the hand holds 6, plus and 9.
        StartWith(Red(4), Red(5), Red(6), Plus, Red(9));
        Run("drag hand 0 table", "click ActionManager.Commit", "wait 1", "drag hand 0 table", "click ActionManager.Commit", "wait 1");

        // Two stacks and no answer card
        Run("drag stack 0 take", "drag stack 0 take", "click ActionManager.Commit");
        // Commit refusals raise the warning and stop time until it is hidden.
        Assert.StartsWith("An answer card is required", Popup());
        Assert.True(Get<ActionManager>().popupWarningHideButton.activeInHierarchy);
        Assert.Equal(0, Time.timeScale);
        Run("click ActionManager.HidePopupWarning");
        Assert.Equal(1, Time.timeScale);

        // The answer doesn't match the stacks
        Run("drag hand 0 take", "click ActionManager.Commit");
        // The 6 doesn't match 4 + 5 = 9. The three undos take back the answer and both stacks sent
        // to take.
        Assert.StartsWith("You’ve made an invalid move", Popup());
        Run("click ActionManager.HidePopupWarning", "click ActionManager.UndoAction", "click ActionManager.UndoAction", "click ActionManager.UndoAction");
        Assert.Equal(2, Area("Centre").childCount);

        // A lone card in the take area
        Run("drag hand 0 take", "click ActionManager.Commit");
        // The 6 alone in the take area is refused.
        Assert.StartsWith("At least two cards", Popup());
        Run("click ActionManager.HidePopupWarning", "click ActionManager.UndoAction");

        // A bluff: the built stack's value is in no hand card
        float before = Centre(0).value;
        // Plus and then the 6 go onto stack 0, giving 4 + 6 or 5 + 6. Only the 9 is left in hand,
        // so the commit is a bluff.
        Run("drag hand 1 stack 0", "drag hand 0 stack 0", "click ActionManager.Commit");
        Assert.StartsWith("You don't have the answer in your hand!", Popup());
        Assert.True(Get<ActionManager>().popupWarningHideButton.activeInHierarchy);
        // Committed again it is still a bluff, and the undo it asks for takes the build back
        Run("click ActionManager.HidePopupWarning", "click ActionManager.Commit");
        Assert.StartsWith("You don't have the answer in your hand!", Popup());
        // Two undos, each followed by a wait, take back the 6 and the plus. That restores the
        // stack's value and the three-card hand.
        Run("click ActionManager.HidePopupWarning", "click ActionManager.UndoAction", "wait 1", "click ActionManager.UndoAction", "wait 1");
        Assert.Equal(before, Centre(0).value);
        Assert.Equal(3, Hand().Length);

        // Two stacks built: the answer to the last one doesn't cover the first
        StartWith(Squared, Red(2), Red(7));
        // The stacks from above are still on the table, because StartWith only replaced the hand.
        Run("drag hand 0 stack 0", "drag hand 0 stack 1", "wait 0.5", "click ActionManager.Commit");
        Assert.StartsWith("You don't have the answer in your hand!", Popup());
        AssertNoErrors();
    }

    [Fact]
    public void OnlyOneNumberCardATurnWhileWildCardsAreFree()
    {
        StartWith(Red(4), Red(5), Plus, Times);
        // The second number card is refused, while the plus and the times cards both open stacks:
        // three stacks, with only the 5 left.
        Run("drag hand 0 table", "drag hand 0 table", "drag hand 1 table", "drag hand 1 table");

        Assert.Equal(new[] { Red(5) }, Hand());
        Assert.Equal(3, Area("Centre").childCount);
        Assert.True(Get<DragDropManager>().hasPlayedNumberCard);
        AssertNoErrors();
    }

    [Fact]
    public void UndoTakesBackEachKindOfMove()
    {
        // Commits the 2 and the 3 as stacks 0 and 1, which leaves the 5 and the plus in hand.
        StartWith(Red(2), Red(3), Red(5), Plus);
        Run("drag hand 0 table", "click ActionManager.Commit", "wait 1", "drag hand 0 table", "click ActionManager.Commit", "wait 1");
        ActionManager action = Get<ActionManager>();

        // Undoing the plus clears the stack's operation and returns the card to its place after
        // the 5.
        Run("drag hand 1 stack 1", "click ActionManager.UndoAction", "wait 1");
        Assert.Equal("", Centre(1).operation);
        Assert.Equal(new[] { Red(5), Plus }, Hand());

        // Undoing the join splits it back into stacks worth 2 and 3, in their earlier order.
        Run("drag stack 0 stack 1", "wait 1", "click ActionManager.UndoAction", "wait 1");
        Assert.Equal(new[] { 2f, 3f }, Area("Centre").Cast<Transform>().Select(s => s.GetComponent<Stack>().value));

        Run("drag stack 0 take", "drag hand 0 take");
        // Each move into the take area counts as one action and shows the submit button; two undos
        // clear both.
        Assert.Equal(2, action.numberOfActions);
        Assert.True(action.submitButton.activeSelf);
        Run("click ActionManager.UndoAction", "click ActionManager.UndoAction");
        Assert.Equal(0, Area("Take Area").childCount);
        Assert.False(action.hasAnswerInTakeArea);
        Assert.False(action.submitButton.activeSelf);
        Assert.Equal(0, action.numberOfActions);
        Assert.False(action.undoButton.activeSelf);

        // Undoing a discard takes the new stack back, with others on the table
        Run("drag hand 0 table", "click ActionManager.UndoAction", "wait 1");
        // Sorted, because only the values are checked and not their order on the table.
        Assert.Equal(new[] { 2f, 3f }, Area("Centre").Cast<Transform>().Select(s => s.GetComponent<Stack>().value).OrderBy(v => v));
        Assert.Equal(new[] { Red(5), Plus }, Hand());
        Assert.False(Get<DragDropManager>().hasPlayedNumberCard);
        AssertNoErrors();
    }

    [Fact]
    public void EndTurnRefillsTheHandAndTheGameEndsWhenDeckAndCentreAreEmpty()
    {
        ConnectToServer();
        PlayAsGuest();
        int deck = Get<DeckManager>().deck.Count;
        // Finds the first card with no operation, a number card, to discard.
        int number = System.Array.FindIndex(Hand(), id => Get<PlayerManager>().GetCard(id).GetComponent<CardController>().card.operation == "");
        Run($"drag hand {number} table", "click ActionManager.Commit", "wait 1");
        Assert.Equal(5, Hand().Length);
        // The played card is replaced by one drawn from the deck, keeping five in hand.
        Assert.Equal(deck - 1, Get<DeckManager>().deck.Count);

        // The answer to the one stack on the table is the last card
        StartWith(Red((int)Centre(0).value));
        // With the deck emptied and the only stack taken, deck and centre are both empty, which
        // ends the game. The score counts the two taken cards.
        Run("drag stack 0 take", "drag hand 0 take", "click ActionManager.Commit", "wait 2.5");

        GameManager game = Get<GameManager>();
        Assert.True(game.endGamePanel.activeSelf);
        Assert.Equal("cards", game.victoryConditionsText.text);
        Assert.Equal("2", game.myScoreText.text);
        // A guest's finished game leads back to the guest's menu
        Run("click CameraTransitionManager.LoadSceneFromSolitaire MainMenu", "wait 1");
        // A guest's finished game leads back to the guest's menu.
        Assert.Equal("Guest", SceneController.GetLoadedScene());
        AssertNoErrors();
    }

    [Fact]
    public void PauseReplayAndLeaveUseATryOnlyForAGuest()
    {
        StartWith(Red(4));
        // While the options menu is open the drag is ignored; closing it lets the same drag place
        // the card.
        Run("click GameManager.ToggleOptionsMenu", "drag hand 0 table");
        Assert.Equal(0, Area("Centre").childCount);
        Run("click GameManager.ToggleOptionsMenu", "drag hand 0 table");
        Assert.Equal(1, Area("Centre").childCount);

        const string replay = "click CameraTransitionManager.LoadSceneFromSolitaire Solitaire";
        // No button restarts the table without the try check
        Run("click ActionManager.RestartGame Solitaire");
        // The click is refused and logged, so the table stays as it is.
        Assert.True(Logged("ActionManager.RestartGame Solitaire: no shown and interactable button of the scene carries it"));
        DataHandler.SetAvailableTries(2);
        Run("click GameManager.ToggleOptionsMenu", replay, "wait 2");
        // A replay uses one of the two tries and deals a fresh table: empty centre and five cards.
        Assert.Equal(("Solitaire", 1, 0, 5), (SceneController.GetLoadedScene(), DataHandler.GetAvailableTries(), Area("Centre").childCount, Hand().Length));
        Run("click GameManager.ToggleOptionsMenu", replay, "wait 2");
        // With one try left, the second replay leads to the guest's menu instead.
        Assert.Equal("Guest", SceneController.GetLoadedScene());

        // A player who signs in after a guest's session replays with no try and leaves to the menu
        Run("click GuestSessionManager.ToggleLogoutPanel true", "click GuestSessionManager.Logout", "wait 1", "set ServerCommunication.playerName Ann");
        // The connected message lets the main menu offer Solitaire. A signed-in player's replay
        // leaves the tries at 0.
        ConnectToServer();
        Run("server {\"messageType\":\"connected\",\"data\":{\"isStudent\":false,\"lockMultiplayer\":false,\"hasValidVersion\":true}}", "load MainMenu",
            "click MainMenuManager.ShowSolitairePanel", "click MainMenuManager.PlaySolitaire", "wait 1", "click GameManager.ToggleOptionsMenu", replay, "wait 2");
        Assert.Equal(("Solitaire", 0), (SceneController.GetLoadedScene(), DataHandler.GetAvailableTries()));
        Run("click GameManager.ToggleOptionsMenu", "click CameraTransitionManager.LoadSceneFromSolitaire MainMenu", "wait 2");
        Assert.Equal("MainMenu", SceneController.GetLoadedScene());
        AssertNoErrors();
    }

    [Fact]
    public void StackValueRules()
    {
        PlayAsGuest();
        PlayerManager player = Get<PlayerManager>();
        // Builds a stack outside play: a copy of the first card under a new stack in the centre,
        // then CalculateStackValue for each played card, after a short wait.
        Stack Play(int first, params int[] played)
        {
            GameObject stack = Object.Instantiate(Get<GameManager>().stackPrefab, Area("Centre"));
            Object.Instantiate(player.GetCard(first), stack.transform);
            Run("wait 0.1");
            foreach (int id in played)
            {
                stack.GetComponent<Stack>().CalculateStackValue(player.GetCard(id));
            }
            return stack.GetComponent<Stack>();
        }

        // 8 - 3 = 5, 8 ÷ 2 = 4, 3³ = 27 and 6 × 2/3 = 4. A lone times card leaves the stack at
        // operation "x".
        Assert.Equal(5, Play(Red(8), Minus, Red(3)).value);
        Assert.Equal(4, Play(Red(8), Divide, Red(2)).value);
        Assert.Equal(27, Play(Red(3), Cubed).value);
        Assert.Equal(4, Play(Red(6), TwoThirds).value);
        Assert.Equal("x", Play(Times).operation);

        // Joining a stack onto one that waits for a number applies the operation
        Stack waiting = Play(Red(2), Times);
        // The waiting 2 × takes the joined stack's 5, giving 10. Its expand list holds three cards
        // and its stacked list one.
        waiting.CalculateStackValue(Play(Red(5)).gameObject);
        Assert.Equal(10, waiting.value);
        Assert.Equal(3, waiting.cardsToExpand.Count);
        Assert.Single(waiting.stackedCards);
        AssertNoErrors();
    }

    [Fact]
    public void FractionsFollowTheirNumeratorIntoTheDeck()
    {
        PlayAsGuest("set GuestSessionManager.wildcardsToggles.3.isOn true");

        PlayerManager player = Get<PlayerManager>();
        // Fraction cards are named numerator, two dashes, then denominator. With the fourth
        // wild-card toggle on, the test expects exactly 2/3 and 3/4.
        string[] fractions = Hand().Concat(Get<DeckManager>().deck).Select(id => player.GetCard(id).name).Where(n => n.Contains("--")).OrderBy(n => n).ToArray();
        Assert.Equal(new[] { "2--3", "3--4" }, fractions);
    }

    [Fact]
    public void APointsGameScoresTheTakenNumberCardsValues()
    {
        // With the second scoring toggle on, the score adds the taken values: 4 + 4 = 8.
        PlayAsGuest("set GuestSessionManager.scoringToggles.1.isOn true");
        StartWith(Red(4), Red(4));
        Run("drag hand 0 table", "click ActionManager.Commit", "wait 1");
        Run("drag stack 0 take", "drag hand 0 take", "click ActionManager.Commit", "wait 2.5");

        GameManager game = Get<GameManager>();
        Assert.Equal("8", game.playerScore.text);
        Assert.Equal("points", game.victoryConditionsText.text);
        Assert.Equal("8", game.myScoreText.text);
        AssertNoErrors();
    }
}
