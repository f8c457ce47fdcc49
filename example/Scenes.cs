// The host's part: builds the game's five scenes and its prefabs in code, as the engine's scene
// files would hold them, and wires the serialized fields the way a scene file does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Scenes
{
    private static GameObject[] cardPrefabs;
    private static GameObject blankCardPrefab, stackPrefab, historyEntryPrefab, detailsPanelPrefab, plusSignPrefab, friendEntryPrefab;

    // The calls that the scene files give buttons' events: "[Scene:]Where Script.Method [argument]", where
    // Where is Script.field for the button that a script shows, hides, enables or disables through that
    // field, Script.field/ for a button inside the panel of that field, / for one at the top of the scene.
    private static readonly string[] buttonCalls =
    {
        "ActionManager.submitButton ActionManager.Commit", "ActionManager.undoButton ActionManager.UndoAction",
        "ActionManager.popupWarningHideButton ActionManager.HidePopupWarning", "GameManager.popupWarningHideButton GameManager.HidePopupWarningHelper",
        "ActionManager.popupWarningReturnButton ActionManager.EndGame", "Multiplayer:GameManager.endGameButton ActionManager.EndGame",
        "Solitaire:GameManager.endGameButton CameraTransitionManager.LoadSceneFromSolitaire MainMenu",
        "GameManager.abandonGameButton GameManager.AbandonGame", "GameManager.promptAbandonGameConfirmPanel/ GameManager.PromptAbandonGameConfirm",
        "GameManager.promptAbandonGameConfirmPanel/ GameManager.PromptAbandonGameCancel", "/ GameManager.ToggleOptionsMenu",
        "Solitaire:GameManager.optionsMenuPanel/ CameraTransitionManager.LoadSceneFromSolitaire MainMenu",
        "Solitaire:GameManager.optionsMenuPanel/ CameraTransitionManager.LoadSceneFromSolitaire Solitaire",
        "Login:/ GuestSessionManager.ToggleGuestDetailsPoup true", "GuestSessionManager.guestSessionPopup/ GuestSessionManager.ToggleGuestDetailsPoup false",
        "GuestSessionManager.startGuestSessionButton GuestSessionManager.StartGuestSession", "/ FirebaseManager.ToggleRegisterPanel",
        "SubscriptionController.openSubscriptionPanelButton SubscriptionController.ToggleSubscriptionPanel",
        "SubscriptionController.subscriptionPanel/ SubscriptionController.BuySubscription",
        "SubscriptionController.resultReturnButton SubscriptionController.ToggleResultPopup",
        "Guest:/ GuestSessionManager.ToggleSolitairePanel true", "GuestSessionManager.wildCardSelectionPanel/ GuestSessionManager.ToggleSolitairePanel false",
        "GuestSessionManager.wildCardSelectionPanel/ GuestSessionManager.PlaySolitaire", "GuestSessionManager.warningPanel/ GuestSessionManager.HideWarningPanel",
        "Guest:/ GuestSessionManager.ToggleHamburgerMenu", "GuestSessionManager.hamburgerMenuPanel/ GuestSessionManager.ToggleLogoutPanel true",
        "GuestSessionManager.logoutPanel/ GuestSessionManager.ToggleLogoutPanel false", "GuestSessionManager.logoutPanel/ GuestSessionManager.Logout",
        "MainMenuManager.singlePlayerButton MainMenuManager.ShowSinglePlayerPanel", "/ MainMenuManager.ShowSolitairePanel",
        "MainMenuManager.multiplayerButton MainMenuManager.ShowMutiplayerModePanel", "MainMenuManager.getMatchedPanel/ MainMenuManager.SelectMultiplayerMode Multiplayer",
        "MainMenuManager.classmatesButton MainMenuManager.FetchFriends class", "MainMenuManager.schoolmatesButton MainMenuManager.FetchFriends school",
        "CarouselPicker.confirmationScreen/ MainMenuManager.SearchMatch cards", "CarouselPicker.confirmationScreen/ MainMenuManager.SearchMatch points",
        "CarouselPicker.confirmationScreen/ CarouselPicker.CloseConfirmationScreen", "MainMenuManager.searchingMatchPanel/ MainMenuManager.CancelSearch",
        "MainMenuManager.playRandomButton MainMenuManager.SearchRandomGame", "MainMenuManager.randomGameWaitingPanel/ MainMenuManager.CancelRandomGameSearch",
        "MainMenuManager.playHostedButton MainMenuManager.HostGame", "MainMenuManager.hostGameWaitingPanel/ MainMenuManager.CancelHostGame",
        "MainMenuManager.invitationSettingsPanel/ MainMenuManager.ToggleGameCodeInputArea true",
        "MainMenuManager.joinGameCodeArea/ MainMenuManager.ToggleGameCodeInputArea false", "MainMenuManager.joinGameCodeArea/ MainMenuManager.JoinGameWithCode",
        "MainMenuManager.joinGameWithCodeErrorPanel/ MainMenuManager.CloseJoinGameWithCodeErrorPanel",
        "MainMenuManager.playBOTButton MainMenuManager.PlayBOT", "MainMenuManager.playSolitaireButton MainMenuManager.PlaySolitaire",
        "MainMenuManager.inviteButton MainMenuManager.SendInvitation", "MainMenuManager.cancelWaitingResponseInvite MainMenuManager.CancelInvitation",
        "MainMenuManager.acceptInvitationButton MainMenuManager.AcceptInvitation", "MainMenuManager.declineInvitationButton MainMenuManager.DeclineInvitation",
        "/ MainMenuManager.DisplayResumePanel", "MainMenuManager.resumeGamePanel/ MainMenuManager.AcceptResumeGame",
        "MainMenuManager.resumeGamePanel/ MainMenuManager.DisplayPromptConfirmCancelResume",
        "MainMenuManager.confirmCancelResumeGamePanel/ MainMenuManager.HidePromptConfirmCancelResume",
        "MainMenuManager.confirmCancelResumeGamePanel/ MainMenuManager.ConfirmCancelResumeGame",
        "MainMenuManager.wildCardSelectionBackButton MainMenuManager.HidePopupPanels", "MainMenuManager.errorPanel/ MainMenuManager.HidePopupPanels",
        "MainMenuManager.logoutPanel/ MainMenuManager.HidePopupPanels", "MainMenuManager.levelSelectionPanel/ MainMenuManager.HidePopupPanels",
        "MainMenuManager.multiplayerModeSelectionPanel/ MainMenuManager.HidePopupPanels", "MainMenuManager.wildCardSelectionPanel/ MainMenuManager.SaveConfig",
        "MainMenuManager.updateVersionPanel/ MainMenuManager.RedirectToUpdatePage", "/ MainMenuManager.ToggleHamburgerMen",
        "MainMenuManager.hamburgerMenuPanel/ MainMenuManager.ShowLogoutPanel", "MainMenuManager.logoutPanel/ MainMenuManager.Logout",
        "MainMenuManager.accountButton MainMenuManager.ToggleUserAccountPanel",
        "MainMenuManager.userAccountPanel/ MainMenuManager.CancelSubscriptionConfirmationPrompt", "MainMenuManager.userAccountPanel/ MainMenuManager.DeleteAccountConfirmationPrompt",
        "MainMenuManager.cancelSubscriptionConfirmationPrompt/ MainMenuManager.CancelSubscription true",
        "MainMenuManager.cancelSubscriptionConfirmationPrompt/ MainMenuManager.CancelSubscription false",
        "MainMenuManager.deleteAccountConfirmationPrompt/ MainMenuManager.DeleteAccount true",
        "MainMenuManager.deleteAccountConfirmationPrompt/ MainMenuManager.DeleteAccount false",
    };

    public static void Register()
    {
        MakePrefabs();
        Engine.RegisterScene("Login", BuildLogin);
        Engine.RegisterScene("Guest", BuildGuest);
        Engine.RegisterScene("MainMenu", BuildMainMenu);
        Engine.RegisterScene("Solitaire", BuildTable);
        Engine.RegisterScene("Multiplayer", BuildTable);
    }

    private static GameObject Obj(string name, Transform parent = null, bool active = true, params Type[] components)
    {
        GameObject gameObject = new GameObject(name);
        foreach (Type type in components)
        {
            gameObject.AddComponent(type);
        }
        if (parent != null)
            gameObject.transform.SetParent(parent, false);
        gameObject.SetActive(active);
        return gameObject;
    }

    private static T Add<T>(string name, Transform parent = null) where T : Component
    {
        return Obj(name, parent, true, typeof(T)).GetComponent<T>();
    }

    private static void SetField(object target, string name, object value)
    {
        Host.FieldOf(target.GetType(), name).SetValue(target, value);
    }

    private static Toggle[] Toggles(params string[] names)
    {
        return names.Select(n => Obj(n, null, true, typeof(Toggle), typeof(RawImage)).GetComponent<Toggle>()).ToArray();
    }

    private static Toggle[] ScoringToggles()
    {
        ToggleGroup group = Add<ToggleGroup>("Victory Conditions Toggle Group");
        Toggle[] toggles = Toggles("cards", "points");
        foreach (Toggle toggle in toggles)
        {
            toggle.group = group;
        }
        toggles[0].isOn = true;
        return toggles;
    }

    private static Toggle[] WildcardToggles()
    {
        return Toggles("Subtraction Toggle", "Multiplication And Division Toggle", "Simple Fraction Toggle", "Complex Fraction Toggle", "Indices Toggle");
    }

    private static GameObject Hamburger()
    {
        return Obj("Hamburger Menu Panel", null, true, typeof(Animator));
    }

    // ---- Login, Guest and MainMenu ----

    private static void BuildLogin()
    {
        Add<CameraTransitionManager>("Camera Transitions");
        GuestSessionManager guest = Add<GuestSessionManager>("Guest Session Manager");
        SetField(guest, "maxTries", 10);
        Add<FirebaseManager>("Firebase Manager");
        Add<SubscriptionController>("Subscription Controller");
        // The guest popup holds the tries and the start button
        Transform guestPopup = Obj("Guest Session Popup", null, false).transform;
        Add<TextMeshProUGUI>("Current Tries Text", guestPopup);
        Add<Button>("Start Guest Session Button", guestPopup);
        Obj("Open Subscription Panel Button", null, true, typeof(Button));
        // The price texts sit on their panels; the result popup holds its message, spinner and return button
        Add<TextMeshProUGUI>("Subscription Register Price", Obj("Register Panel", null, false).transform);
        Add<TextMeshProUGUI>("Subscription Only Price", Obj("Subscription Panel", null, false).transform);
        Transform resultPopup = Obj("Result Popup", null, false).transform;
        Add<TextMeshProUGUI>("Result Message", resultPopup);
        Obj("Result Spinner", resultPopup, false);
        Obj("Result Return Button", resultPopup, false, typeof(Button));
        // The guest's menu is a scene of its own
        Wire("GuestSessionManager.wildcardsToggles", "GuestSessionManager.scoringToggles", "GuestSessionManager.wildCardSelectionPanel",
            "GuestSessionManager.hamburgerMenuPanel", "GuestSessionManager.logoutPanel", "GuestSessionManager.warningPanel");
    }

    private static void BuildGuest()
    {
        Add<CameraTransitionManager>("Camera Transitions");
        GuestSessionManager guest = Add<GuestSessionManager>("Guest Session Manager");
        SetField(guest, "maxTries", 10);
        // The solitaire settings sit in the panel that ToggleSolitairePanel opens
        Transform panel = Obj("Wild Card Selection Panel", null, false).transform;
        Toggle[] wildcards = WildcardToggles(), scoring = ScoringToggles();
        SetField(guest, "wildcardsToggles", wildcards);
        SetField(guest, "scoringToggles", scoring);
        foreach (Toggle toggle in wildcards.Concat(scoring))
        {
            toggle.transform.SetParent(panel, false);
        }
        Hamburger();
        Wire("GuestSessionManager.guestSessionPopup", "GuestSessionManager.startGuestSessionButton", "GuestSessionManager.currentTriesText");
    }

    private static void BuildMainMenu()
    {
        Add<CameraTransitionManager>("Camera Transitions");
        MainMenuManager menu = Add<MainMenuManager>("Main Menu Manager");
        SetField(menu, "wildcardsToggles", WildcardToggles());
        SetField(menu, "scoringToggles", ScoringToggles());
        SetField(menu, "additionToggle", Toggles("Addition Toggle")[0]);
        SetField(menu, "levelCheckboxTextures", Enumerable.Range(1, 6).Select(i => new Texture { name = "Level " + i }).ToArray());
        SetField(menu, "wildcardCheckboxTextures", Enumerable.Range(1, 6).Select(i => new Texture { name = "Wildcard " + i }).ToArray());
        Hamburger();
        foreach (string name in new[] { "Get Matched Panel", "Play Friend Panel", "Panel Separator", "Account Button", "Invitation Settings Panel" })
        {
            Obj(name);
        }
        Add<TextMeshProUGUI>("Host Game Waiting Text", Obj("Host Game Waiting Panel", null, false).transform);
        Add<TextMeshProUGUI>("Error Message", Obj("Error Panel", null, false).transform);
        // The game type toggles: each one's event carries the call that shows its play button
        Transform inviterArea = Obj("Public Inviter Area", null, false).transform;
        ToggleGroup gameTypes = Add<ToggleGroup>("Game Type Toggle Group", inviterArea);
        foreach (string type in new[] { "Random", "Host", "Join" })
        {
            Toggle toggle = Add<Toggle>(type + " Game Toggle", inviterArea);
            toggle.group = gameTypes;
            Engine.AddPersistentCall(toggle.onValueChanged, menu, type + "GameToggleValueChanged");
        }

        FriendsListManager friends = Add<FriendsListManager>("Friends List Manager");
        SetField(friends, "friendEntryPrefab", friendEntryPrefab);

        // The level selection: six levels 600 apart under a picker at the centre, each one a button
        // for its level, and the confirmation screen
        Transform levelSelection = Obj("Level Selection Panel", null, false).transform;
        GameObject panel = new GameObject("Level Carousel Panel", typeof(RectTransform));
        panel.transform.SetParent(levelSelection, false);
        CarouselPicker picker = panel.AddComponent<CarouselPicker>();
        SetField(picker, "levelImages", Enumerable.Range(1, 6).Select(i => new Sprite { name = "Level " + i }).ToArray());
        for (int i = 0; i < 6; i++)
        {
            GameObject item = Obj("Level " + (i + 1), panel.transform, true, typeof(CarouselItem), typeof(Outline), typeof(Button));
            item.transform.localPosition = new Vector3(600f * i - 1500f, 0, 0);
            item.GetComponent<Outline>().enabled = false;
            SetField(item.GetComponent<CarouselItem>(), "outlineEffect", item.GetComponent<Outline>());
            Engine.AddPersistentCall(item.GetComponent<Button>().onClick, picker, "OpenConfirmationScreen", i + 1);
        }
        ((RectTransform)panel.transform).anchoredPosition = new Vector2(1500f, 0);
        Obj("Carousel Picker", levelSelection, true, typeof(Collider2D));
        Obj("Confirmation Screen", levelSelection, false);
        Wire();
    }

    // ---- Solitaire and Multiplayer ----

    private static void BuildTable()
    {
        Add<CameraTransitionManager>("Camera Transitions");
        GameManager game = Add<GameManager>("Game Manager");
        ActionManager action = Add<ActionManager>("Action Manager");
        Add<DragDropManager>("DragDrop Manager");
        PlayerManager player = Add<PlayerManager>("Player Manager");
        Add<DeckManager>("Deck Manager");
        Add<ScoreManager>("Score Manager");
        Add<StateManager>("State Manager");
        HistoryManager history = Add<HistoryManager>("History Manager");
        ExpandStackController expand = Add<ExpandStackController>("Expand Stack Controller");

        Add<CentreCards>("Centre");
        Add<PlayerHand>("Player Hand").transform.position = new Vector3(0, 0, -4);
        Obj("Opponent Hand").transform.position = new Vector3(0, 0, 4);
        GameObject takeArea = Obj("Take Area", null, true, typeof(TakeArea));
        takeArea.tag = "Take Area";
        takeArea.transform.position = new Vector3(5, 0, 0);
        Add<WinStack>("Win Stack").transform.position = new Vector3(6, 0, -3);
        Add<WinStack>("Opponent Win Stack").transform.position = new Vector3(6, 0, 3);
        game.deckObject = Obj("Deck");

        player.cardPrefabs = cardPrefabs;
        player.blankCardPrefab = blankCardPrefab;
        game.stackPrefab = action.stackPrefab = stackPrefab;
        SetField(history, "historyEntryPrefab", historyEntryPrefab);
        SetField(expand, "detailsPanelPrefab", detailsPanelPrefab);
        SetField(expand, "plusSignPrefab", plusSignPrefab);
        SetField(game, "playerTurnIndicator", new[] { Add<Image>("Player Turn Indicator 1"), Add<Image>("Player Turn Indicator 2") });
        SetField(game, "opponentTurnIndicator", new[] { Add<Image>("Opponent Turn Indicator 1"), Add<Image>("Opponent Turn Indicator 2") });

        Obj("Undo Button", null, false, typeof(Button));
        Obj("Submit Button", null, false, typeof(Button));
        Transform popup = Obj("Popup Warning", null, false).transform;
        Add<TextMeshProUGUI>("Popup Message", popup);
        // The hide button is the popup's default; the disconnection popup hides it and shows it again
        foreach (string name in new[] { "Popup Warning Hide Button", "Popup Warning Return Button", "Abandon Game Button", "Spinner" })
        {
            Obj(name, popup, name.Contains("Hide"), typeof(Button));
        }
        Transform endPanel = Obj("End Game Panel", null, false).transform;
        foreach (string name in new[] { "End Game Message Text", "Victory Conditions Text", "My Score Text", "Opponent Score Text" })
        {
            Add<TextMeshProUGUI>(name, endPanel);
        }
        Transform wrapUp = Obj("Wrap Up Panel", endPanel).transform;
        foreach (string name in new[] { "Centre Cards Wrap Up Text", "Penalties Wrap Up Text", "Bonus Wrap Up Text" })
        {
            Add<TextMeshProUGUI>(name, wrapUp);
        }
        Obj("End Game Button", endPanel, true, typeof(Button));

        Wire("DragDropManager.selectedCard", "ActionManager.selectedStack", "ActionManager.otherStack", "GameManager.cardPrefab",
            "ExpandStackController.detailsPanel", "ExpandStackController.cardsHolder", "ExpandStackController.returnButton");
    }

    // ---- Prefabs and popups ----

    private static void MakePrefabs()
    {
        Material blank = new Material();
        List<GameObject> cards = new List<GameObject>();
        string json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", "cards.json"));
        foreach (JObject entry in JArray.Parse(json))
        {
            Card card = ScriptableObject.CreateInstance<Card>();
            card.cardID = (int)entry["cardID"];
            card.color = (string)entry["color"];
            card.operation = (string)entry["operation"];
            card.value = (float)entry["value"];
            card.frontImage = card.backImage = blank;
            cards.Add(MakeCard((string)entry["name"], card));
        }
        cardPrefabs = cards.ToArray();
        Card blankCard = ScriptableObject.CreateInstance<Card>();
        blankCard.cardID = -1;
        blankCard.color = "";
        blankCard.operation = "";
        blankCard.frontImage = blankCard.backImage = blank;
        blankCardPrefab = MakeCard("Blank", blankCard);

        stackPrefab = Engine.Asset(() => Obj("Stack", null, true, typeof(Stack), typeof(BoxCollider), typeof(Rigidbody)));
        historyEntryPrefab = Engine.Asset(() =>
        {
            HistoryEntry row = Add<HistoryEntry>("History Entry");
            foreach (string name in new[] { "playerName", "actions", "details" })
            {
                SetField(row, name, Add<TextMeshProUGUI>(name, row.transform));
            }
            return row.gameObject;
        });
        detailsPanelPrefab = Engine.Asset(() =>
        {
            GameObject panel = Obj("Expanded Stacks Panel");
            panel.tag = "Expanded Stacks Panel";
            Obj("Background", panel.transform);
            Obj("Cards Holder", panel.transform);
            Obj("Return Button", panel.transform, true, typeof(Button));
            return panel;
        });
        plusSignPrefab = Engine.Asset(() => Obj("Plus Sign"));
        friendEntryPrefab = Engine.Asset(() =>
        {
            FriendEntry row = Add<FriendEntry>("Friend Entry");
            SetField(row, "playerInitials", Add<TextMeshProUGUI>("Player Initials", row.transform));
            SetField(row, "playerUsername", Add<TextMeshProUGUI>("Player Username", row.transform));
            SetField(row, "selectFriendButton", Add<Button>("Select Friend Button", row.transform));
            SetField(row, "challengeFriendButton", Add<Button>("Challenge Friend Button", row.transform));
            SetField(row, "outlineObject", Obj("Outline Object", row.transform, false));
            return row.gameObject;
        });

        Engine.RegisterResource("Popups/ConnectionLostPopup", Engine.Asset(() =>
        {
            GameObject popup = Obj("Connection Lost Popup");
            Add<TextMeshProUGUI>("Message", popup.transform).text = "Connection lost. Returning to login...";
            return popup;
        }));
        Engine.RegisterResource("Popups/DeleteAccountPopup", Engine.Asset(() => RequestPopup("Delete Account Popup")));
        Engine.RegisterResource("Popups/CancelSubscriptionPopup", Engine.Asset(() => RequestPopup("Cancel Subscription Popup")));
        Engine.RegisterResource("Popups/GeneralErrorPopup", Engine.Asset(() =>
        {
            GameObject popup = Obj("General Error Popup", null, true, typeof(Animator));
            popup.GetComponent<Animator>().clipEndEvents["Hide"] = "DestroyPopup";
            GeneralErrorAnimation animation = popup.AddComponent<GeneralErrorAnimation>();
            animation.popupMessage = Add<TextMeshProUGUI>("Message", popup.transform);
            return popup;
        }));
    }

    private static GameObject RequestPopup(string name)
    {
        GameObject popup = Obj(name, null, true, typeof(DestroyPopup));
        Add<TextMeshProUGUI>("Message", popup.transform).text = "Please wait...";
        Obj("Spinner", popup.transform);
        Engine.AddPersistentCall(Obj("Button", popup.transform, false, typeof(Button)).GetComponent<Button>().onClick, popup.GetComponent<DestroyPopup>(), "DestroyThisPopup");
        return popup;
    }

    private static GameObject MakeCard(string name, Card card)
    {
        return Engine.Asset(() =>
        {
            GameObject root = Obj(name, null, true, typeof(CardController), typeof(BoxCollider), typeof(Rigidbody), typeof(Animation));
            Transform model = Obj("Model", root.transform, true, typeof(Animation)).transform;
            CardController controller = root.GetComponent<CardController>();
            controller.card = card;
            controller.frontImage = Obj("Front", model, true, typeof(MeshRenderer));
            controller.backImage = Obj("Back", model, true, typeof(MeshRenderer));
            controller.highlightEffect = Obj("Highlight", model, false, typeof(MeshRenderer), typeof(HighlightCardEffect));
            controller.highlightEffect.GetComponent<MeshRenderer>().material = new Material();
            return root;
        });
    }

    // ---- Wiring ----

    /// <summary>
    /// Fills every empty serialized field of the scene's scripts as a scene file would: the scene
    /// object named like the field (spaces removed, a trailing "Script" ignored), else the only
    /// script of that type, else a new object named after the field (a plain GameObject starts
    /// hidden, as panels and buttons shown by the scripts do).
    /// </summary>
    private static void Wire(params string[] leaveEmpty)
    {
        List<GameObject> existing = Engine.AllObjects().ToList();
        foreach (MonoBehaviour script in existing.SelectMany(o => o.GetComponents<MonoBehaviour>()).ToList())
        {
            Type type = script.GetType();
            if (type.Assembly != typeof(ServerCommunication).Assembly)
                continue;
            for (Type t = type; t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if ((!field.IsPublic && !field.IsDefined(typeof(SerializeField))) || leaveEmpty.Contains(type.Name + "." + field.Name))
                        continue;
                    if (field.FieldType.IsArray && IsSceneType(field.FieldType.GetElementType()))
                    {
                        Array array = (Array)field.GetValue(script) ?? Array.CreateInstance(field.FieldType.GetElementType(), 0);
                        for (int i = 0; i < array.Length; i++)
                        {
                            if ((UnityEngine.Object)array.GetValue(i) == null)
                                array.SetValue(Resolve(field.Name + " " + i, field.FieldType.GetElementType(), existing), i);
                        }
                        field.SetValue(script, array);
                    }
                    else if (IsSceneType(field.FieldType) && (UnityEngine.Object)field.GetValue(script) == null)
                    {
                        field.SetValue(script, Resolve(field.Name, field.FieldType, existing));
                    }
                }
            }
        }

        foreach (string[] words in buttonCalls.Select(c => c.Split(' ')))
        {
            string[] where = words[0].Split(':');
            if (where.Length > 1 && where[0] != SceneController.GetLoadedScene())
                continue;
            string[] place = where[where.Length - 1].TrimEnd('/').Split('.'), call = words[1].Split('.');
            Component target = ScriptOfType(call[0]), owner = place.Length > 1 ? ScriptOfType(place[0]) : null;
            object field = owner == null ? null : Host.FieldOf(owner.GetType(), place[1]).GetValue(owner);
            GameObject holder = field as GameObject ?? (field as Component)?.gameObject;
            if (target == null || (place.Length > 1 && holder == null))
                continue;
            GameObject button = words[0].EndsWith("/") ? Obj(string.Join(" ", words.Skip(1)) + " Button", holder?.transform) : holder;
            Type parameter = target.GetType().GetMethods().First(m => m.Name == call[1]).GetParameters().FirstOrDefault()?.ParameterType;
            Engine.AddPersistentCall((button.GetComponent<Button>() ?? button.AddComponent<Button>()).onClick, target, call[1], words.Length > 2 ? Host.Convert(words[2], parameter) : null);
        }
    }

    private static Component ScriptOfType(string name)
    {
        Type type = typeof(ServerCommunication).Assembly.GetType(name);
        return Engine.AllObjects().Select(o => o.GetComponent(type)).FirstOrDefault(c => c != null);
    }

    private static bool IsSceneType(Type type)
    {
        return type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type);
    }

    private static UnityEngine.Object Resolve(string fieldName, Type type, List<GameObject> existing)
    {
        string wanted = Normalize(fieldName.EndsWith("Script") ? fieldName.Substring(0, fieldName.Length - "Script".Length) : fieldName);
        foreach (GameObject candidate in Engine.AllObjects())
        {
            if (Normalize(candidate.name) != wanted)
                continue;
            if (type == typeof(GameObject))
                return candidate;
            if (candidate.GetComponent(type) != null)
                return candidate.GetComponent(type);
        }
        if (type.Assembly == typeof(ServerCommunication).Assembly || type == typeof(ToggleGroup))
        {
            Component[] found = existing.Select(o => o.GetComponent(type)).Where(c => c != null).ToArray();
            if (found.Length == 1)
                return found[0];
        }
        if (type == typeof(GameObject))
            return Obj(fieldName, null, false);
        if (type == typeof(Transform))
            return Obj(fieldName).transform;
        return Obj(fieldName, null, true, type == typeof(TMP_Text) ? typeof(TextMeshProUGUI) : type).GetComponent(type);
    }

    private static string Normalize(string name)
    {
        return name.Replace(" ", "").ToLowerInvariant();
    }
}
