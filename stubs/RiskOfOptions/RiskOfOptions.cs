// Stand-in for Risk of Options, the mod that shows other mods' settings in the game's options menu:
// it keeps what each mod registered (its options and its icon), and its sliders and checkboxes set
// the settings behind them. Nothing is drawn.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    public sealed class ModPage
    {
        public string name;
        public Sprite icon;
        public readonly List<BaseOption> options = new List<BaseOption>();
    }

    public static class ModSettingsManager
    {
        // Each mod's page, by its GUID.
        public static readonly Dictionary<string, ModPage> pages = new Dictionary<string, ModPage>();

        public static void AddOption(BaseOption option, string modGuid, string modName) => Page(modGuid, modName).options.Add(option);
        public static void SetModIcon(Sprite iconSprite, string modGuid, string modName) => Page(modGuid, modName).icon = iconSprite;

        static ModPage Page(string modGuid, string modName)
        {
            if (!pages.TryGetValue(modGuid, out ModPage page)) pages[modGuid] = page = new ModPage();
            page.name = modName;
            return page;
        }
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption { }

    public class IntSliderOption : BaseOption
    {
        public IntSliderOption(ConfigEntry<int> configEntry, IntSliderConfig config)
        {
            this.configEntry = configEntry;
            this.config = config;
        }

        public ConfigEntry<int> configEntry { get; }
        public IntSliderConfig config { get; }

        // Moving the slider sets its setting, kept inside the slider's min and max.
        public void Move(int value) => configEntry.Value = Math.Max(config.min, Math.Min(config.max, value));
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config) => this.configEntry = configEntry;

        public ConfigEntry<bool> configEntry { get; }

        public void Tick(bool value) => configEntry.Value = value;
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class IntSliderConfig
    {
        public int min;
        public int max = 100;
    }

    public class CheckBoxConfig { }
}
