/*
 * Checks the subscription store, purchase results, account-failure reporting and the backend calls
 * of ServerCommunication. Private fields of the subscription controller are read by name through
 * Field. Requests are checked as the host's server records them, counting or picking posts by
 * path. Await runs the engine until an async call ends, and the unreachable-backend test swaps the
 * base URL and restores it in a finally.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Purchasing;
using Xunit;

public class SubscriptionTests : GameTest
{
    private static SubscriptionController Subscription => Get<SubscriptionController>();

    /// <summary>
    /// Found by its object's name in the loaded scene.
    /// </summary>
    private static ServerCommunication Communication => GameObject.Find("Server Communication Manager").GetComponent<ServerCommunication>();

    private static string Text(string field) => Field<TextMeshProUGUI>(Subscription, field).text;

    private static bool Active(string field) => Field<GameObject>(Subscription, field).activeSelf;

    /// <summary>
    /// Runs the engine until the task completes and fails with a message if it never does, so that
    /// Result returns at once.
    /// </summary>
    private static T Await<T>(Task<T> task)
    {
        Assert.True(Engine.RunUntil(() => task.IsCompleted), "the call did not end");
        return task.Result;
    }

    [Fact]
    public void StoreStartsWithTheProductAndPriceAndKeepsTheOpenButton()
    {
        Assert.True(Logged("In-App Purchasing successfully initialized"));
        // The product id is the lowercased application identifier followed by the annual suffix.
        Assert.Equal(Application.identifier.ToLower() + ".annual_subscription", Subscription.annualSubscriptionProductId);
        Assert.Equal("9.99 USD", Text("subscriptionOnlyPrice"));
        Assert.Equal("9.99 USD", Text("subscriptionRegisterPrice"));
        Assert.True(Active("openSubscriptionPanelButton"));
        AssertNoErrors();
    }

    [Fact]
    public void BuyingShowsTheStoresFailureWithTheReturnButton()
    {
        Run("click SubscriptionController.ToggleSubscriptionPanel");
        Assert.True(Active("subscriptionPanel"));
        Assert.Equal("9.99 USD", Text("subscriptionOnlyPrice"));

        Run("click SubscriptionController.BuySubscription");
        Assert.True(Active("resultPopup"));
        // The store's failure message is shown as given, with the return button and no spinner.
        Assert.Equal("Purchase failed - Purchasing currently unnavailable.", Text("resultMessage"));
        Assert.False(Active("resultSpinner"));
        Assert.True(Active("resultReturnButton"));

        Run("click SubscriptionController.ToggleResultPopup");
        Assert.False(Active("resultPopup"));
        // Closing the popup resets the message and records no subscription.
        Assert.Equal("Processing request...", Text("resultMessage"));
        Assert.False(PlayerPrefs.HasKey("isSubscribed"));
        AssertNoErrors();
    }

    [Fact]
    public void ApprovedPurchaseIsRefusedByTheValidatorAndRecordsNoSubscription()
    {
        // Counted first, to show that the refused purchase sends no post.
        int posts = Host.Server.Posts.Count;
        StandInStore.ApproveNextPurchaseForTest();
        Run("click SubscriptionController.ToggleSubscriptionPanel", "click SubscriptionController.BuySubscription");

        Assert.True(Logged("Purchase Complete - Product: " + Subscription.annualSubscriptionProductId));
        // The approved purchase completes in the store, but its validation ends in an error, so no
        // subscription is saved and the open button stays.
        Assert.StartsWith("Error: ", Text("resultMessage"));
        Assert.True(Active("resultReturnButton"));
        Assert.False(PlayerPrefs.HasKey("isSubscribed"));
        Assert.False(Subscription.IsSubscribed(Subscription.annualSubscriptionProductId));
        Assert.True(Active("openSubscriptionPanelButton"));
        Assert.Equal(posts, Host.Server.Posts.Count);
        AssertNoErrors();
    }

    [Fact]
    public void AccountCreationFailurePostsTheDetailsWithoutThePassword()
    {
        // The third argument is the password, and the posted body must not contain it.
        Run("click SubscriptionController.SetUserInfo ann@example.com Ann secret",
            "click SubscriptionController.PostAccountCreationFailureRequest true");
        // The post runs asynchronously, so the engine runs until the result message arrives.
        Assert.True(Engine.RunUntil(() => Text("resultMessage").StartsWith("Subscription purchased")));

        var post = Host.Server.Posts.Last(p => p.Path == "/api/subscription/create/failure");
        JObject body = JObject.Parse(post.Body);
        Assert.Equal("ann@example.com", (string)body["email"]);
        Assert.Equal("Ann", (string)body["display_name"]);
        Assert.Equal(Application.identifier, (string)body["package_name"]);
        Assert.DoesNotContain("secret", post.Body);
        Assert.True(Active("resultPopup"));
        Assert.True(Active("resultReturnButton"));
        AssertNoErrors();
    }

    [Fact]
    public void BackendSignInAndGameVersionPostTheTokenAndReturnTheAnswer()
    {
        PlayerPrefs.SetString(PlayerPrefsHandler.EMAIL, "ann@example.com");
        Run("click ServerCommunication.SignInWithBackend");
        // Without an id token the sign-in returns an error list.
        Assert.True(Logged("ServerCommunication.SignInWithBackend returned {\"Error\":[\""));

        // With a token set, both calls succeed. Each call sends it as a Bearer header along with
        // the app version.
        Run("set ServerCommunication.idToken token-6", "click ServerCommunication.SignInWithBackend", "click ServerCommunication.SetGameVersionOnFirestore");
        Assert.True(Logged("ServerCommunication.SignInWithBackend returned {\"Error\":null}"));
        Assert.True(Logged("ServerCommunication.SetGameVersionOnFirestore returned {\"Error\":null}"));
        var signIn = Host.Server.Posts.Last(p => p.Path == "/api/token/login");
        Assert.Equal(("Bearer token-6", Application.version), (signIn.Authorization, signIn.AppVersion));
        var version = Host.Server.Posts.Last(p => p.Path == "/api/account/game-version");
        Assert.Equal(("Bearer token-6", Application.version), (version.Authorization, version.AppVersion));
        Assert.Equal("ann@example.com", (string)JObject.Parse(version.Body)["email"]);
        AssertNoErrors();
    }

    [Fact]
    public void UnreachableBackendComesBackInErrorWithoutThrowing()
    {
        // Binding port 0 takes a free port; stopping the listener leaves that port with nothing
        // listening, so connecting fails.
        TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        // The URL field is swapped by reflection and restored in finally, even when an assertion
        // fails.
        var baseApiURL = Host.FieldOf(typeof(ServerCommunication), "baseApiURL");
        object original = baseApiURL.GetValue(Communication);
        baseApiURL.SetValue(Communication, "http://127.0.0.1:" + port + "/api");
        try
        {
            // Each call returns exactly one non-empty error instead of throwing.
            Assert.NotEmpty(Await(Communication.SignInWithBackend()).Error.Single());
            Assert.NotEmpty(Await(Communication.SetGameVersionOnFirestore()).Error.Single());
        }
        finally
        {
            baseApiURL.SetValue(Communication, original);
        }
        AssertNoErrors();
    }

    [Fact]
    public void SavedSubscribedFlagNeitherHidesTheOpenButtonNorLosesTheSavedDetails()
    {
        PlayerPrefsHandler.SaveData("isSubscribed", true);
        PlayerPrefsHandler.SaveSubscriptionData("Android", "ann@example.com", "Ann", Application.identifier, "old.id");
        // Reloading Login makes the controller read the saved details. The saved flag alone
        // neither hides the open button nor makes IsSubscribed true.
        Run("load Login");

        Assert.Equal("ann@example.com", Field<UserInfo>(Subscription, "userInfo").email);
        Assert.True(Active("openSubscriptionPanelButton"));
        Assert.False(Subscription.IsSubscribed(Subscription.annualSubscriptionProductId));
        AssertNoErrors();
    }
}
