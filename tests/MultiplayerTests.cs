/*
 * Tests the multiplayer client end to end against Host.Server. Each test drives the game with Run
 * scripts of server messages, drags, clicks and waits, then checks scene objects, static
 * ServerCommunication fields and the JSON the client sent. StartMatch connects, pushes matchFound
 * and initialState together, waits until both are queued on the client, then lets the game run so
 * the table loads. Sent polls what Host.Server has received for the latest message of a given
 * kind. Later assertions rely on what StartMatch leaves behind: session "s1", checksum "c0",
 * player "Ann" and opponent "Bob".
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class MultiplayerTests : GameTest
{
    // Card ids of src/Resources/cards.json: red numbers 1-10 are 0-9, blue 10-19
    private void StartMatch(bool isMyTurn, params int[] playerCards)
    {
        // It is static, so it is set before connecting; tests later expect it in the player's name
        // label and in endTurn's playerName.
        ServerCommunication.playerName = "Ann";
        ConnectToServer();
        // The server sends both at once, before the table loads
        Host.Server.Send("{\"messageType\":\"matchFound\",\"data\":{\"sessionID\":\"s1\",\"opponentName\":\"Bob\"}}");
        // bool.ToString gives "True" or "False", so ToLower turns it into a JSON literal; the
        // cards are comma-joined, so StartMatch(true, 2, 13) sends "playerCards":[2,13].
        Host.Server.Send("{\"messageType\":\"initialState\",\"data\":{\"isMyTurn\":" + isMyTurn.ToString().ToLower() + ",\"checksum\":\"c0\",\"playerCards\":["
            + string.Join(",", playerCards) + "],\"opponentCards\":5}}");
        WsClient client = GameObject.Find("Server Communication Manager").GetComponent<ServerCommunication>().client;
        // Fails after 5000 ms unless both messages sit in the receive queue, so the wait below
        // starts only once the client holds the whole match start.
        Assert.True(SpinWait.SpinUntil(() => client.receiveQueue.Count == 2, 5000));
        // Lets 3.5 seconds of the game run so the scene can load and deal from the queued state.
        Run("wait 3.5");
    }

    private JObject Sent(string message)
    {
        // The server stand-in takes it in on its own thread
        JObject Find() => Host.Server.Received.Select(JObject.Parse).LastOrDefault(m => (string)m["message"] == message);
        // The failure text carries the log so a missing send shows what happened instead.
        Assert.True(Engine.RunUntil(() => Find() != null), message + " not sent:\n" + string.Join("\n", log));
        return Find();
    }

    private static Transform Centre => Area("Centre");
    private static Stack Stack(int index) => Centre.GetChild(index).GetComponent<Stack>();

    /// <summary>
    /// Gives "" while the warning is hidden, so a test can compare the visible text directly.
    /// </summary>
    private static string Popup() => Get<ActionManager>().popupWarning.activeSelf ? Get<ActionManager>().popupMessage.text : "";

    [Fact]
    public void ConnectedMessageKeepsThePlayersFlags()
    {
        ConnectToServer();
        Run("server {\"messageType\":\"connected\",\"data\":{\"isStudent\":true,\"lockMultiplayer\":true,\"hasValidVersion\":false}}");

        Assert.True(ServerCommunication.isStudent);
        Assert.True(ServerCommunication.lockMultiplayer);
        Assert.False(ServerCommunication.hasValidVersion);
        // The student flag is also written to PlayerPrefsHandler, not only kept in the static
        // field.
        Assert.True(PlayerPrefsHandler.GetData("isStudent"));
        AssertNoErrors();
    }

    [Fact]
    public void MatchFoundLoadsTheTableDealtFromTheInitialState()
    {
        StartMatch(false, 0, 1, 2);

        Assert.Equal("Multiplayer", SceneController.GetLoadedScene());
        Assert.Equal("s1", ServerCommunication.sessionID);
        // Ids 0, 1 and 2 are red 1 to 3; each dealt card is an instantiated copy, hence the
        // "(Clone)" suffix.
        Assert.Equal(new[] { "<color=red>1(Clone)", "<color=red>2(Clone)", "<color=red>3(Clone)" }, Area("Player Hand").Cast<Transform>().Select(c => c.name));
        Assert.Equal(5, Area("Opponent Hand").childCount);
        GameManager game = Get<GameManager>();
        Assert.False(Get<PlayerManager>().isMyTurn);
        Assert.Equal("Ann", game.playerNameLabel.text);
        Assert.Equal("Bob", game.opponentNameLabel.text);
        Assert.Equal("cards", game.playerVictoryConditions.text);
        // With isMyTurn false, the player's indicator is red and the opponent's green.
        Assert.Equal(Color.red, GameObject.Find("Player Turn Indicator 1").GetComponent<Image>().color);
        Assert.Equal(Color.green, GameObject.Find("Opponent Turn Indicator 1").GetComponent<Image>().color);

        // A next match whose state comes once its table has started is dealt then, and only its own
        Run("server {\"messageType\":\"matchFound\",\"data\":{\"sessionID\":\"s2\",\"opponentName\":\"Cy\"}}", "wait 2");
        // The second matchFound has already emptied the hand before its own initialState arrives.
        Assert.Equal(0, Area("Player Hand").childCount);
        Run("server {\"messageType\":\"initialState\",\"data\":{\"isMyTurn\":true,\"checksum\":\"c0\",\"playerCards\":[5],\"opponentCards\":4}}");
        // Id 5 is red 6; only this state's one card and four opponent cards are dealt.
        Assert.Equal("<color=red>6(Clone)", Area("Player Hand").GetChild(0).name);
        Assert.Equal((1, 4), (Area("Player Hand").childCount, Area("Opponent Hand").childCount));
        Assert.True(Get<PlayerManager>().isMyTurn);
        AssertNoErrors();
    }

    /// <summary>
    /// Hands the turn back with no cards drawn and checksum "c1"; used after Commit has ended the
    /// player's turn.
    /// </summary>
    private const string StartTurn = "server {\"messageType\":\"startTurn\",\"data\":{\"drawnCards\":0,\"isMyTurn\":true,\"checksum\":\"c1\"}}";

    [Fact]
    public void PlayersMovesReachTheServerWithSessionAndChecksum()
    {
        StartMatch(true, 2, 44, 12, 13);
        // Hand is 2, 44, 12, 13, so this discards card 2 from position 0.
        Run("drag hand 0 table");
        JObject discard = Sent("discard");
        Assert.Equal("s1", (string)discard["sessionID"]);
        Assert.Equal("c0", (string)discard["checksum"]);
        Assert.Equal(2, (int)discard["data"]["cardID"]);
        Assert.Equal(0, (int)discard["data"]["cardPositionInHand"]);
        // Lowercase hex of the MD5 of GenerateChecksum's UTF-8 bytes. The discard went out with
        // "c0", the value held before the move; the client's checksum becomes this hash
        // afterwards, and the build carries it.
        string expected = string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(Get<GameManager>().GenerateChecksum())).Select(b => b.ToString("x2")));
        Assert.Equal(expected, ServerCommunication.checksum);

        // After the discard, position 0 holds card 44, which is built onto stack 0.
        Run("drag hand 0 stack 0");
        Assert.Equal(0, (int)Sent("build")["data"]["stackIndexInCentre"]);
        Assert.Equal(expected, (string)Sent("build")["checksum"]);
        Run("click ActionManager.Commit", "wait 1");
        // endTurn lists the turn's actions in the order they were made.
        Assert.Equal(new[] { "Discard", "Build" }, Sent("endTurn")["data"]["actions"].Select(a => (string)a));
        Assert.Equal("Ann", (string)Sent("endTurn")["data"]["playerName"]);

        // With the hand now 12, 13: card 12 is discarded as stack 1, stack 1 is joined onto stack
        // 0, and the joined stack is moved to the take area.
        Run(StartTurn, "drag hand 0 table", "drag stack 1 stack 0", "wait 1", "drag stack 0 take");
        Assert.Equal(1, (int)Sent("join")["data"]["selectedStackIndexInCentre"]);
        Assert.Equal(0, (int)Sent("addStackToTakeArea")["data"]["stackIndexInCentre"]);
        AssertNoErrors();
    }

    [Fact]
    public void ATakeThatDoesNotAddUpIsReportedToTheServer()
    {
        StartMatch(true, 2, 13);
        // Card 2 (red 3) is discarded and committed. Next turn, that stack and then card 13 (blue
        // 4) go to the take area, which is the mismatch that Commit reports.
        Run("drag hand 0 table", "click ActionManager.Commit", "wait 1", StartTurn, "drag stack 0 take", "drag hand 0 take");
        Assert.Equal(0, (int)Sent("addCardToTakeArea")["data"]["cardPositionInHand"]);
        Run("click ActionManager.Commit");
        Sent("invalidTake");
        AssertNoErrors();
    }

    [Fact]
    public void ABluffIsReportedToTheServer()
    {
        StartMatch(true, 2, 40, 13);
        // Hand 2, 40, 13: card 2 is discarded, card 40 is built on it, and Commit follows at once.
        Run("drag hand 0 table", "drag hand 0 stack 0", "click ActionManager.Commit");
        Sent("bluff");
        AssertNoErrors();
    }

    [Fact]
    public void OpponentsMovesAreAppliedToTheTable()
    {
        StartMatch(false, 0);
        // The opponent discards cards 3 and 4 as stacks 0 and 1, builds card 44 onto stack 1, then
        // joins stack 1 into stack 0. That leaves one stack and 5 - 3 = 2 cards in the opponent's
        // hand.
        Run("server {\"messageType\":\"discard\",\"data\":{\"cardID\":3,\"cardPositionInHand\":0,\"targetPosX\":1}}",
            "server {\"messageType\":\"discard\",\"data\":{\"cardID\":4,\"cardPositionInHand\":0,\"targetPosX\":2}}",
            "server {\"messageType\":\"build\",\"data\":{\"cardID\":44,\"cardPositionInHand\":0,\"stackIndexInCentre\":1}}",
            "server {\"messageType\":\"join\",\"data\":{\"selectedStackIndexInCentre\":0,\"otherStackIndexInCentre\":1}}", "wait 1");
        Assert.Equal(1, Centre.childCount);
        Assert.Equal(20, Stack(0).value);
        Assert.Equal(2, Area("Opponent Hand").childCount);

        // The joined stack holds cards 3, 4 and 44, and card 19 comes from the hand, so four cards
        // reach the win stack. The opponent's hand goes 2 - 1 + 3 drawn = 4.
        Run("server {\"messageType\":\"addStackToTakeArea\",\"data\":{\"stackIndexInCentre\":0}}",
            "server {\"messageType\":\"addCardToTakeArea\",\"data\":{\"cardID\":19,\"cardPositionInHand\":0}}",
            "server {\"messageType\":\"startTurn\",\"data\":{\"opponentHasTaken\":true,\"checksum\":\"c2\",\"drawnCards\":3,\"isMyTurn\":true,\"score\":4,\"isDeckEmpty\":false,\"isLastTurn\":true}}",
            "wait 1");
        Assert.Equal(0, Area("Take Area").childCount);
        Assert.Equal(4, Area("Opponent Win Stack").childCount);
        Assert.Equal(4, Area("Opponent Hand").childCount);
        Assert.Equal("4", Get<GameManager>().opponentScore.text);
        Assert.True(Get<PlayerManager>().isMyTurn);
        Assert.True(Get<GameManager>().isLastTurn);
        Assert.Equal("c2", ServerCommunication.checksum);
        // Single asserts that exactly one history row exists; its first text names the opponent.
        HistoryEntry row = Engine.AllObjects().Select(o => o.GetComponent<HistoryEntry>()).Single(h => h != null);
        Assert.Equal("Bob", row.GetComponentsInChildren<TextMeshProUGUI>()[0].text);

        // drawnCards here is a list of ids: the hand of one card grows to 3. With isDeckEmpty
        // true, the Deck object is removed.
        Run("server {\"messageType\":\"endTurn\",\"data\":{\"drawnCards\":[5,6],\"isMyTurn\":false,\"score\":7,\"isDeckEmpty\":true}}");
        Assert.Equal(3, Area("Player Hand").childCount);
        Assert.Equal("7", Get<GameManager>().playerScore.text);
        Assert.Null(GameObject.Find("Deck"));
        AssertNoErrors();
    }

    [Fact]
    public void UndoIsAskedOfTheServerAndItsAnswersPutTheTableBack()
    {
        StartMatch(true, 2, 44, 12);
        Run("drag hand 0 table", "click ActionManager.UndoAction");
        // undo is sent with null data; the server answer decides what is reverted.
        Assert.Equal(JTokenType.Null, Sent("undo")["data"].Type);
        // Card 2 returns to hand position 0, and hasPlayedNumberCard is cleared so a number card
        // can be played again.
        Run("server {\"messageType\":\"undoDiscard\",\"data\":{\"checksum\":\"u1\",\"cardID\":2,\"previousIndex\":0,\"currentIndex\":0}}");
        Assert.Equal(0, Centre.childCount);
        Assert.Equal(3, Area("Player Hand").childCount);
        Assert.False(Get<DragDropManager>().hasPlayedNumberCard);
        Assert.Equal("u1", ServerCommunication.checksum);

        // Hand is 2, 44, 12 again: discard 2, then build 44 onto it. undoBuild restores stack 0 to
        // value 3 with no operation, leaving one card under it.
        Run("drag hand 0 table", "drag hand 0 stack 0");
        Run("server {\"messageType\":\"undoBuild\",\"data\":{\"checksum\":\"u2\",\"cardID\":44,\"previousIndex\":0,\"currentIndex\":0,"
            + "\"otherStack\":{\"value\":3,\"operation\":\"\",\"startingValue\":3,\"startingOperation\":\"\"}}}");
        Assert.Equal("", Stack(0).operation);
        Assert.Equal(1, Centre.GetChild(0).childCount);

        // Hand 44, 12: card 44 becomes stack 1, then stack 0 is joined onto it. undoJoin rebuilds
        // both stacks from prevID, so their bottom cards read 2 and 44 in order.
        Run("drag hand 0 table", "drag stack 0 stack 1", "wait 1");
        Run("server {\"messageType\":\"undoJoin\",\"data\":{\"checksum\":\"u3\",\"previousIndex\":0,\"previousIndexOther\":1,\"currentIndex\":0,"
            + "\"selectedStack\":{\"value\":3,\"operation\":\"\",\"prevID\":[2]},\"otherStack\":{\"value\":0,\"operation\":\"x\",\"prevID\":[44]}}}", "wait 1");
        Assert.Equal(new[] { 2, 44 }, Centre.Cast<Transform>().Select(s => s.GetChild(0).GetComponent<CardController>().card.cardID));

        Run("drag stack 1 take");
        // previousParent and previousIndex put the stack back into Centre at index 1.
        Run("server {\"messageType\":\"undoAddToTakeArea\",\"data\":{\"checksum\":\"u4\",\"previousParent\":\"Centre\",\"previousIndex\":1,\"currentIndex\":0}}");
        Assert.Equal(0, Area("Take Area").childCount);
        Assert.Equal(2, Centre.childCount);
        AssertNoErrors();
    }

    [Fact]
    public void EndOfGamePanelsForWinnerLoserAndTie()
    {
        StartMatch(true, 0);
        GameManager game = Get<GameManager>();
        // With "cards" victory conditions, winnerCards shows as the player's score and loserCards
        // as the opponent's.
        Run("server {\"messageType\":\"winner\",\"data\":{\"victoryConditions\":\"cards\",\"winnerCards\":30,\"loserCards\":20,\"penaltyScore\":5,"
            + "\"penaltyName\":\"Bob\",\"lastTakeScore\":3,\"lastTakeName\":\"Ann\",\"bonusName\":\"Ann\"}}");
        Assert.True(game.endGamePanel.activeSelf);
        Assert.Equal("You won!", game.endGameMessageText.text);
        Assert.Equal("30", game.myScoreText.text);
        Assert.Equal("Penalty: -5 applied to Bob", game.penaltiesWrapUpText.text);
        Assert.Equal("Centre cards: 3 added to Ann", game.centreCardsWrapUpText.text);
        Assert.False(game.bonusWrapUpText.gameObject.activeSelf);
        Assert.Equal("20", game.opponentScore.text);

        // matchSurrendered replaces the score with "You Conceded" and hides the wrap-up panel.
        Run("server {\"messageType\":\"loser\",\"data\":{\"victoryConditions\":\"points\",\"winnerScore\":40,\"loserScore\":10,\"matchSurrendered\":true}}");
        Assert.Equal("You Conceded", game.myScoreText.text);
        Assert.False(game.wrapUpPanel.activeSelf);

        // A tie shows the one shared score in the opponent's score field.
        Run("server {\"messageType\":\"tie\",\"data\":{\"score\":12}}");
        Assert.Equal("Tie Game!", game.endGameMessageText.text);
        Assert.Equal("12", game.opponentScoreText.text);
        AssertNoErrors();
    }

    [Fact]
    public void PauseResumeResyncAndCancelAfterADisconnection()
    {
        StartMatch(true, 0, 1);
        Run("server {\"messageType\":\"pauseGame\",\"data\":{\"sessionID\":\"s1\"}}");
        Assert.Equal("Waiting for other player to reconnect...", Popup());

        // The same full state is used for both resumeGame and resync; it rebuilds hands, scores
        // and one centre pile of value 4.
        string state = "{\"sessionID\":\"s1\",\"checksum\":\"r1\",\"victoryConditions\":\"points\",\"opponentName\":\"Bob\",\"isMyTurn\":true,"
            + "\"playerCards\":[5,6],\"opponentCards\":3,\"playerScore\":8,\"opponentScore\":9,\"centrePiles\":[{\"value\":4,\"operation\":\"\",\"currentID\":[3]}]}";
        Run("server {\"messageType\":\"resumeGame\",\"data\":" + state + "}", "wait 1");
        Assert.Equal("Game resumed.", Popup());
        Assert.Equal(2, Area("Player Hand").childCount);
        Assert.Equal(3, Area("Opponent Hand").childCount);
        Assert.Equal(4, Stack(0).value);
        Assert.Equal("8", Get<GameManager>().playerScore.text);

        // The popup is dismissed and card 5 is discarded. resync then discards that move and
        // rebuilds the single pile from the state, taking checksum "r1".
        Run("click ActionManager.HidePopupWarning", "drag hand 0 table", "server {\"messageType\":\"resync\",\"data\":" + state + "}", "wait 1");
        Assert.Equal("Invalid move. \nTurn restarted.", Popup());
        Assert.Equal(1, Centre.childCount);
        Assert.Equal("r1", ServerCommunication.checksum);

        // Cancelling clears sessionID to "".
        Run("server {\"messageType\":\"cancelExistingGame\",\"data\":{}}");
        Assert.Equal("Other player cancelled the game.", Popup());
        Assert.Equal("", ServerCommunication.sessionID);
        AssertNoErrors();
    }

    [Fact]
    public void AbandoningAPausedGameCancelsItOnTheServer()
    {
        StartMatch(true, 0);
        // Confirming the abandon while paused sends cancelExistingGame for session "s1", then
        // loads MainMenu.
        Run("server {\"messageType\":\"pauseGame\",\"data\":{\"sessionID\":\"s1\"}}", "click GameManager.AbandonGame", "click GameManager.PromptAbandonGameConfirm", "wait 1");

        Assert.Equal("s1", (string)Sent("cancelExistingGame")["sessionID"]);
        Assert.Equal("MainMenu", SceneController.GetLoadedScene());
        AssertNoErrors();
    }

    [Fact]
    public void ADroppedConnectionShowsThePopupAndReturnsToLogin()
    {
        StartMatch(true, 0);
        Run("server drop");
        Assert.NotNull(GameObject.Find("Connection Lost Popup(Clone)"));
        // After 5 seconds the client is back at Login and the lost-connection popup is gone.
        Run("wait 5");
        Assert.Equal("Login", SceneController.GetLoadedScene());
        Assert.Null(GameObject.Find("Connection Lost Popup(Clone)"));
        AssertNoErrors();
    }

    [Fact]
    public void ServerErrorShowsTheGeneralErrorPopup()
    {
        StartMatch(true, 0);
        Run("server {\"messageType\":\"error\",\"data\":{\"message\":\"Session expired\"}}");

        GeneralErrorAnimation popup = Get<GeneralErrorAnimation>();
        Assert.Equal("Session expired", popup.popupMessage.text);
        // Its hide animation ends by removing it, so a later lost connection shows its own popup
        Run("wait 3", "server drop");
        // A destroyed Unity object compares equal to null through Unity's == overload, so this
        // shows the popup was removed.
        Assert.True(popup == null);
        Assert.NotNull(GameObject.Find("Connection Lost Popup(Clone)"));
        AssertNoErrors();
    }

    [Fact]
    public void SendsReachTheServerWholeAndInOrder()
    {
        ConnectToServer();
        WsClient client = GameObject.Find("Server Communication Manager").GetComponent<ServerCommunication>().client;
        // 50 messages, with number 25 being 100000 characters long, so one large frame sits
        // between small ones.
        string[] messages = Enumerable.Range(0, 50).Select(i => "{\"message\":\"" + (i == 25 ? new string('x', 100000) : "m" + i) + "\"}").ToArray();
        foreach (string message in messages)
        {
            client.Send(message);
        }

        // Waits until the final message is the last one received; TakeLast(50) then ignores
        // anything the server got before these sends.
        Assert.True(Engine.RunUntil(() => Host.Server.Received.Count >= 50 && Host.Server.Received[^1] == messages[49]));
        Assert.Equal(messages, Host.Server.Received.TakeLast(50));
    }
}
