using System.IO;
using BetterReadyUp;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

// The stand-ins hold static state, as the game does.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    [Fact]
    public void HostPreGameVoteWaitsForTheReadyCountdownSetting()
    {
        Assert.Equal(5f, SecondsUntilDecided());
        string cfg = Path.Combine("BepInEx", "config", "com.telberia.betterreadyup.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(cfg));
        File.WriteAllText(cfg, "[Multiplayer]\nReady Countdown Seconds = 99\n");
        try { Assert.Equal(60f, SecondsUntilDecided()); }
        finally { File.Delete(cfg); }
    }

    // As the multiplayer host: the plugin loaded, then a PreGameController enabled with its vote.
    static float SecondsUntilDecided()
    {
        NetworkServer.active = true;
        RoR2Application.isInSinglePlayer = false;
        var pluginObject = new GameObject("BepInEx_Manager");
        pluginObject.AddComponent<BetterReadyUpPlugin>();
        NetworkUser p1 = new GameObject("p1").AddComponent<NetworkUser>(), p2 = new GameObject("p2").AddComponent<NetworkUser>();
        var preGame = new GameObject("PreGameController");
        var vote = preGame.AddComponent<VoteController>();
        vote.AddUser(p1);
        vote.AddUser(p2);
        preGame.AddComponent<PreGameController>();
        try
        {
            Assert.Equal(VoteController.TimerStartCondition.WhileAllVotesReceived, vote.timerStartCondition);
            vote.ReceiveUserVote(p1, 0);
            vote.ReceiveUserVote(p1, 1);
            Assert.Equal(1, vote.GetVote(0).voteChoiceIndex);
            vote.ReceiveUserVote(p1, -1);
            Assert.False(vote.GetVote(0).receivedVote);
            vote.ReceiveUserVote(p1, 0);
            vote.ReceiveUserVote(p2, 0);
            float seconds = 0;
            for (; !vote.decided; seconds += 1) vote.Tick(1);
            return seconds;
        }
        finally
        {
            foreach (var root in new Object[] { preGame, pluginObject, p1.gameObject, p2.gameObject }) Object.Destroy(root);
        }
    }
}
