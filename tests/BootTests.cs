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
}
