// The example host: loads the plugin into a lobby, then plays it by commands read from standard
// input, one a line, printing after each what a player would see.
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using BetterReadyUp.Example;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

int playerCount = 2;
bool solo = false, riskOfOptions = false;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--solo") solo = true;
    else if (args[i] == "--riskofoptions") riskOfOptions = true;
    else if (args[i] == "--players" && i + 1 < args.Length) playerCount = int.Parse(args[++i]);
    else
    {
        // Any other argument prints the usage and exits with code 2 before a lobby is made.
        Console.WriteLine("Usage: Example [--solo | --players N] [--riskofoptions]");
        return 2;
    }
}

// The player count is used only without --solo, so "--solo --players 4" still makes a lobby of one
// player.
var lobby = new Lobby(solo ? 1 : playerCount, solo, riskOfOptions);
// With --riskofoptions the options page is printed once before the lobby opens, and again after
// each option command that succeeds.
if (riskOfOptions) ShowOptions();
lobby.OpenLobby();
lobby.Wait(0);
Show();
string line;
// Reading stops at the end of input or at a line that trims to "quit"; either way Quit runs next
// and what it returns is printed.
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    // Split with a count of 2 keeps spaces inside the argument: "vote Ann Lee" gives the command
    // "vote" and the argument "Ann Lee".
    string[] words = line.Trim().Split(' ', 2);
    string argument = words.Length > 1 ? words[1].Trim() : "";
    // Commands that break reach the Wait(0) and Show at the end of the loop. Commands that
    // continue skip them: blank lines, rejected input, wait and unknown words. Rejected input
    // therefore prints only its message.
    switch (words[0])
    {
        case "":
            continue;
        case "ready":
            lobby.controller.readyButton.onClick.Invoke();
            break;
        case "vote":
            NetworkUser player = lobby.Player(argument);
            // The name is checked before the vote, so a wrong name is reported even when no vote
            // is open.
            if (!player) { Console.WriteLine($"No player is called '{argument}'."); continue; }
            if (!lobby.openVote) { Console.WriteLine("No vote is open."); continue; }
            // Every vote sent from here casts choice 0.
            lobby.openVote.ReceiveUserVote(player, 0);
            break;
        case "force":
            if (!lobby.forceReadyButton) { Console.WriteLine("There is no Force Ready button."); continue; }
            lobby.forceReadyButton.onClick.Invoke();
            break;
        case "wait":
            // Seconds are parsed with the invariant culture, so "1.5" works whatever the system
            // locale, while "1,5" and negative numbers are rejected. Wait prints the state itself,
            // so it continues instead of breaking.
            if (!float.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds) || seconds < 0) { Console.WriteLine($"Not a number of seconds: '{argument}'."); continue; }
            lobby.Wait(seconds);
            Show();
            continue;
        case "lang":
            // Any string is taken as the language name; nothing here checks it.
            Language.currentLanguageName = argument;
            break;
        case "gameover":
            lobby.GameOver();
            break;
        case "option":
            // option SECTION/KEY VALUE: moves that slider, or sets that checkbox, on the options page.
            int space = argument.LastIndexOf(' ');
            // The last space splits the argument, so the name may hold spaces. With no space,
            // LastIndexOf gives -1 and both name and value become the whole argument: "option A/B"
            // looks for "A/B" with the value "A/B". That value fails both parses below, so the
            // error message is printed.
            string name = space < 0 ? argument : argument.Substring(0, space), value = argument.Substring(space + 1);
            // Options are matched on the Section/Key string that SettingName builds. If Risk of
            // Options holds no page for the plugin, option is null and the error message is
            // printed.
            BaseOption option = ModSettingsManager.pages.TryGetValue("com.telberia.betterreadyup", out ModPage options) ? options.options.FirstOrDefault(o => SettingName(o) == name) : null;
            // The value must parse as the option's own kind: an int for a slider, or true or false
            // in any case for a checkbox.
            if (option is IntSliderOption slider && int.TryParse(value, out int number)) slider.Move(number);
            else if (option is CheckBoxOption box && bool.TryParse(value, out bool ticked)) box.Tick(ticked);
            else { Console.WriteLine($"No option '{name}' on the options page takes '{value}'."); continue; }
            ShowOptions();
            break;
        default:
            Console.WriteLine($"Unknown command '{words[0]}'. Commands: ready, vote NAME, force, wait SECONDS, lang CODE, gameover, option SECTION/KEY VALUE, quit.");
            continue;
    }
    lobby.Wait(0);
    Show();
}
// Quit returns the names of objects the plugin added that are still alive; an empty list prints as
// "none".
string[] left = lobby.Quit();
Console.WriteLine("Objects the plugin added that are still alive: " + (left.Length == 0 ? "none" : string.Join(", ", left)));
return 0;

void Show()
{
    // The ready-button lines are printed only while preGameVote is set.
    if (lobby.preGameVote)
    {
        Button ready = lobby.controller.readyButton;
        // The cast assumes that the ready button's targetGraphic is an Image.
        var image = (Image)ready.targetGraphic;
        // Passing true to GetComponentInChildren lets the label be found even on an inactive
        // child.
        Console.WriteLine($"READY button: \"{ready.GetComponentInChildren<TextMeshProUGUI>(true).text}\", {Shown(ready.gameObject)}, {(ready.interactable ? "interactable" : "not interactable")}, colour {image.color}, sprite {image.sprite.name}");
        Console.WriteLine($"Unready button: {Shown(lobby.controller.unreadyButton.gameObject)}");
    }
    GameObject board = lobby.soloBoard;
    // The board's label and icon are found by child path, TimerPanel/TimerLabel and Indicator,
    // below the board.
    if (board) Console.WriteLine($"Solo timer board: \"{board.transform.Find("TimerPanel/TimerLabel").GetComponent<TextMeshProUGUI>().text}\", icon {board.transform.Find("Indicator").GetComponent<Image>().sprite.name}");
    Button force = lobby.forceReadyButton;
    if (force)
    {
        var rect = (RectTransform)force.transform;
        Console.WriteLine($"Force Ready button: \"{force.GetComponentInChildren<TextMeshProUGUI>(true).text}\" at {rect.anchoredPosition}, size {rect.sizeDelta}");
    }
    VoteController vote = lobby.openVote;
    // With no open vote, nothing more is printed.
    if (!vote) return;
    // The vote is labelled a return vote when it is the game-over vote, and a ready vote
    // otherwise. Each slot prints its user object's name and whether it has voted, for example
    // "Ready vote: A voted, B not voted".
    Console.WriteLine((vote == lobby.gameOverVote ? "Return vote: " : "Ready vote: ") + string.Join(", ", Enumerable.Range(0, vote.GetVoteCount()).Select(i => vote.GetVote(i)).Select(v => v.networkUserObject.name + (v.receivedVote ? " voted" : " not voted"))));
    Console.WriteLine($"  timer {(vote.timerIsActive ? $"running, {vote.timer:0.0} s left" : "stopped")}; starts {vote.timerStartCondition}, timeout {vote.timeoutDuration} s, minimum {vote.minimumTimeBeforeProcessing} s, change {vote.canChangeVote}, revoke {vote.canRevokeVote}, must time out {vote.mustTimeOut}");
}

// The plugin's options page, as Risk of Options holds it.
void ShowOptions()
{
    if (!ModSettingsManager.pages.TryGetValue("com.telberia.betterreadyup", out ModPage page))
    {
        Console.WriteLine("Risk of Options holds no options page for the plugin.");
        return;
    }
    Console.WriteLine($"Options page \"{page.name}\", icon {(page.icon ? $"{page.icon.texture.width}x{page.icon.texture.height}" : "none")}:");
    // Every option that is not a slider is cast to CheckBoxOption, so the page is expected to hold
    // only sliders and checkboxes; any other kind would throw InvalidCastException.
    foreach (BaseOption option in page.options)
        Console.WriteLine(option is IntSliderOption slider
            ? $"  {SettingName(option)}: slider {slider.config.min} to {slider.config.max}, value {slider.configEntry.Value}"
            : $"  {SettingName(option)}: checkbox, value {((CheckBoxOption)option).configEntry.Value}");
}

static string SettingName(BaseOption option)
{
    // Like ShowOptions, this treats every option that is not a slider as a checkbox.
    ConfigEntryBase entry = option is IntSliderOption slider ? slider.configEntry : ((CheckBoxOption)option).configEntry;
    return entry.Definition.Section + "/" + entry.Definition.Key;
}

// This reads activeSelf, so a button under a hidden parent is still reported as shown.
static string Shown(GameObject obj) => obj.activeSelf ? "shown" : "hidden";
