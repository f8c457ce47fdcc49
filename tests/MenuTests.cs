/*
 * Exercises the login, guest and main menu scenes by typing host commands (click, set, load,
 * server, swipe, wait) and then reading private fields of the scene's components. Each test starts
 * from the settings that GameTest resets. The constructor records how many messages the server
 * side already holds, so Sent sees only what the current test made the game send. Connect and
 * ToMenu bring the game online and inject a connected reply whose flags drive the student,
 * multiplayer-lock and version behaviour. Sent then polls for outgoing JSON messages by type and
 * hands back their data for assertions.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Login, guest and main menu scenes, driven through the host's commands.
public class MenuTests : GameTest
{
    /// <summary>
    /// Count of messages the server had received when this test object was built; Sent skips that
    /// many, so earlier traffic can't satisfy a lookup.
    /// </summary>
    private readonly int mark;

    public MenuTests()
    {
        mark = Host.Server.Received.Count;
    }

    /// <summary>
    /// Evaluated on every access, so it always reaches the MainMenuManager of the scene loaded now,
    /// including after a reload of MainMenu.
    /// </summary>
    private MainMenuManager Menu => Get<MainMenuManager>();

    /// <summary>
    /// Reads a private GameObject field of the current menu by name; tests check its activeSelf to
    /// see which panel or button is shown.
    /// </summary>
    private GameObject Panel(string field) => Field<GameObject>(Menu, field);

    /// <summary>
    /// Same field read on the first GuestSessionManager found, used while the login or guest scene
    /// is up.
    /// </summary>
    private static T Guest<T>(string field) => Field<T>(Get<GuestSessionManager>(), field);

    /// <summary>
    /// Index order as the tests trace it: 0 subtraction, 1 multiplication and division, 2 simple
    /// fraction, 3 complex fraction, 4 indices (stored subtraction and indices give
    /// true,false,false,false,true).
    /// </summary>
    private Toggle[] Wildcards => Field<Toggle[]>(Menu, "wildcardsToggles");

    /// <summary>
    /// Index 0 scores by cards and index 1 by points, as the stored points setting and the cards
    /// victory condition in an invitation show.
    /// </summary>
    private Toggle[] Scoring => Field<Toggle[]>(Menu, "scoringToggles");

    private string Text(object script, string field) => Field<TextMeshProUGUI>(script, field).text;

    /// <summary>
    /// Opens the connection, then injects the server's connected reply, so the three flags are in
    /// place before any menu is loaded.
    /// </summary>
    private void Connect(bool student = false, bool locked = false, bool valid = true)
    {
        ConnectToServer();
        // Doubled braces are escapes in the interpolated string; Connect(true, true, false)
        // injects data {"isStudent":true,"lockMultiplayer":true,"hasValidVersion":false}.
        Run($"server {{\"messageType\":\"connected\",\"data\":{{\"isStudent\":{Lower(student)},\"lockMultiplayer\":{Lower(locked)},\"hasValidVersion\":{Lower(valid)}}}}}");
    }

    private void ToMenu(bool student = false)
    {
        // Connecting first means the menu's start sees the flags from the reply rather than
        // GameTest's defaults.
        Connect(student);
        Run("load MainMenu");
    }

    /// <summary>
    /// bool.ToString gives True or False, while JSON literals must be lowercase.
    /// </summary>
    private static string Lower(bool value) => value.ToString().ToLowerInvariant();

    /// <summary>The data of the n-th message of that type the game sent in this test (waited for up to 1 s), or null.</summary>
    private JToken Sent(string message, int n = 1)
    {
        // SpinUntil evaluates the condition at least once, so found is assigned before the return
        // line reads it.
        string[] found = null;
        // Each poll re-filters every message after mark by the raw text "message":"<type>"
        // including the closing quote, and stops once n matches exist or after 1000 ms. A message
        // that never comes therefore costs the full second.
        SpinWait.SpinUntil(() => (found = Host.Server.Received.Skip(mark).Where(m => m.Contains($"\"message\":\"{message}\"")).ToArray()).Length >= n, 1000);
        // n counts from 1, so Sent("startSearch", 2) returns found[1], the test's second search;
        // only the data member is returned, and callers needing top-level fields go through Root.
        return found.Length >= n ? JObject.Parse(found[n - 1])["data"] : null;
    }

    [Fact]
    public void GuestTriesArePlayedKeptAcrossARestartAndStopAtZero()
    {
        // A unique temp file backs PlayerPrefs so the tries outlive the Host, and building a new
        // Host on the same file plays the part of a restart.
        string file = Path.Combine(Path.GetTempPath(), "menu-tries-" + Guid.NewGuid() + ".json");
        try
        {
            PlayerPrefs.FilePath = file;
            PlayerPrefs.SetInt("availableTries", 2);
            // The new Host starts the game afresh from the file holding two tries.
            new Host(file, line => { lock (log) log.Add(line); });
            Run("click GuestSessionManager.ToggleGuestDetailsPoup true");
            // The popup shows tries left over the cap of ten.
            Assert.Equal("2 / 10", Guest<TextMeshProUGUI>("currentTriesText").text);
            Assert.True(Guest<GameObject>("guestSessionPopup").activeSelf);

            // Leaves Solitaire through the options menu and reopens the guest solitaire panel,
            // ready for another PlaySolitaire.
            string[] leaveAndOpen = { "click GameManager.ToggleOptionsMenu", "click CameraTransitionManager.LoadSceneFromSolitaire MainMenu", "click GuestSessionManager.ToggleSolitairePanel true" };
            Run("click GuestSessionManager.StartGuestSession", "click GuestSessionManager.ToggleSolitairePanel true", "click GuestSessionManager.PlaySolitaire");
            // Each PlaySolitaire spends one try: 2 becomes 1 here and 0 after the second play.
            Assert.Equal(("Solitaire", 1), (SceneController.GetLoadedScene(), DataHandler.GetAvailableTries()));
            Run(leaveAndOpen);
            // The guest panel's toggles are saved when play starts: wildcard 1 as
            // multiplicationAndDivision and scoring 1 as isForPoints, with indices left off.
            Run("set GuestSessionManager.wildcardsToggles.1.isOn true", "set GuestSessionManager.scoringToggles.1.isOn true", "click GuestSessionManager.PlaySolitaire");
            Assert.Equal(0, DataHandler.GetAvailableTries());
            Assert.True(DataHandler.GetData("multiplicationAndDivision") && DataHandler.GetData("isForPoints") && !DataHandler.GetData("indices"));

            Run(leaveAndOpen);
            // With zero tries, PlaySolitaire stays in the Guest scene and shows the warning panel
            // instead of loading a game.
            Run("click GuestSessionManager.PlaySolitaire");
            Assert.Equal("Guest", SceneController.GetLoadedScene());
            Assert.True(Guest<GameObject>("warningPanel").activeSelf);
            Run("click GuestSessionManager.HideWarningPanel", "click GuestSessionManager.ToggleHamburgerMenu", "click GuestSessionManager.ToggleLogoutPanel true");
            // The hamburger menu's open state lives in an Animator bool, not in activeSelf.
            Assert.True(Guest<GameObject>("hamburgerMenuPanel").GetComponent<Animator>().GetBool("isOpen"));
            Assert.True(Guest<GameObject>("logoutPanel").activeSelf);
            Run("click GuestSessionManager.Logout");
            Assert.Equal("Login", SceneController.GetLoadedScene());

            // After a restart the start button stays shut
            new Host(file, line => { lock (log) log.Add(line); });
            Run("click GuestSessionManager.ToggleGuestDetailsPoup true");
            Assert.Equal("0 / 10", Guest<TextMeshProUGUI>("currentTriesText").text);
            // Zero tries make the start button non-interactable; the host then refuses the click,
            // so the scene stays Login and no try goes negative.
            Assert.False(Guest<Button>("startGuestSessionButton").interactable);
            Run("click GuestSessionManager.StartGuestSession");
            Assert.Equal("Login", SceneController.GetLoadedScene());
            Assert.Equal(0, DataHandler.GetAvailableTries());
            AssertNoErrors();
        }
        finally
        {
            // Runs even when an assertion fails, putting PlayerPrefs back on memory storage before
            // the file is removed.
            PlayerPrefs.FilePath = null;
            File.Delete(file);
        }
    }

    [Fact]
    public void MenuStartRestoresSettingsAsksForTheLastLevelsAndFollowsTheServersFlags()
    {
        // Stored subtraction, indices and points settings are what the menu's start is expected to
        // restore into wildcards 0 and 4 and scoring 1.
        PlayerPrefs.SetInt("subtraction", 1);
        PlayerPrefs.SetInt("indices", 1);
        PlayerPrefs.SetInt("points", 1);
        // A student, locked and outdated client: the menu shows the update panel, hides the
        // account button and disables both play buttons.
        Connect(student: true, locked: true, valid: false);
        Run("load MainMenu");
        Assert.Equal(new[] { true, false, false, false, true }, Wildcards.Select(t => t.isOn));
        // Loading the menu also asks the server for the last played levels.
        Assert.True(Scoring[1].isOn && !Scoring[0].isOn && Sent("getLastPlayedLevels") != null);
        Assert.True(Panel("updateVersionPanel").activeSelf && !Panel("accountButton").activeSelf);
        Assert.False(Field<Button>(Menu, "singlePlayerButton").interactable || Field<Button>(Menu, "multiplayerButton").interactable);
        // With the version flag false, the multiplayer click opens no panel, and the update
        // redirect goes through OpenURL, which the host logs.
        Run("click MainMenuManager.RedirectToUpdatePage", "click MainMenuManager.ShowMutiplayerModePanel");
        Assert.True(Logged("OpenURL: https://www.cardgame.example/app/package-download/"));
        Assert.False(Panel("multiplayerModeSelectionPanel").activeSelf);

        // A second connected reply clears the student and version flags but keeps the lock. After
        // the reload, the last played levels reply replaces the stored choices: points ticks
        // scoring 1 and multAndDiv ticks only wildcard 1.
        Run("server {\"messageType\":\"connected\",\"data\":{\"isStudent\":false,\"lockMultiplayer\":true,\"hasValidVersion\":true}}", "load MainMenu",
            "server {\"messageType\":\"getLastPlayedLevels\",\"data\":{\"victoryConditions\":\"points\",\"multAndDiv\":true}}",
            "click MainMenuManager.ShowSinglePlayerPanel");
        Assert.True(Panel("accountButton").activeSelf && !Panel("updateVersionPanel").activeSelf);
        // The lock alone still keeps multiplayer disabled while single player opens.
        Assert.True(Field<Button>(Menu, "singlePlayerButton").interactable && !Field<Button>(Menu, "multiplayerButton").interactable);
        Assert.Equal(new[] { false, true, false, false, false }, Wildcards.Select(t => t.isOn));
        Assert.True(Scoring[1].isOn && DataHandler.GetData("isForPoints"));
        AssertNoErrors();
    }

    [Fact]
    public void PlayBotSendsTheChoicesAndSolitaireSavesThemAndLoads()
    {
        // The user id set here is expected back as myUID in the AI game request.
        Run("set ServerCommunication.userID u1");
        ToMenu();
        Run("click MainMenuManager.ShowSinglePlayerPanel", "set MainMenuManager.wildcardsToggles.2.isOn true",
            "set MainMenuManager.scoringToggles.1.isOn true", "click MainMenuManager.PlayBOT");
        JToken bot = Sent("startAIGame");
        // Wildcard 2 goes out as simpleFraction and scoring 1 as victoryConditions points, while
        // subtraction stays false.
        Assert.Equal(("u1", true, false, "points"), ((string)bot["myUID"], (bool)bot["simpleFraction"], (bool)bot["subtraction"], (string)bot["victoryConditions"]));
        // Starting a bot game also saves the same choices as last played levels.
        Assert.Equal("points", (string)Sent("saveLastPlayedLevels")["victoryConditions"]);
        Assert.True(Panel("waitingResponsePanel").activeSelf && Panel("cancelWaitingResponseBot").activeSelf);
        // After the popups close, the solitaire panel's choices go to DataHandler before Solitaire
        // loads: wildcard 4 as indices, with isForPoints off even though points was ticked for the
        // bot game.
        Run("click MainMenuManager.HidePopupPanels", "click MainMenuManager.ShowSolitairePanel",
            "set MainMenuManager.wildcardsToggles.4.isOn true", "click MainMenuManager.PlaySolitaire");
        Assert.Equal("Solitaire", SceneController.GetLoadedScene());
        Assert.True(DataHandler.GetData("indices") && !DataHandler.GetData("isForPoints"));
        AssertNoErrors();
    }

    [Fact]
    public void MultiplayerPanelSearchesHostsJoinsAndPicksALevel()
    {
        ToMenu();
        // In random matching, ticking wildcard 2 also ticks the lower levels, so the search
        // carries subtraction, multiplication and division and fraction but not complex fraction;
        // the toggle art shows level images.
        Run("click MainMenuManager.ShowMutiplayerModePanel", "set MainMenuManager.wildcardsToggles.2.isOn true");
        Assert.Equal("Level 1", Field<Toggle>(Menu, "additionToggle").GetComponent<RawImage>().texture.name);
        Run("click MainMenuManager.SearchRandomGame");
        JToken search = Sent("startSearch");
        Assert.True((bool)search["subtraction"] && (bool)search["multiplicationAndDivision"] && (bool)search["fraction"] && !(bool)search["complexFraction"]);
        Assert.True(Panel("randomGameWaitingPanel").activeSelf);
        Run("click MainMenuManager.CancelRandomGameSearch");
        Assert.NotNull(Sent("cancelSearch"));

        // Hosting switches the toggle art to wildcard images; the server's createGame code 4321 is
        // shown in the waiting panel and sent back when the host cancels.
        Run("set Toggle[HostGameToggle].isOn true", "click MainMenuManager.HostGame",
            "server {\"messageType\":\"createGame\",\"data\":{\"code\":4321}}");
        Assert.NotNull(Sent("createGame"));
        Assert.Equal("Wildcard 1", Field<Toggle>(Menu, "additionToggle").GetComponent<RawImage>().texture.name);
        Assert.Contains("4321", Panel("hostGameWaitingPanel").GetComponentInChildren<TextMeshProUGUI>().text);
        Run("click MainMenuManager.CancelHostGame");
        Assert.Equal(4321u, (uint)Sent("createGameCancelled")["code"]);

        // A code containing a letter sends no joinGame at all, so Sent waits its full second and
        // returns null.
        Run("click MainMenuManager.ToggleGameCodeInputArea true", "set MainMenuManager.gameCodeInput.text 12a", "click MainMenuManager.JoinGameWithCode");
        Assert.Null(Sent("joinGame"));
        // A numeric code is sent as an unsigned number; a joinGameFailed reply swaps the waiting
        // panel for the error panel.
        Run("set MainMenuManager.gameCodeInput.text 77", "click MainMenuManager.JoinGameWithCode", "server {\"messageType\":\"joinGameFailed\",\"data\":{}}");
        Assert.Equal(77u, (uint)Sent("joinGame")["code"]);
        Assert.True(Panel("joinGameWithCodeErrorPanel").activeSelf && !Panel("joinGameWaitingPanel").activeSelf);

        Run("click MainMenuManager.SelectMultiplayerMode Multiplayer", "swipe 250");
        // The centred level gets its Outline enabled and is scaled to 1.1.
        Assert.Equal(3, Menu.selectedLevel);
        Transform item = GameObject.Find("Level 3").transform;
        Assert.True(item.GetComponent<Outline>().enabled);
        Assert.Equal(1.1f, item.localScale.x, 3);
        // A tap on the already centred level opens confirmation. SearchMatch then sends a second
        // startSearch whose wildcard flags follow level 3 (multiplication and division on,
        // fraction off) and whose scoring is the given points.
        Run("click CarouselPicker.OpenConfirmationScreen 3", "click MainMenuManager.SearchMatch points");
        Assert.True(Field<GameObject>(Get<CarouselPicker>(), "confirmationScreen").activeSelf);
        search = Sent("startSearch", 2);
        Assert.True((bool)search["multiplicationAndDivision"] && !(bool)search["fraction"]);
        Assert.Equal("points", (string)search["victoryConditions"]);
        AssertNoErrors();
    }

    [Fact]
    public void StudentFetchesFriendsChallengesOneAndAnswersInvitations()
    {
        // Name and user id set here are expected back in the invitation as myName and as the
        // sender.
        Run("set ServerCommunication.playerName Ann", "set ServerCommunication.userID u1");
        ToMenu(student: true);
        // Asking for the class list disables the classmates button, and once the list arrives the
        // schoolmates button is usable with one FriendEntry per friend.
        Run("click MainMenuManager.ShowMutiplayerModePanel", "click MainMenuManager.FetchFriends class");
        Assert.NotNull(Sent("fetchAvailableFriends"));
        Assert.False(Field<Button>(Menu, "classmatesButton").interactable);
        Run("server {\"messageType\":\"friendsList\",\"data\":{\"list\":[{\"uid\":\"b2\",\"name\":\"bob brown\"},{\"uid\":\"c3\",\"name\":\"Cat\"}]}}");
        Assert.True(Field<Button>(Menu, "schoolmatesButton").interactable);
        // Initials take the first letter of each word, upper-cased: bob brown gives BB.
        Assert.Equal("BB", Text(Get<FriendEntry>(0), "playerInitials"));

        // Selecting one friend clears the other's outline, so only the last pick stays marked.
        Run("click FriendEntry[1].SelectFriend", "click FriendEntry[0].SelectFriend");
        Assert.True(Field<GameObject>(Get<FriendEntry>(0), "outlineObject").activeSelf);
        Assert.False(Field<GameObject>(Get<FriendEntry>(1), "outlineObject").activeSelf);
        // Challenging entry 1 (uid c3) with scoring 1 sends an invitation naming c3, the player's
        // name and points; cancelling then sends invitationDeclined with c3 as sender_uid.
        Run("click FriendEntry[1].ChallengeFriendHelper", "set MainMenuManager.scoringToggles.1.isOn true", "click MainMenuManager.SendInvitation");
        JToken invitation = Sent("invitationSent");
        Assert.Equal(("c3", "Ann", "points"), ((string)invitation["opponentUID"], (string)invitation["myName"], (string)invitation["victoryConditions"]));
        Run("click MainMenuManager.CancelInvitation");
        Assert.Equal("c3", (string)Sent("invitationDeclined")["sender_uid"]);

        // An incoming invitation applies the sender's choices and locks the toggles: subtraction
        // true ticks and disables wildcard 0, and cards ticks scoring 0.
        Run("server {\"messageType\":\"invitationReceived\",\"data\":{\"opponentUID\":\"b2\",\"opponentName\":\"Bob\",\"subtraction\":true,\"victoryConditions\":\"cards\"}}");
        Assert.Equal((true, false, true), (Wildcards[0].isOn, Wildcards[0].interactable, Scoring[0].isOn));
        Assert.True(Panel("acceptInvitationButton").activeSelf && Panel("declineInvitationButton").activeSelf);
        // Declining answers with the sender's uid, the test's second invitationDeclined message.
        Run("click MainMenuManager.DeclineInvitation");
        Assert.Equal("b2", (string)Sent("invitationDeclined", 2)["sender_uid"]);
        // Without a subtraction flag the second invitation is accepted; the reply names the sender
        // as receiver_uid and carries the invited scoring.
        Run("server {\"messageType\":\"invitationReceived\",\"data\":{\"opponentUID\":\"b2\",\"opponentName\":\"Bob\",\"victoryConditions\":\"cards\"}}",
            "click MainMenuManager.AcceptInvitation");
        JToken accepted = Sent("invitationAccepted");
        Assert.Equal(("b2", "cards"), ((string)accepted["receiver_uid"], (string)accepted["victoryConditions"]));

        // The server's decline shows a cancellation message and unlocks the toggles again.
        Run("server {\"messageType\":\"invitationDeclined\",\"data\":{}}");
        Assert.Equal("Invitation cancelled", Text(Menu, "errorMessage"));
        Assert.True(Wildcards[0].interactable);
        Run("click MainMenuManager.FetchFriends school", "server {\"messageType\":\"friendsList\",\"data\":{\"list\":[]}}",
            "server {\"messageType\":\"playerUnavailable\",\"data\":{}}");
        Assert.Equal("Invitation failed. Invited user unavailable", Text(Menu, "errorMessage"));
        // The match includes the closing quote, so fetchAvailableFriends and
        // fetchAvailableFriendsFull are counted apart.
        Assert.NotNull(Sent("fetchAvailableFriendsFull", 2));
        AssertNoErrors();
    }

    [Fact]
    public void AnExistingGameIsOfferedOnceTheMenuIsUpAndCanBeResumedOrCancelled()
    {
        Connect();
        // An existingGame reply while still on Login only stores the session; the resume panel
        // appears once MainMenu loads.
        Run("server {\"messageType\":\"existingGame\",\"data\":{\"sessionID\":\"s9\"}}");
        Assert.Equal("Login", SceneController.GetLoadedScene());
        Run("load MainMenu");
        Assert.True(Panel("resumeGamePanel").activeSelf);
        Run("click MainMenuManager.AcceptResumeGame", "server {\"messageType\":\"waitingForOpponent\",\"data\":{}}");
        // The session id sits at the top level of the sent message, not inside data, hence Root.
        Assert.Equal("s9", (string)Sent("reconnectExistingGame").Root["sessionID"]);
        Assert.True(Panel("waitingForOpponentPanel").activeSelf);

        // Confirming the cancel sends cancelExistingGame and closes both panels. The server's own
        // cancelExistingGame later shows an error and empties sessionID.
        Run("click MainMenuManager.DisplayPromptConfirmCancelResume", "click MainMenuManager.ConfirmCancelResumeGame");
        Assert.Equal("s9", (string)Sent("cancelExistingGame").Root["sessionID"]);
        Assert.False(Panel("waitingForOpponentPanel").activeSelf || Panel("confirmCancelResumeGamePanel").activeSelf);
        Run("server {\"messageType\":\"cancelExistingGame\",\"data\":{}}");
        Assert.Equal("The other player cancelled the game.", Text(Menu, "errorMessage"));
        Assert.Equal("", ServerCommunication.sessionID);

        // Panels that only HidePopupPanels closes each hold a button that carries it
        Run("click MainMenuManager.HidePopupPanels");
        Assert.False(Panel("errorPanel").activeSelf);
        Run("click MainMenuManager.ShowLogoutPanel", "click MainMenuManager.HidePopupPanels");
        Assert.False(Panel("logoutPanel").activeSelf);
        Run("click MainMenuManager.SelectMultiplayerMode Multiplayer", "click MainMenuManager.HidePopupPanels");
        Assert.False(Panel("levelSelectionPanel").activeSelf);
        AssertNoErrors();
    }

    [Fact]
    public void AccountRequestsPostThePlayerAndShowTheBackendsAnswer()
    {
        // idToken is set with no value, so the later cancel request reaches the backend without a
        // token and is answered as unauthorized.
        Run("set ServerCommunication.userID u1", "set ServerCommunication.idToken");
        ToMenu();
        Run("server {\"messageType\":\"getLastPlayedLevels\",\"data\":{\"victoryConditions\":\"cards\"}}",
            "click MainMenuManager.ToggleUserAccountPanel", "click MainMenuManager.CancelSubscriptionConfirmationPrompt");
        Assert.True(Panel("userAccountPanel").activeSelf && Panel("cancelSubscriptionConfirmationPrompt").activeSelf);
        // Posts counted before both cancel clicks let Single prove that false sends nothing and
        // true sends exactly one post.
        int posts = Host.Server.Posts.Count;
        Run("click MainMenuManager.CancelSubscription false");
        Assert.False(Panel("cancelSubscriptionConfirmationPrompt").activeSelf);
        Run("click MainMenuManager.CancelSubscriptionConfirmationPrompt", "click MainMenuManager.CancelSubscription true");
        TextMeshProUGUI message = Get<DestroyPopup>().GetComponentInChildren<TextMeshProUGUI>();
        // The popup reads Please wait... until the backend answers, and the test waits for that
        // text to change.
        Assert.True(Engine.RunUntil(() => message.text != "Please wait..."));
        Assert.Equal("Unauthorized: no token", message.text);
        var post = Host.Server.Posts.Skip(posts).Single();
        // The cancel posts the player id as JSON to the subscription cancel path.
        Assert.Equal(("/api/subscription/game/cancel", "{\"player_id\":\"u1\"}"), (post.Path, post.Body));
        // Once the answer is in, the popup's single button is shown, and DestroyThisPopup removes
        // the popup instance.
        Assert.True(Get<DestroyPopup>().GetComponentsInChildren<Button>().Single().gameObject.activeSelf);
        Run("click DestroyPopup.DestroyThisPopup");
        Assert.Null(GameObject.Find("Cancel Subscription Popup(Clone)"));

        // With token tok, deleting the account sends a Bearer header, empties idToken and returns
        // to Login, leaving the popup text that starts with the deletion notice.
        Run("set ServerCommunication.idToken tok", "click MainMenuManager.DeleteAccountConfirmationPrompt", "click MainMenuManager.DeleteAccount true");
        message = Get<DestroyPopup>().GetComponentInChildren<TextMeshProUGUI>();
        Assert.True(Engine.RunUntil(() => SceneController.GetLoadedScene() == "Login"));
        Assert.StartsWith("Your account was deleted", message.text);
        Assert.Equal(("/api/account/delete", "Bearer tok"), (Host.Server.Posts.Last().Path, Host.Server.Posts.Last().Authorization));
        Assert.Equal("", ServerCommunication.idToken);
        AssertNoErrors();
    }

    [Fact]
    public void SaveConfigKeepsTheChoicesAndHidePopupPanelsClosesThemAll()
    {
        ToMenu();
        // SaveConfig stores wildcard 3 as complexFraction and scoring 1 as points with mostCards
        // off; reloading the menu restores both toggles from those settings.
        Run("click MainMenuManager.ShowSolitairePanel", "set MainMenuManager.wildcardsToggles.3.isOn true", "set MainMenuManager.scoringToggles.1.isOn true", "click MainMenuManager.SaveConfig");
        Assert.True(DataHandler.GetData("complexFraction") && DataHandler.GetData("points") && !DataHandler.GetData("mostCards"));
        Run("load MainMenu");
        Assert.True(Wildcards[3].isOn && Scoring[1].isOn);

        // Only the first five are checked as open; errorPanel, opened by the joinGameFailed reply,
        // is checked only for being closed.
        string[] panels = { "levelSelectionPanel", "wildCardSelectionPanel", "userAccountPanel", "logoutPanel", "resumeGamePanel", "errorPanel" };
        Run("click MainMenuManager.SelectMultiplayerMode Multiplayer", "click MainMenuManager.ShowSolitairePanel", "click MainMenuManager.ToggleUserAccountPanel",
            "click MainMenuManager.ShowLogoutPanel", "click MainMenuManager.DisplayResumePanel", "server {\"messageType\":\"joinGameFailed\",\"data\":{}}");
        Assert.All(panels.Take(5), p => Assert.True(Panel(p).activeSelf, p));
        Run("click MainMenuManager.HidePopupPanels");
        Assert.All(panels, p => Assert.False(Panel(p).activeSelf, p));
        AssertNoErrors();
    }

    [Fact]
    public void AChallengeOffersOnlyTheInviteWhateverThePanelShowedBefore()
    {
        // Buttons for solitaire, bot play and invitation answers; a friend challenge must leave
        // each of them hidden.
        string[] others = { "playBOTButton", "playSolitaireButton", "acceptInvitationButton", "declineInvitationButton" };
        ToMenu(student: true);
        // The single player panel is shown and hidden first, so its buttons were the last ones
        // active before the challenge.
        Run("click MainMenuManager.ShowSinglePlayerPanel", "click MainMenuManager.HidePopupPanels", "click MainMenuManager.ShowMutiplayerModePanel",
            "server {\"messageType\":\"friendsList\",\"data\":{\"list\":[{\"uid\":\"c3\",\"name\":\"Cat\"}]}}", "click FriendEntry.ChallengeFriendHelper");
        Assert.True(Panel("wildCardSelectionPanel").activeSelf && Panel("inviteButton").activeSelf);
        Assert.DoesNotContain(others, p => Panel(p).activeSelf);

        // Declining an incoming invitation and challenging again brings back the invite layout,
        // header text, interactable toggles and the chosen opponent id.
        Run("server {\"messageType\":\"invitationReceived\",\"data\":{\"opponentUID\":\"b2\",\"opponentName\":\"Bob\",\"victoryConditions\":\"points\"}}",
            "click MainMenuManager.DeclineInvitation", "click FriendEntry.ChallengeFriendHelper");
        Assert.True(Panel("inviteButton").activeSelf && Panel("wildCardSelectionBackButton").activeSelf);
        Assert.DoesNotContain(others, p => Panel(p).activeSelf);
        Assert.Equal("How do you want to play?", Text(Menu, "headerMessage"));
        Assert.True(Wildcards.Concat(Scoring).All(t => t.interactable));
        Assert.Equal("c3", ServerCommunication.opponentID);
        AssertNoErrors();
    }

    [Fact]
    public void WildcardTogglesActAsOrderedLevelsOnlyWhileRandomMatchingIsOn()
    {
        ToMenu();
        // While random matching is on, ticking 4 and then unticking 1 leaves only toggle 0 on, so
        // unticking a level also clears the higher ones.
        Run("click MainMenuManager.ShowMutiplayerModePanel", "set MainMenuManager.wildcardsToggles.4.isOn true", "set MainMenuManager.wildcardsToggles.1.isOn false");
        Assert.Equal(new[] { true, false, false, false, false }, Wildcards.Select(t => t.isOn));
        // Hosting turns the level behaviour off: ticking 3 adds just that toggle, giving 0 and 3.
        Run("set Toggle[HostGameToggle].isOn true", "set MainMenuManager.wildcardsToggles.3.isOn true");
        Assert.Equal(new[] { true, false, false, true, false }, Wildcards.Select(t => t.isOn));
        // In the single player panel, ticking 2 leaves toggle 0 off.
        Run("click MainMenuManager.ShowMutiplayerModePanel", "click MainMenuManager.ShowSinglePlayerPanel", "set MainMenuManager.wildcardsToggles.2.isOn true");
        Assert.False(Wildcards[0].isOn);
        AssertNoErrors();
    }

    [Fact]
    public void CarouselSnapsPastTheFirstAndLastLevelsAndATapOnAnotherLevelMovesThereBeforeConfirming()
    {
        ToMenu();
        RectTransform panel = Get<CarouselPicker>().GetComponent<RectTransform>();
        // Levels sit 600 units apart on the panel's x: level 1 at 1500, level 4 at -300 and level
        // 6 at -1500. Swipes that overshoot either end, such as 1750 from -1500, settle on the end
        // level.
        Run("click MainMenuManager.SelectMultiplayerMode Multiplayer", "swipe -1400");
        Assert.Equal((6, -1500f), (Menu.selectedLevel, panel.anchoredPosition.x));
        Run("swipe 1750");
        Assert.Equal((1, 1500f), (Menu.selectedLevel, panel.anchoredPosition.x));
        Run("swipe -1900");
        Assert.Equal((6, -1500f), (Menu.selectedLevel, panel.anchoredPosition.x));
        // A tap on a level that isn't centred moves the carousel there (level 4 at -300) without
        // confirming; a second tap on it opens confirmation with that level's image.
        Run("click CarouselPicker.OpenConfirmationScreen 4");
        Assert.Equal((4, -300f), (Menu.selectedLevel, panel.anchoredPosition.x));
        Assert.False(Field<GameObject>(Get<CarouselPicker>(), "confirmationScreen").activeSelf);
        Run("click CarouselPicker.OpenConfirmationScreen 4");
        Assert.Equal("Level 4", Field<Image>(Get<CarouselPicker>(), "selectedLevelImage").sprite.name);
        AssertNoErrors();
    }
}
