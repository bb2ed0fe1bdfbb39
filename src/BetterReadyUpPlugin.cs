/*
 * Extends the pre-game ready flow in character select. Awake binds two countdown settings (0–60
 * seconds), loads per-language label overrides, optionally registers sliders and an icon with Risk
 * of Options through reflection, and installs hooks on PreGameController and
 * CharacterSelectController. When the pre-game controller is enabled on the server, its
 * VoteController is reconfigured so launch waits the configured countdown and votes can be
 * revoked. The character-select Update hook then restyles the ready button as a Ready/Unready
 * toggle. In single-player it also keeps a cloned vote panel showing the countdown; for a
 * multiplayer host it places a cloned button that casts votes for users who haven't voted. The
 * cached vote, the styled button and the cloned UI are shared plugin state, cleared when the
 * pre-game controller is disabled or the plugin is destroyed, and a single-player countdown of 0
 * leaves the game's own behaviour in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace BetterReadyUp
{
    [BepInPlugin("com.telberia.betterreadyup", "Better Ready Up", "1.1.2")]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class BetterReadyUpPlugin : BaseUnityPlugin
    {
        private Texture2D optionsIconTexture;
        private Sprite optionsIconSprite;
        /// <summary>
        /// Maps a language section name to its key-to-text map, with both levels compared
        /// case-insensitively; LoadTranslations fills it once and GetTranslatedText reads it.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> translations = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private ConfigEntry<int> multiplayerCountdown;
        private ConfigEntry<int> singleplayerCountdown;
        /// <summary>
        /// Cached by PreGameEnabled and cleared by PreGameDisabled when it belongs to the disabled
        /// controller; every UI update checks that it is still alive and enabled before acting.
        /// </summary>
        private VoteController vote;
        private Button forceReadyButton;
        private RectTransform forceReadyRect;
        /// <summary>
        /// Root canvas that the force-ready clone is parented to; READY's world corners are
        /// converted into this rect's local space to place the clone.
        /// </summary>
        private RectTransform forceReadyCanvasRect;
        /// <summary>
        /// Controller the force-ready clone was built for; an update for a different controller
        /// destroys and rebuilds the clone.
        /// </summary>
        private CharacterSelectController forceReadyController;
        private TextMeshProUGUI forceReadyLabel;
        /// <summary>
        /// Controller whose ready button currently carries the restyle; the original* fields hold
        /// what RestoreReadyAppearance puts back on it.
        /// </summary>
        private CharacterSelectController styledController;
        /// <summary>
        /// Ready state last applied to the button's colors and sprite; null forces the next
        /// UpdateReadyAppearance call to reapply them.
        /// </summary>
        private bool? lastReadyState;
        private ColorBlock originalColors;
        private Sprite originalSprite;
        private Color originalImageColor;
        private TextMeshProUGUI readyLabel;
        private string originalLabel;
        private Image readyImage;
        private TextMeshProUGUI soloTimerLabel;
        private GameObject soloTimerPanel;
        private CharacterSelectController soloTimerController;
        private Image soloVoteIcon;
        private Sprite soloUnreadySprite;
        private Sprite soloReadySprite;
        /// <summary>
        /// -1 matches no real second count, so the first update after a reset always writes the
        /// timer label.
        /// </summary>
        private int lastSoloTimerSecond = -1;
        /// <summary>
        /// Becomes true once the ready vote's timer has run, so a timer that has since stopped
        /// reads 0:00 instead of jumping back to the full duration.
        /// </summary>
        private bool soloTimerHasStarted;

        private void Awake()
        {
            // Both entries use a 0–60 AcceptableValueRange, and these same ConfigEntry objects are
            // handed to the optional sliders, so slider changes are seen on the next read of
            // Value.
            multiplayerCountdown = Config.Bind("Multiplayer", "Ready Countdown Seconds", 5,
                new ConfigDescription("Multiplayer: seconds after everyone readies before launch (host setting).",
                    new AcceptableValueRange<int>(0, 60)));
            singleplayerCountdown = Config.Bind("Singleplayer", "Ready Countdown Seconds", 0,
                new ConfigDescription(
                    "Single-player: seconds after pressing Ready before launch. Press Unready to cancel. Set to 0 to restore vanilla instant-start behaviour.",
                    new AcceptableValueRange<int>(0, 60)));
            // Translations are loaded before any hook is installed, so labels set during character
            // select can already use them.
            LoadTranslations();
            TryRegisterOptionalRiskOfOptions();
            // Each hook added here has a matching removal in OnDestroy; a new hook needs its
            // removal added there too.
            On.RoR2.PreGameController.OnEnable += PreGameEnabled;
            On.RoR2.PreGameController.OnDisable += PreGameDisabled;
            On.RoR2.UI.CharacterSelectController.ClientSetReady += ClientSetReadyToggle;
            On.RoR2.UI.CharacterSelectController.Update += CharacterSelectUpdate;
        }

        private void OnDestroy()
        {
            // Cloned UI is destroyed before the hooks are removed, so no clone outlives the
            // plugin.
            DestroyForceReadyButton();
            DestroySoloTimer();
            On.RoR2.PreGameController.OnEnable -= PreGameEnabled;
            On.RoR2.PreGameController.OnDisable -= PreGameDisabled;
            On.RoR2.UI.CharacterSelectController.ClientSetReady -= ClientSetReadyToggle;
            On.RoR2.UI.CharacterSelectController.Update -= CharacterSelectUpdate;
        }

        private void LoadTranslations()
        {
            // The file is looked for beside the plugin assembly first, then one directory above;
            // if neither exists, only the built-in English fallbacks in GetTranslatedText apply.
            string assemblyDirectory = Path.GetDirectoryName(GetType().Assembly.Location);
            string path = Path.Combine(assemblyDirectory, "translations.txt");
            if (!File.Exists(path))
            {
                path = Path.Combine(Path.GetDirectoryName(assemblyDirectory), "translations.txt");
            }

            if (!File.Exists(path))
            {
                Logger.LogWarning("[BRU LANGUAGE] translations.txt missing, using English.");
                return;
            }

            try
            {
                string section = null;
                foreach (string rawLine in File.ReadAllLines(path))
                {
                    string line = rawLine.Trim();
                    // Blank lines and lines starting with # or ; are treated as comments.
                    if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";"))
                    {
                        continue;
                    }

                    // A [name] header opens a language section; repeating a header reuses the
                    // existing map, so later keys add to or override earlier ones.
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        if (!translations.ContainsKey(section))
                        {
                            translations[section] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        }
                        continue;
                    }

                    // separator >= 1 requires a non-empty key before the first '=', and lines
                    // before any header are dropped. For example, "ForceReady = Force all" under
                    // [en] stores key ForceReady with value "Force all", while "=x" or "ForceReady
                    // =" stores nothing.
                    int separator = line.IndexOf('=');
                    if (section != null && separator >= 1)
                    {
                        string key = line.Substring(0, separator).Trim();
                        string value = line.Substring(separator + 1).Trim();
                        if (value.Length > 0)
                        {
                            translations[section][key] = value;
                        }
                    }
                }
                // The count is the number of language sections, not of keys.
                Logger.LogInfo("[BRU LANGUAGE] Loaded translations.txt (" + translations.Count + " language sections) from " + path);
            }
            catch (Exception ex)
            {
                // A read failure keeps whatever sections were already parsed before the exception.
                Logger.LogWarning("[BRU LANGUAGE] Couldn't read translations.txt: " + ex.Message);
            }
        }

        private string GetTranslatedText(string key)
        {
            // Lookup order is the current game language section, then the en section, then
            // built-in English for Unready and ForceReady, else the key itself. For example, an
            // unknown key Foo returns "Foo".
            string language = Language.currentLanguageName;
            Dictionary<string, string> values;
            string value;
            if (!string.IsNullOrEmpty(language) && translations.TryGetValue(language, out values) && values.TryGetValue(key, out value))
            {
                return value;
            }
            if (translations.TryGetValue("en", out values) && values.TryGetValue(key, out value))
            {
                return value;
            }
            return key == "Unready" ? "Unready" : key == "ForceReady" ? "Force Ready (ALL)" : key;
        }

        private void TryRegisterOptionalRiskOfOptions()
        {
            // Every Risk of Options type and method is found by name through reflection, so
            // nothing here needs that assembly at compile time, and any exception is logged
            // instead of stopping Awake.
            try
            {
                // The rest runs only when the Risk of Options plugin is loaded; the sliders are
                // registered before the icon is looked for, so a missing or broken icon.png still
                // leaves the sliders in place.
                if (!Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions"))
                {
                    return;
                }

                TryRegisterOptionalCountdownSliders();

                string assemblyDirectory = Path.GetDirectoryName(GetType().Assembly.Location);
                string iconPath = Path.Combine(assemblyDirectory, "icon.png");
                if (!File.Exists(iconPath))
                {
                    iconPath = Path.Combine(Path.GetDirectoryName(assemblyDirectory), "icon.png");
                }
                if (!File.Exists(iconPath))
                {
                    Logger.LogWarning("[BRU OPTIONS] Risk of Options installed, but icon.png was not found beside BetterReadyUp.dll or one directory above it.");
                    return;
                }
                byte[] iconBytes = File.ReadAllBytes(iconPath);
                // LoadImage replaces the texture's size and contents with the decoded PNG's, so
                // the sprite rectangle below uses the image's real width and height.
                optionsIconTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(optionsIconTexture, iconBytes, false))
                {
                    Logger.LogWarning("[BRU OPTIONS] icon.png is not a valid PNG image.");
                    // On an invalid image the texture is destroyed and the field cleared, so
                    // nothing keeps a reference to it.
                    Destroy(optionsIconTexture);
                    optionsIconTexture = null;
                    return;
                }
                optionsIconTexture.name = "BetterReadyUpOptionsIconTexture";
                // The sprite covers the whole texture, with a centred pivot and 100 pixels per
                // unit.
                optionsIconSprite = Sprite.Create(optionsIconTexture,
                    new Rect(0f, 0f, optionsIconTexture.width, optionsIconTexture.height),
                    new Vector2(0.5f, 0.5f), 100f);
                optionsIconSprite.name = "BetterReadyUpOptionsIcon";

                Type managerType = Type.GetType("RiskOfOptions.ModSettingsManager, RiskOfOptions", false);
                if (managerType == null)
                {
                    Logger.LogWarning("[BRU OPTIONS] Risk of Options is installed, but its ModSettingsManager API wasn't found.");
                    return;
                }
                MethodInfo setModIcon = managerType.GetMethod("SetModIcon", BindingFlags.Public | BindingFlags.Static, null,
                    new Type[] { typeof(Sprite), typeof(string), typeof(string) }, null);
                if (setModIcon == null)
                {
                    Logger.LogWarning("[BRU OPTIONS] Risk of Options does not expose the expected SetModIcon(Sprite, string, string) API.");
                    return;
                }

                // SetModIcon is static, so Invoke gets a null target; the icon is filed under this
                // plugin's GUID and display name.
                setModIcon.Invoke(null, new object[] { optionsIconSprite, "com.telberia.betterreadyup", "Better Ready Up" });
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[BRU OPTIONS] Skipping optional icon integration: " + ex);
            }
        }

        private void TryRegisterOptionalCountdownSliders()
        {
            try
            {
                // If any of the four types is missing, nothing is registered, and the icon step in
                // the caller still runs.
                Type managerType = Type.GetType("RiskOfOptions.ModSettingsManager, RiskOfOptions", false);
                Type sliderType  = Type.GetType("RiskOfOptions.Options.IntSliderOption, RiskOfOptions", false);
                Type configType  = Type.GetType("RiskOfOptions.OptionConfigs.IntSliderConfig, RiskOfOptions", false);
                Type baseType    = Type.GetType("RiskOfOptions.Options.BaseOption, RiskOfOptions", false);
                if (managerType == null || sliderType == null || configType == null || baseType == null)
                {
                    Logger.LogWarning("[BRU OPTIONS] Native slider API not available; icon integration can still work.");
                    return;
                }

                MethodInfo addOption = managerType.GetMethod("AddOption", BindingFlags.Public | BindingFlags.Static, null,
                    new Type[] { baseType, typeof(string), typeof(string) }, null);
                if (addOption == null)
                {
                    Logger.LogWarning("[BRU OPTIONS] AddOption(BaseOption, string, string) API not found.");
                    return;
                }
                // The slider is constructed from the ConfigEntry itself, so moving it writes
                // straight into the same setting PreGameEnabled reads.
                ConstructorInfo constructor = sliderType.GetConstructor(new Type[] { typeof(ConfigEntry<int>), configType });
                if (constructor == null)
                {
                    Logger.LogWarning("[BRU OPTIONS] IntSliderOption(ConfigEntry<int>, IntSliderConfig) constructor not found.");
                    return;
                }

                // Each slider gets its own config object, so the two options don't share bounds
                // state.
                object multiConfig = Activator.CreateInstance(configType);
                object singleConfig = Activator.CreateInstance(configType);
                SetSliderBounds(configType, multiConfig);
                SetSliderBounds(configType, singleConfig);

                object multiplayerOption = constructor.Invoke(new object[] { multiplayerCountdown, multiConfig });
                object singleplayerOption = constructor.Invoke(new object[] { singleplayerCountdown, singleConfig });

                // Both options are added under this plugin's GUID and name, multiplayer first; an
                // exception after the first call can leave only that one registered.
                addOption.Invoke(null, new object[] { multiplayerOption, "com.telberia.betterreadyup", "Better Ready Up" });
                addOption.Invoke(null, new object[] { singleplayerOption, "com.telberia.betterreadyup", "Better Ready Up" });
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[BRU OPTIONS] Native slider registration skipped: " + ex);
            }
        }

        private static void SetSliderBounds(Type configType, object config)
        {
            // Writes min 0 and max 60, matching the range given in Awake, through a public field
            // or else a writable public property of that name.
            foreach (string name in new string[] { "min", "max" })
            {
                int value = name == "min" ? 0 : 60;
                FieldInfo field = configType.GetField(name, BindingFlags.Instance | BindingFlags.Public);
                if (field != null)
                {
                    field.SetValue(config, value);
                    continue;
                }

                PropertyInfo property = configType.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
                if (property == null || !property.CanWrite)
                {
                    // A missing member throws, and the caller's catch turns that into a logged,
                    // skipped registration.
                    throw new MissingMemberException(configType.FullName, name);
                }
                property.SetValue(config, value, null);
            }
        }


        private void PreGameEnabled(On.RoR2.PreGameController.orig_OnEnable orig, PreGameController self)
        {
            // The original OnEnable runs first, so the settings below are applied over whatever it
            // configures.
            orig(self);
            // Completely vanilla at zero.
            if (RoR2Application.isInSinglePlayer && singleplayerCountdown.Value == 0)
            {
                return;
            }
            // Clients also cache the vote here, since the Update hooks read its state; only the
            // server changes its settings.
            vote = self.GetComponent<VoteController>();
            if (vote)
            {
                if (NetworkServer.active)
                {
                    // The countdown starts under the WhileAllVotesReceived condition and must time
                    // out before processing, with no extra minimum wait. Changing and revoking
                    // votes is allowed, which ClientSetReadyToggle relies on for Unready.
                    vote.timerStartCondition = VoteController.TimerStartCondition.WhileAllVotesReceived;
                    int delay = RoR2Application.isInSinglePlayer
                        ? singleplayerCountdown.Value
                        : multiplayerCountdown.Value;
                    // The delay comes from the single-player or multiplayer entry and is clamped
                    // to 0–60. For example, a multiplayer lobby with the default 5 gets
                    // timeoutDuration 5.
                    vote.timeoutDuration = Mathf.Clamp(delay, 0, 60);
                    vote.canChangeVote = true;
                    vote.canRevokeVote = true;
                    vote.mustTimeOut = true;
                    vote.minimumTimeBeforeProcessing = 0f;
                }
            }
        }

        private void PreGameDisabled(On.RoR2.PreGameController.orig_OnDisable orig, PreGameController self)
        {
            // Cleanup runs before the original OnDisable. The cached vote is dropped only if it
            // sits on this controller's object; the styling is restored and both cloned UI pieces
            // are destroyed either way.
            if (vote && vote.gameObject == self.gameObject)
            {
                vote = null;
            }
            RestoreReadyAppearance();
            DestroyForceReadyButton();
            DestroySoloTimer();
            orig(self);
        }

        private void ClientSetReadyToggle(On.RoR2.UI.CharacterSelectController.orig_ClientSetReady orig, CharacterSelectController self)
        {
            // Outside pre-game, or in single-player with a zero countdown, the original ready call
            // always runs unchanged.
            if (!PreGameController.instance || (RoR2Application.isInSinglePlayer && singleplayerCountdown.Value == 0))
            {
                orig(self);
                return;
            }
            // This turns the ready button into a toggle: pressing it while already ready
            // un-readies instead of readying again.
            if (self.IsClientReady())
            {
                self.ClientSetUnready();
            }
            else
            {
                orig(self);
            }
        }

        private void CharacterSelectUpdate(On.RoR2.UI.CharacterSelectController.orig_Update orig, CharacterSelectController self)
        {
            // The original Update runs first, so the changes below override whatever it set this
            // frame.
            orig(self);
            // Vanilla passthrough at zero.
            if (RoR2Application.isInSinglePlayer && singleplayerCountdown.Value == 0)
            {
                // If a countdown was active and the setting is now 0, this puts the button's look
                // back and removes the solo board, then leaves everything to the game.
                if (styledController)
                {
                    RestoreReadyAppearance();
                }
                if (soloTimerPanel)
                {
                    DestroySoloTimer();
                }
                return;
            }
            if (!PreGameController.instance || !vote || !vote.enabled || !self.readyButton) { return; }
            // The ready button is kept visible and a separate unready button hidden, so the one
            // ready button serves both states through ClientSetReadyToggle. The gameObject
            // comparison avoids hiding READY when both share one object.
            if (!self.readyButton.gameObject.activeSelf) { self.readyButton.gameObject.SetActive(true); }
            if (self.unreadyButton && self.unreadyButton.gameObject != self.readyButton.gameObject && self.unreadyButton.gameObject.activeSelf) { self.unreadyButton.gameObject.SetActive(false); }
            bool hideReady = RoR2Application.isInSinglePlayer && singleplayerCountdown.Value == 0;
            bool isReady = self.IsClientReady();
            bool interactable = !(hideReady && isReady);
            if (self.readyButton.interactable != interactable) { self.readyButton.interactable = interactable; }
            UpdateReadyAppearance(self, isReady);
            // Single-player and multiplayer UI are mutually exclusive: entering either branch
            // destroys the other's clone first.
            if (RoR2Application.isInSinglePlayer)
            {
                DestroyForceReadyButton();
                UpdateSoloTimer(self, isReady);
            }
            else
            {
                DestroySoloTimer();
                UpdateForceReadyButton(self);
            }
        }

        private void RestoreReadyAppearance()
        {
            // This puts back the colors, sprite, image color and label captured in
            // UpdateReadyAppearance. The state is then cleared, so the next update captures
            // afresh; with no styled controller only the fields are reset.
            if (styledController && styledController.readyButton)
            {
                styledController.readyButton.colors = originalColors;
                if (readyImage)
                {
                    readyImage.sprite = originalSprite;
                    readyImage.color = originalImageColor;
                }
                if (readyLabel) { readyLabel.SetText(originalLabel, true); }
            }
            styledController = null;
            lastReadyState = null;
            readyLabel = null;
            readyImage = null;
        }

        private void UpdateReadyAppearance(CharacterSelectController self, bool isReady)
        {
            // On the first update for a controller, this captures the button's original look. The
            // label used is a child whose text is READY, else the first TextMeshProUGUI child,
            // else none.
            if (styledController != self)
            {
                RestoreReadyAppearance();
                styledController = self;
                originalColors = self.readyButton.colors;
                readyImage = self.readyButton.targetGraphic as Image;
                if (!readyImage) { readyImage = self.readyButton.GetComponent<Image>(); }
                originalSprite = readyImage ? readyImage.sprite : null;
                originalImageColor = readyImage ? readyImage.color : Color.white;
                TextMeshProUGUI[] labels = self.readyButton.GetComponentsInChildren<TextMeshProUGUI>(true);
                readyLabel = null;
                foreach (TextMeshProUGUI label in labels)
                {
                    if (label && label.text != null && label.text.Trim().Equals("READY", StringComparison.OrdinalIgnoreCase))
                    {
                        readyLabel = label;
                        break;
                    }
                }
                if (!readyLabel && labels.Length > 0) { readyLabel = labels[0]; }
                originalLabel = readyLabel ? readyLabel.text : null;
            }
            bool hideReady = RoR2Application.isInSinglePlayer && singleplayerCountdown.Value == 0;
            // While ready, the label shows the translated Unready text, otherwise the captured
            // original. The text is rewritten every frame it differs, while colors and sprite
            // change only on a state change.
            string desiredLabel = isReady ? GetTranslatedText("Unready") : originalLabel;
            if (readyLabel && !(hideReady && isReady) && readyLabel.text != desiredLabel) { readyLabel.SetText(desiredLabel, true); }
            // Colors and sprite are reapplied only when the ready state differs from
            // lastReadyState, which avoids resetting them every frame.
            if (lastReadyState.HasValue && lastReadyState.Value == isReady)
            {
                return;
            }

            lastReadyState = isReady;
            Button button = self.readyButton;
            // The ready state borrows the unready button's color block and sprite, if they exist,
            // and tints the image red with the original alpha.
            if (isReady && !hideReady)
            {
                if (self.unreadyButton) { button.colors = self.unreadyButton.colors; }
                Image unreadyImage = null;
                if (self.unreadyButton)
                {
                    unreadyImage = self.unreadyButton.targetGraphic as Image;
                    if (!unreadyImage) { unreadyImage = self.unreadyButton.GetComponent<Image>(); }
                }
                if (readyImage)
                {
                    if (unreadyImage && unreadyImage.sprite) { readyImage.sprite = unreadyImage.sprite; }
                    readyImage.color = new Color(0.85f, 0.22f, 0.22f, originalImageColor.a);
                }
            }
            else
            {
                // Unready puts back the captured colors, sprite and image color, and rewrites the
                // label with the original text.
                button.colors = originalColors;
                if (readyImage)
                {
                    readyImage.sprite = originalSprite;
                    readyImage.color = originalImageColor;
                }
                if (readyLabel && !(hideReady && isReady))
                {
                    readyLabel.SetText(desiredLabel, true);
                }
            }
        }


        private void DestroySoloTimer()
        {
            // Destroys the cloned panel and resets every cached reference and counter, so the next
            // UpdateSoloTimer call rebuilds from scratch.
            if (soloTimerPanel) { Destroy(soloTimerPanel); }
            soloTimerPanel = null;
            soloTimerLabel = null;
            soloTimerController = null;
            soloVoteIcon = null;
            soloUnreadySprite = null;
            soloReadySprite = null;
            lastSoloTimerSecond = -1;
            soloTimerHasStarted = false;
        }

        private void UpdateSoloTimer(CharacterSelectController controller, bool isReady)
        {
            // With no live vote, no ready button or a zero countdown, the board is removed and
            // nothing is shown.
            if (!vote || !vote.enabled || !controller.readyButton || singleplayerCountdown.Value == 0)
            {
                DestroySoloTimer();
                return;
            }

            // The game's VoteInfoPanel is cloned once per controller and placed right after the
            // original. After that, each call only drives the clone's timer label and icon.
            if (soloTimerController != controller || !soloTimerPanel)
            {
                DestroySoloTimer();
                Transform source = controller.transform.Find("SafeArea/ReadyPanel/VerticalLayoutGroup/VoteInfoPanel");
                if (!source)
                {
                    // Nothing is cached when the source panel is absent, so the lookup and this
                    // warning repeat on the next update.
                    Logger.LogWarning("[BRU SOLO UI] Native VoteInfoPanel not found in solo prefab.");
                    return;
                }

                soloTimerPanel = Instantiate(source.gameObject, source.parent, false);
                soloTimerPanel.name = "BetterReadyUp Native Solo VoteInfoPanel";
                soloTimerPanel.transform.SetSiblingIndex(source.GetSiblingIndex() + 1);

                VoteInfoPanelController nativeController = soloTimerPanel.GetComponent<VoteInfoPanelController>();
                // The clone's own panel controller is disabled, so it no longer updates the copied
                // panel and overwrites this code's text and icon.
                if (nativeController) { nativeController.enabled = false; }

                Transform nativeTimer = soloTimerPanel.transform.Find("TimerPanel/TimerLabel");
                soloTimerLabel = nativeTimer ? nativeTimer.GetComponent<TextMeshProUGUI>() : null;

                Transform nativeIndicatorContainer = soloTimerPanel.transform.Find("IndicatorContainer");
                Transform nativeIndicator = soloTimerPanel.transform.Find("Indicator");
                if (nativeIndicatorContainer) { nativeIndicatorContainer.gameObject.SetActive(true); }
                if (nativeIndicator) { nativeIndicator.gameObject.SetActive(true); }
                if (nativeIndicator)
                {
                    // The first image under the indicator that has a sprite, including inactive
                    // ones, becomes the vote icon and is activated.
                    Image[] indicatorImages = nativeIndicator.GetComponentsInChildren<Image>(true);
                    foreach (Image indicatorImage in indicatorImages)
                    {
                        if (indicatorImage.sprite)
                        {
                            soloVoteIcon = indicatorImage;
                            indicatorImage.gameObject.SetActive(true);
                            break;
                        }
                    }
                }
                if (soloVoteIcon)
                {
                    // The sprite the clone came with is kept as the unready icon.
                    soloUnreadySprite = soloVoteIcon.sprite;
                    // Sprite texPlayerVoteStatus_1 is the native ready/check status
                    // icon. Search resources only once when the native panel is cloned.
                    Sprite[] sprites = Resources.FindObjectsOfTypeAll<Sprite>();
                    foreach (Sprite sprite in sprites)
                    {
                        if (sprite.name == "texPlayerVoteStatus_1") { soloReadySprite = sprite; break; }
                    }
                    if (!soloReadySprite) { Logger.LogWarning("[BRU SOLO UI] Native ready-state sprite texPlayerVoteStatus_1 was not found."); }
                }
                else
                {
                    Logger.LogWarning("[BRU SOLO UI] Native indicator contains no Image with a sprite; its icon may be generated dynamically by VoteInfoPanelController.");
                }
                // The icon is optional, but the timer label is required; without it the clone is
                // destroyed, and a rebuild is attempted on the next update.
                if (!soloTimerLabel)
                {
                    Logger.LogWarning("[BRU SOLO UI] Native timer label not found.");
                    DestroySoloTimer();
                    return;
                }

                // Keep the native board inert; the button itself still owns clicks.
                Graphic[] graphics = soloTimerPanel.GetComponentsInChildren<Graphic>(true);
                foreach (Graphic graphic in graphics) { graphic.raycastTarget = false; }
                GraphicRaycaster[] raycasters = soloTimerPanel.GetComponentsInChildren<GraphicRaycaster>(true);
                foreach (GraphicRaycaster raycaster in raycasters) { raycaster.enabled = false; }
                Selectable[] selectables = soloTimerPanel.GetComponentsInChildren<Selectable>(true);
                foreach (Selectable selectable in selectables) { selectable.enabled = false; }

                // The controller is recorded only after a complete build, so a failed build is
                // retried.
                soloTimerPanel.SetActive(true);
                soloTimerController = controller;
            }

            if (!soloTimerPanel.activeSelf) { soloTimerPanel.SetActive(true); }

            // Native's stop-game event clears timerIsActive. Only a stop that
            // follows a real countdown should return the BRU board to Ready.
            if (!isReady) { soloTimerHasStarted = false; }
            if (isReady && vote.timerIsActive) { soloTimerHasStarted = true; }

            // Cases, with a 5-second duration. Unready shows the full 0:05. Ready before the timer
            // starts also shows 0:05. Ready with timer 2.03 shows CeilToInt(1.98) = 2, so 0:02.
            // Ready after the timer has stopped shows 0:00.
            int seconds;
            if (!isReady)
            {
                seconds = Mathf.CeilToInt(vote.timeoutDuration);
            }
            else if (!vote.timerIsActive && soloTimerHasStarted)
            {
                seconds = 0;
            }
            else if (vote.timerIsActive)
            {
                seconds = Mathf.Max(0, Mathf.CeilToInt(vote.timer - 0.05f));
            }
            else
            {
                // Ready, but the vote timer has not started yet, so the vote's full duration is
                // shown.
                seconds = Mathf.CeilToInt(vote.timeoutDuration);
            }

            // Text is rewritten only when the whole-second value changes, formatted as 0: plus two
            // digits; for example, 7 becomes "0:07".
            if (seconds != lastSoloTimerSecond)
            {
                lastSoloTimerSecond = seconds;
                soloTimerLabel.SetText("0:" + seconds.ToString("00"), true);
            }

            // texPlayerVoteStatus_1 marks READY; the cloned icon's own sprite marks UNREADY.
            if (soloVoteIcon)
            {
                // The icon falls back to the cloned sprite when the ready sprite wasn't found; the
                // color is forced to white each frame.
                soloVoteIcon.sprite = isReady && soloReadySprite ? soloReadySprite : soloUnreadySprite;
                soloVoteIcon.color = Color.white;
            }
        }

        // Host-side: the server records a vote for every user who hasn't voted yet.
        private void ForceEveryoneReady()
        {
            // Runs only on the server with a live vote. Entries whose user object is gone or lacks
            // a NetworkUser are skipped, and each remaining user is given vote choice 0.
            if (!NetworkServer.active || !vote || !vote.enabled) { return; }
            for (int i = 0; i < vote.GetVoteCount(); i++)
            {
                UserVote candidate = vote.GetVote(i);
                if (!candidate.networkUserObject || candidate.receivedVote) { continue; }
                NetworkUser user = candidate.networkUserObject.GetComponent<NetworkUser>();
                if (user) { vote.ReceiveUserVote(user, 0); }
            }
        }

        private void DestroyForceReadyButton()
        {
            // Destroys the clone and clears all its cached references, so UpdateForceReadyButton
            // rebuilds it on its next call.
            if (forceReadyButton) { Destroy(forceReadyButton.gameObject); }
            forceReadyButton = null;
            forceReadyRect = null;
            forceReadyCanvasRect = null;
            forceReadyController = null;
            forceReadyLabel = null;
        }

        private static TextMeshProUGUI FindButtonLabel(Button button, string label)
        {
            // Returns the first child label, inactive ones included, whose trimmed text equals the
            // given text ignoring case, or null if none does; a null text never matches.
            foreach (TextMeshProUGUI candidate in button.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                if (!candidate || !string.Equals(candidate.text?.Trim(), label, StringComparison.OrdinalIgnoreCase)) { continue; }
                return candidate;
            }
            return null;
        }

        private void UpdateForceReadyButton(CharacterSelectController controller)
        {
            // The button exists only for a multiplayer host that isn't running in batch mode with
            // a live vote. In every other case any existing clone is removed.
            if (!NetworkServer.active || Application.isBatchMode || !vote || !vote.enabled || RoR2Application.isInSinglePlayer)
            {
                DestroyForceReadyButton();
                return;
            }

            // It is built once per controller; after that, each call only refreshes its label,
            // position and size.
            if (forceReadyController != controller || !forceReadyButton)
            {
                DestroyForceReadyButton();

                // Clone a native Back button onto the READY button's root canvas.
                Canvas readyCanvas = controller.readyButton.GetComponentInParent<Canvas>();
                if (!readyCanvas) { return; }
                readyCanvas = readyCanvas.rootCanvas;
                forceReadyCanvasRect = readyCanvas.transform as RectTransform;
                if (!forceReadyCanvasRect) { return; }

                Button sourceButton = null;
                // Searches all loaded Buttons but keeps only those active in the hierarchy, under
                // a Canvas and other than READY. A button counts as Back by its name, by a "Back"
                // label, or by a language token BACK, *_BACK or BACK_*. The first match is cloned;
                // with none, nothing is built and the search repeats on the next update.
                Button[] candidates = Resources.FindObjectsOfTypeAll<Button>();
                foreach (Button candidate in candidates)
                {
                    if (!candidate || !candidate.gameObject.activeInHierarchy || candidate == controller.readyButton) { continue; }
                    if (!candidate.GetComponentInParent<Canvas>()) { continue; }
                    bool isBackButton = candidate.name.IndexOf("Back", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        FindButtonLabel(candidate, "Back");
                    if (!isBackButton)
                    {
                        LanguageTextMeshController[] candidateLabels = candidate.GetComponentsInChildren<LanguageTextMeshController>(true);
                        foreach (LanguageTextMeshController tokenLabel in candidateLabels)
                        {
                            string token = tokenLabel ? tokenLabel.token : null;
                            if (!string.IsNullOrEmpty(token) && (token.Equals("BACK", StringComparison.OrdinalIgnoreCase) ||
                                token.EndsWith("_BACK", StringComparison.OrdinalIgnoreCase) ||
                                token.StartsWith("BACK_", StringComparison.OrdinalIgnoreCase))) { isBackButton = true; break; }
                        }
                    }
                    if (!isBackButton) { continue; }
                    sourceButton = candidate; break;
                }
                if (!sourceButton) { return; }

                GameObject clone = Instantiate(sourceButton.gameObject, forceReadyCanvasRect, false);
                clone.name = "BetterReadyUp Force Ready (ALL)";
                forceReadyButton = clone.GetComponent<Button>();
                forceReadyRect = clone.transform as RectTransform;
                forceReadyController = controller;
                // If the clone lacks a Button or RectTransform, it is destroyed and the state
                // reset, so a rebuild is attempted on the next update.
                if (!forceReadyButton || !forceReadyRect) { Destroy(clone); DestroyForceReadyButton(); return; }

                // A fresh click event drops the cloned Back button's listeners, so a click only
                // calls ForceEveryoneReady. Navigation None keeps it out of directional
                // navigation.
                forceReadyButton.onClick = new Button.ButtonClickedEvent();
                forceReadyButton.onClick.AddListener(ForceEveryoneReady);
                forceReadyButton.interactable = true;
                forceReadyButton.navigation = new Navigation { mode = Navigation.Mode.None };
                forceReadyLabel = forceReadyButton.GetComponentInChildren<TextMeshProUGUI>(true);
                if (!forceReadyLabel)
                {
                    TextMeshProUGUI[] labels = clone.GetComponentsInChildren<TextMeshProUGUI>(true);
                    if (labels.Length > 0) { forceReadyLabel = labels[0]; }
                }

                // Prevent the language system from restoring "Back" after
                // we translate its cloned label.
                LanguageTextMeshController[] tokens = clone.GetComponentsInChildren<LanguageTextMeshController>(true);
                foreach (LanguageTextMeshController token in tokens) { Destroy(token); }
                if (forceReadyLabel) { forceReadyLabel.SetText(GetTranslatedText("ForceReady"), true); }

                // Centred anchors and pivot let anchoredPosition place the button's centre, and
                // let SetSizeWithCurrentAnchors set its size directly.
                forceReadyRect.anchorMin = forceReadyRect.anchorMax = new Vector2(0.5f, 0.5f);
                forceReadyRect.pivot = new Vector2(0.5f, 0.5f);
                forceReadyRect.localScale = Vector3.one;
                forceReadyRect.localRotation = Quaternion.identity;
                clone.SetActive(true);
                // As the last sibling, it draws above the rest of the root canvas.
                forceReadyRect.SetAsLastSibling();
            }

            if (!forceReadyRect || !forceReadyCanvasRect || !controller.readyButton) { return; }

            // The label is checked on every update, so a change of game language is applied
            // without rebuilding.
            string label = GetTranslatedText("ForceReady");
            if (forceReadyLabel && forceReadyLabel.text != label) { forceReadyLabel.SetText(label, true); }

            // Map READY's world quad into the root canvas and place the
            // button beside it, sized from READY's measured dimensions.
            RectTransform ready = controller.readyButton.transform as RectTransform;
            if (!ready) { return; }
            Vector3[] corners = new Vector3[4];
            ready.GetWorldCorners(corners);
            // Unity returns world corners in the order bottom-left, top-left, top-right,
            // bottom-right. That makes readyBottomCenter the midpoint of the bottom edge, readyUp
            // the left edge (the button's height) and readyRight the bottom edge (its width).
            Vector3 readyBottomCenter = (corners[0] + corners[3]) * 0.5f;
            Vector3 readyUp = corners[1] - corners[0];
            Vector3 readyRight = corners[3] - corners[0];
            // For an unrotated 200x50 READY button at canvas scale 1, this point lies 1.21 * 50 =
            // 60.5 units below the bottom-edge midpoint.
            Vector3 cloneCenter = readyBottomCenter - readyUp * 1.21f;
            // The target point and both edge vectors are converted into root-canvas local space.
            // Absolute values keep the size positive even if the conversion flips an axis.
            Vector3 local = forceReadyCanvasRect.InverseTransformPoint(cloneCenter);
            // width is taken from readyRight (the bottom edge) and height from readyUp (the left
            // edge). With the 200x50 example, the clone is sized 200 wide and 50 * 0.72 = 36 tall.
            Vector3 width = forceReadyCanvasRect.InverseTransformVector(readyRight);
            Vector3 height = forceReadyCanvasRect.InverseTransformVector(readyUp);
            forceReadyRect.anchoredPosition = new Vector2(local.x, local.y);
            forceReadyRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Abs(width.x));
            forceReadyRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Abs(height.y) * 0.72f);
        }
    }
}
