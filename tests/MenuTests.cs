using UnityEngine;
using Xunit;
using Xunit.Abstractions;

public class MenuTests : GameTest
{
    private readonly ITestOutputHelper o;
    public MenuTests(ITestOutputHelper o) { this.o = o; }

    [Fact]
    public void Scratch()
    {
        PlayerPrefs.SetInt("availableTries", 1);
        Run("click GuestSessionManager.StartGuestSession");
        o.WriteLine(host.Show());
        o.WriteLine("tries " + Field<int>(Get<GuestSessionManager>(), "availableTries") + " " + DataHandler.GetAvailableTries());
        Run("click GuestSessionManager.PlaySolitaire", "show");
        o.WriteLine(host.Show());
        lock (log) o.WriteLine(string.Join("\n", log));
    }
}
