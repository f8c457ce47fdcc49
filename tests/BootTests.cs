/*
 * Boots the game through GameTest's host, checks the start screen, then plays a mixed script of
 * clicks, sets and loads. The script shows that the command layer performs only what the visible
 * screen allows. Clicks on buttons that are hidden or not interactable are refused with a log
 * line, and field writes that no screen control makes have no effect.
 */
using TMPro;
using UnityEngine;
using Xunit;

public class BootTests : GameTest
{
    [Fact]
    public void BootWakesLoginWithTheGuestTries()
    {
        Assert.Equal("Login", SceneController.GetLoadedScene());
        Assert.NotNull(GameObject.Find("Server Communication Manager").GetComponent<ServerCommunication>());
        Assert.Equal("10 / 10", Field<TextMeshProUGUI>(Get<GuestSessionManager>(), "currentTriesText").text);
        AssertNoErrors();
    }

    [Fact]
    public void CommandsDoOnlyWhatAPlayerCanDoOnTheScreen()
    {
        // Zero stored tries keep the guest start button shut, which is why the later start click
        // is refused and logged.
        PlayerPrefs.SetInt("availableTries", 0);
        Run("load Login", "set GuestSessionManager.availableTries 10", "set ServerCommunication.lockMultiplayer true", "click GuestSessionManager.ToggleGuestDetailsPoup true",
            "click GuestSessionManager.StartGuestSession", "click CameraTransitionManager.LoadScene Solitaire", "click GuestSessionManager.PlaySolitaire",
            "click CameraTransitionManager.LoadSceneFromSolitaire Solitaire", "load Solitaire", "click SubscriptionController.ProductSetup", "set StandInStore.approveNext 1",
            "click SubscriptionController.ToggleSubscriptionPanel", "click SubscriptionController.BuySubscription");

        Assert.Equal("Login", SceneController.GetLoadedScene());
        Assert.Equal(0, Field<int>(Get<GuestSessionManager>(), "availableTries"));
        Assert.False(ServerCommunication.lockMultiplayer);
        Assert.True(Logged("GuestSessionManager.StartGuestSession: no shown and interactable button of the scene carries it"));
        Assert.True(Logged("CameraTransitionManager.LoadSceneFromSolitaire Solitaire: no shown and interactable button of the scene carries it"));
        // The product id is expected to be the lowercased application identifier with a fixed
        // suffix.
        Assert.Equal(Application.identifier.ToLower() + ".annual_subscription", Get<SubscriptionController>().annualSubscriptionProductId);
        Assert.StartsWith("Purchase failed", Field<TextMeshProUGUI>(Get<SubscriptionController>(), "resultMessage").text);
    }
}
