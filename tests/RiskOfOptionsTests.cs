/*
 * Checks the Risk of Options page that the plugin registers. Load clears the library's page table,
 * builds a lobby with the third argument true while capturing its log, quits it, and fetches the
 * page by the plugin's id. Describe reduces each option to its section and key, plus bounds for
 * sliders, so the list can be compared as strings. A missing or invalid icon.png only logs a
 * warning and leaves the icon null.
 */
using System.Linq;
using BetterReadyUp.Example;
using RiskOfOptions;
using RiskOfOptions.Options;
using Xunit;

public class RiskOfOptionsTests
{
    static ModPage Load(out string log)
    {
        // Cleared first, so a page left by an earlier test can't satisfy the lookup.
        ModSettingsManager.pages.Clear();
        Lobby lobby = null;
        log = FileSwap.Logged(() => lobby = new Lobby(2, false, true));
        lobby.Quit();
        return ModSettingsManager.pages["com.telberia.betterreadyup"];
    }

    /// <summary>
    /// Any option that isn't an int slider is cast to CheckBoxOption, so any other type throws
    /// here.
    /// </summary>
    static string Describe(BaseOption option) => option is IntSliderOption slider
        ? $"{slider.configEntry.Definition.Section}/{slider.configEntry.Definition.Key} {slider.config.min}-{slider.config.max}"
        : $"{((CheckBoxOption)option).configEntry.Definition.Section}/{((CheckBoxOption)option).configEntry.Definition.Key}";

    /// <summary>
    /// Assert.Equal compares these in order, so the registration order matters.
    /// </summary>
    static readonly string[] registered =
    {
        "Multiplayer/Ready Countdown Seconds 0-60", "Singleplayer/Ready Countdown Seconds 0-60",
        "Multiplayer/Return Countdown Seconds 0-180", "Multiplayer/Wait For All Players",
    };

    [Fact]
    public void SlidersCheckboxAndIconAreRegistered()
    {
        ModPage page = Load(out _);
        Assert.Equal("Better Ready Up", page.name);
        Assert.Equal(registered, page.options.Select(Describe));
        // The loaded icon is 16 by 16.
        Assert.Equal(16, page.icon.texture.width);
        Assert.Equal(16, page.icon.texture.height);
    }

    [Fact]
    public void AMissingOrBrokenIconIsOnlyAWarning()
    {
        using (FileSwap.BesidePlugin("icon.png", null))
        {
            ModPage page = Load(out string log);
            Assert.Contains("[Warning:Better Ready Up] Risk of Options icon.png not found.", log);
            Assert.Null(page.icon);
            // Even without an icon, all four options are still registered.
            Assert.Equal(registered, page.options.Select(Describe));
        }
        using (FileSwap.BesidePlugin("icon.png", "not a PNG"))
        {
            ModPage page = Load(out string log);
            Assert.Contains("[Warning:Better Ready Up] Risk of Options icon.png is invalid.", log);
            Assert.Null(page.icon);
            Assert.Equal(registered, page.options.Select(Describe));
        }
    }
}
