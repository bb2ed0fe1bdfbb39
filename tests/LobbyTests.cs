/*
 * Drives the plugin through xunit facts, each opening a Lobby with a player count and solo flag,
 * stepping simulated time with Wait and Frame, and asserting on the vote controllers, the ready
 * buttons, the solo board and the config. FileSwap sets up the cfg file or a file beside the
 * plugin for the length of each using block, so each block starts from a known configuration.
 * Every Lobby sits in a using block, so it is disposed before the next one opens.
 */
using System.Linq;
using BepInEx.Configuration;
using BetterReadyUp.Example;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;

// Each job through the example's lobby and the real plugin, as the example joins them.
public class LobbyTests
{
    /// <summary>
    /// Passing true makes GetComponentInChildren also search inactive children, so the label is
    /// found even while its object is hidden.
    /// </summary>
    static string Label(Button button) => button.GetComponentInChildren<TextMeshProUGUI>(true).text;
    /// <summary>
    /// Find uses fixed child paths on the solo board, so renaming a child makes Find return null
    /// and the test throw.
    /// </summary>
    static string BoardText(Lobby lobby) => lobby.soloBoard.transform.Find("TimerPanel/TimerLabel").GetComponent<TextMeshProUGUI>().text;
    static string BoardIcon(Lobby lobby) => lobby.soloBoard.transform.Find("Indicator").GetComponent<Image>().sprite.name;

    /// <summary>
    /// Calls Wait(0) after opening, as the tests do after each action, before the caller looks at
    /// the lobby.
    /// </summary>
    static Lobby Open(int players, bool solo = false)
    {
        // The third argument is false here, while the Risk of Options tests pass true.
        var lobby = new Lobby(players, solo, false);
        lobby.OpenLobby();
        lobby.Wait(0);
        return lobby;
    }

    [Fact]
    public void SettingsAreBoundWithDefaultsAndTakenFromTheCfgFile()
    {
        using (Lobby lobby = Open(2))
        {
            ConfigFile config = lobby.plugin.Config;
            // The defaults are 5 s multiplayer ready, 60 s return, no waiting for all, and 0 s
            // single-player ready.
            Assert.Equal(5, config["Multiplayer", "Ready Countdown Seconds"].BoxedValue);
            Assert.Equal(60, config["Multiplayer", "Return Countdown Seconds"].BoxedValue);
            Assert.Equal(false, config["Multiplayer", "Wait For All Players"].BoxedValue);
            Assert.Equal(0, config["Singleplayer", "Ready Countdown Seconds"].BoxedValue);
        }
        // A value beyond the setting's range is kept inside it.
        using (FileSwap.Cfg("[Multiplayer]\nReady Countdown Seconds = 99\nWait For All Players = true\n"))
        using (Lobby lobby = Open(2))
        {
            Assert.Equal(true, lobby.plugin.Config["Multiplayer", "Wait For All Players"].BoxedValue);
            // 99 in the file becomes a 60 s timeout, the top of the 0-60 range that Risk of
            // Options registers for this slider.
            Assert.Equal(60f, lobby.preGameVote.timeoutDuration);
        }
    }

    [Fact]
    public void HostStartsTheRunOnlyTheSetSecondsAfterEveryoneIsReady()
    {
        using (Lobby lobby = Open(2))
        {
            VoteController vote = lobby.preGameVote;
            // The host's vote can be changed and revoked and must time out, so the timer, not the
            // votes alone, starts the run.
            Assert.True(vote.canChangeVote && vote.canRevokeVote && vote.mustTimeOut);
            lobby.controller.readyButton.onClick.Invoke();
            vote.ReceiveUserVote(lobby.Player("p2"), 0);
            // After 4 of the 5 seconds, the countdown is still running.
            lobby.Wait(4);
            Assert.True(vote.timerIsActive);
            // Unready during the countdown stops it; ready again, it starts from the top.
            lobby.controller.readyButton.onClick.Invoke();
            lobby.Wait(0);
            Assert.False(vote.timerIsActive);
            lobby.controller.readyButton.onClick.Invoke();
            // At 4.9 s the vote object still exists (Unity's bool test), and at 5.0 s it has been
            // destroyed.
            lobby.Wait(4.9f);
            Assert.True(lobby.preGameVote);
            lobby.Wait(0.1f);
            Assert.False(lobby.preGameVote);
        }
        // As a client, the vote is left as the game set it, and no Force Ready button is added.
        using (var lobby = new Lobby(2, false, false))
        {
            // The server flag is cleared before opening, so the lobby opens as a client.
            NetworkServer.active = false;
            lobby.OpenLobby();
            lobby.Wait(0);
            Assert.Equal(0f, lobby.preGameVote.timeoutDuration);
            Assert.False(lobby.preGameVote.canRevokeVote || lobby.preGameVote.mustTimeOut);
            Assert.False(lobby.forceReadyButton);
        }
    }

    [Fact]
    public void ReadyButtonTogglesAndTakesTheUnreadyLookWhileReady()
    {
        using Lobby lobby = Open(2);
        Button ready = lobby.controller.readyButton, unready = lobby.controller.unreadyButton;
        // targetGraphic is cast to Image to read its tint and sprite.
        var image = (Image)ready.targetGraphic;
        lobby.controller.readyButton.onClick.Invoke();
        lobby.Wait(0);
        Assert.True(lobby.controller.IsClientReady());
        Assert.Equal("Unready", Label(ready));
        // While ready, the one button takes the red tint, the unready sprite and the unready
        // button's colors, and the real unready button stays hidden.
        Assert.Equal(new Color(0.85f, 0.22f, 0.22f, 1), image.color);
        Assert.Equal("texUnreadyButton", image.sprite.name);
        Assert.Equal(unready.colors.normalColor, ready.colors.normalColor);
        Assert.True(ready.gameObject.activeSelf && ready.interactable);
        Assert.False(unready.gameObject.activeSelf);
        lobby.controller.readyButton.onClick.Invoke();
        lobby.Wait(0);
        Assert.False(lobby.controller.IsClientReady());
        // A second click restores the READY label, white tint and ready sprite.
        Assert.Equal("READY", Label(ready));
        Assert.Equal(Color.white, image.color);
        Assert.Equal("texReadyButton", image.sprite.name);
        Assert.Equal(Color.white, ready.colors.normalColor);
    }

    [Fact]
    public void SoloCountdownShowsTheBoardAndZeroKeepsTheGamesReady()
    {
        using (FileSwap.Cfg("[Singleplayer]\nReady Countdown Seconds = 3\n"))
        using (Lobby lobby = Open(1, solo: true))
        {
            // A 3 s countdown shows as 0:03, with status icon _0 before readying and _1 after.
            Assert.Equal("0:03", BoardText(lobby));
            Assert.Equal("texPlayerVoteStatus_0", BoardIcon(lobby));
            // Moved in the lobby, the setting changes no vote, so the board keeps the vote's timeout.
            ((ConfigEntry<int>)lobby.plugin.Config["Singleplayer", "Ready Countdown Seconds"]).Value = 10;
            lobby.Wait(0);
            Assert.Equal("0:03", BoardText(lobby));
            lobby.controller.readyButton.onClick.Invoke();
            // Half a second after readying, the board still reads 0:03.
            lobby.Wait(0.5f);
            Assert.Equal("0:03", BoardText(lobby));
            Assert.Equal("texPlayerVoteStatus_1", BoardIcon(lobby));
            while (!lobby.preGameVote.decided) lobby.Frame(Lobby.FrameSeconds);
            Assert.Equal("0:00", BoardText(lobby));
            Assert.False(lobby.forceReadyButton);
        }
        // With the default 0 s, readying decides the vote on the next frame, no board or Force
        // Ready button is shown, and the button keeps the game's READY look.
        using (Lobby lobby = Open(1, solo: true))
        {
            lobby.controller.readyButton.onClick.Invoke();
            lobby.Frame(0);
            Assert.True(lobby.preGameVote.decided);
            Assert.False(lobby.soloBoard);
            Assert.False(lobby.forceReadyButton);
            Assert.Equal("READY", Label(lobby.controller.readyButton));
            Assert.Equal("texReadyButton", ((Image)lobby.controller.readyButton.targetGraphic).sprite.name);
        }
    }

    [Fact]
    public void ForceReadyGivesAVoteToEachPlayerWhoHadNone()
    {
        using Lobby lobby = Open(3);
        Button force = lobby.forceReadyButton;
        var rect = (RectTransform)force.transform;
        // Below READY (300 x 80 at 600, -400 on the canvas), as wide and 0.72 as high.
        Assert.Equal(600f, rect.anchoredPosition.x, 3);
        Assert.Equal(-400f - 40f - 1.21f * 80f, rect.anchoredPosition.y, 3);
        Assert.Equal(300f, rect.sizeDelta.x, 3);
        Assert.Equal(0.72f * 80f, rect.sizeDelta.y, 3);
        Assert.Equal("Force Ready", Label(force));
        // p2 has already voted choice 1, so Force Ready gives choice 0 to p1 and p3 only, leaving
        // 0, 1, 0 with every vote received.
        lobby.preGameVote.ReceiveUserVote(lobby.Player("p2"), 1);
        force.onClick.Invoke();
        Assert.Equal(new[] { 0, 1, 0 }, Enumerable.Range(0, 3).Select(i => lobby.preGameVote.GetVote(i).voteChoiceIndex));
        Assert.True(Enumerable.Range(0, 3).All(i => lobby.preGameVote.GetVote(i).receivedVote));
    }

    [Fact]
    public void GameOverReturnVoteCountsDownFromTheFirstVoteOrWaitsForAll()
    {
        using (Lobby lobby = Open(2))
        {
            // The first vote starts the 60 s return countdown, which is still alive at 59.9 s; at
            // 60 s the vote is gone and a new pre-game vote exists.
            lobby.GameOver();
            lobby.gameOverVote.ReceiveUserVote(lobby.Player("p1"), 0);
            lobby.Wait(59.9f);
            Assert.True(lobby.gameOverVote);
            lobby.Wait(0.1f);
            Assert.False(lobby.gameOverVote);
            Assert.True(lobby.preGameVote);
        }
        using (FileSwap.Cfg("[Multiplayer]\nWait For All Players = true\n"))
        using (Lobby lobby = Open(2))
        {
            lobby.GameOver();
            lobby.gameOverVote.ReceiveUserVote(lobby.Player("p1"), 0);
            // With waiting for all, one vote of two leaves the timer idle with a 0 timeout even
            // after 100 s, and the second vote ends it at once.
            lobby.Wait(100);
            Assert.False(lobby.gameOverVote.timerIsActive);
            Assert.Equal(0f, lobby.gameOverVote.timeoutDuration);
            lobby.gameOverVote.ReceiveUserVote(lobby.Player("p2"), 0);
            lobby.Wait(0);
            Assert.False(lobby.gameOverVote);
        }
        using (Lobby lobby = Open(1, solo: true))
        {
            lobby.GameOver();
            // A solo game over starts its timer on any vote and runs for 30 s.
            Assert.Equal(VoteController.TimerStartCondition.WhileAnyVoteReceived, lobby.gameOverVote.timerStartCondition);
            Assert.Equal(30f, lobby.gameOverVote.timeoutDuration);
        }
    }

    [Fact]
    public void LabelsComeFromTheGamesLanguageThenEnglishThenBuiltIn()
    {
        // In "de", Unready comes from the de section, and ForceReady, absent there, comes from the
        // en section; in "fr", Unready falls back to the built-in text, since the en section lacks
        // it.
        using (FileSwap.BesidePlugin("translations.txt", "[de]\nUnready=Nicht bereit\n[en]\nForceReady=Everyone Ready\n"))
        using (Lobby lobby = Open(2))
        {
            Language.currentLanguageName = "de";
            lobby.controller.readyButton.onClick.Invoke();
            lobby.Wait(0);
            Assert.Equal("Nicht bereit", Label(lobby.controller.readyButton));
            Assert.Equal("Everyone Ready", Label(lobby.forceReadyButton));
            Language.currentLanguageName = "fr";
            lobby.Wait(0);
            Assert.Equal("Unready", Label(lobby.controller.readyButton));
        }
        using (FileSwap.BesidePlugin("translations.txt", null))
        {
            // lobby is declared outside so that Logged can capture what Open logs, while the using
            // still disposes it.
            Lobby lobby = null;
            string log = FileSwap.Logged(() => lobby = Open(2));
            using (lobby)
            {
                Assert.Contains("[Warning:Better Ready Up] translations.txt not found. Using English.", log);
                Assert.Equal("Force Ready", Label(lobby.forceReadyButton));
            }
        }
    }

    [Fact]
    public void ClosingTheLobbyRestoresReadyAndUnloadingRemovesTheHooks()
    {
        using (Lobby lobby = Open(2))
        {
            lobby.controller.readyButton.onClick.Invoke();
            lobby.Wait(0);
            // Closing while ready resets the button to the READY look and removes Force Ready.
            lobby.CloseLobby();
            Assert.Equal("READY", Label(lobby.controller.readyButton));
            Assert.Equal("texReadyButton", ((Image)lobby.controller.readyButton.targetGraphic).sprite.name);
            Assert.False(lobby.forceReadyButton);
            // Unloaded, the plugin leaves the next lobby as the game set it.
            Object.Destroy(lobby.plugin.gameObject);
            lobby.OpenLobby();
            Assert.Equal(0f, lobby.preGameVote.timeoutDuration);
            Assert.Empty(lobby.Quit());
        }
        using (FileSwap.Cfg("[Singleplayer]\nReady Countdown Seconds = 3\n"))
        using (Lobby lobby = Open(1, solo: true))
        {
            // A 3 s solo countdown creates the board, and closing the lobby removes it.
            Assert.True(lobby.soloBoard);
            lobby.CloseLobby();
            Assert.False(lobby.soloBoard);
        }
    }
}
