using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the program as the host does, with settings kept in memory, and plays typed commands.
/// </summary>
public abstract class GameTest
{
    protected readonly List<string> log = new List<string>();
    protected readonly Host host;

    protected GameTest()
    {
        PlayerPrefs.FilePath = null;
        PlayerPrefs.DeleteAll();
        ServerCommunication.isStudent = false;
        ServerCommunication.lockMultiplayer = false;
        ServerCommunication.hasValidVersion = true;
        ServerCommunication.initialState = null;
        ServerCommunication.resumingDisconnection = false;
        ServerCommunication.sessionID = "";
        ServerCommunication.idToken = null;
        ServerCommunication.victoryConditions = "cards";
        host = new Host(null, line => { lock (log) log.Add(line); });
    }

    /// <summary>
    /// Connects the game to the server stand-in, as signing in does.
    /// </summary>
    protected void ConnectToServer()
    {
        int connections = Host.Server.Connections;
        Run("click ServerCommunication.ConnectToServer");
        Assert.True(Engine.RunUntil(() => Host.Server.Connections > connections));
        // A frame more starts the client's receive loop, which the connect continues into
        Run("wait 0.1");
    }

    protected void Run(params string[] commands)
    {
        foreach (string command in commands)
        {
            host.Execute(command);
        }
    }

    protected static T Get<T>(int index = 0) where T : Component
    {
        return (T)Host.FindComponent(typeof(T).Name + "[" + index + "]");
    }

    protected static T Field<T>(object target, string name)
    {
        return (T)Host.FieldOf(target.GetType(), name).GetValue(target);
    }

    protected static Transform Area(string name)
    {
        return GameObject.Find(name).transform;
    }

    protected void AssertNoErrors()
    {
        Assert.True(Engine.Errors.Count == 0, string.Join("\n", Engine.Errors));
    }

    protected bool Logged(string text)
    {
        lock (log) return log.Any(line => line.Contains(text));
    }
}
