/*
 * A BepInEx plugin for Risk of Rain 2 that changes the lobby ready vote and the vote to return to
 * the lobby after a run. Awake binds the config entries, loads optional translations, registers
 * optional settings through reflection, and installs hooks on game methods. The server hooks set
 * up the VoteControllers as each screen opens. ClientSetReadyToggle and the per-frame
 * CharacterSelectUpdate turn the ready button into a Ready/Unready toggle, and show either a
 * cloned countdown panel in single player or a Force Ready button for the multiplayer host. The
 * hooks share the captured `vote` and a set of cached UI references, which the Restore and Destroy
 * helpers reset. Single player with a zero countdown keeps the game's own behaviour.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;
using RoR2;
using RoR2.UI;
using TMPro;

namespace BetterReadyUp
{
    /// <summary>
    /// The soft dependency lets the plugin load without the settings library.
    /// TryRegisterOptionalRiskOfOptions checks at runtime whether it is present.
    /// </summary>
    [BepInPlugin("com.telberia.betterreadyup", "Better Ready Up", "1.2.0")]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class BetterReadyUpPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Maps a language section name to its key/text pairs, with both levels case-insensitive.
        /// LoadTranslations fills it once and GetTranslatedText reads it.
        /// </summary>
        readonly Dictionary<string,Dictionary<string,string>> translations=new Dictionary<string,Dictionary<string,string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The icon texture and sprite are created only when the settings library is loaded and
        /// icon.png decodes. They are kept in fields so the registered sprite stays referenced.
        /// </summary>
        Texture2D optionsIconTexture;
        Sprite optionsIconSprite;

        /// <summary>
        /// multiplayerCountdown is read only when a lobby opens, so a change applies to the next
        /// lobby. singleplayerCountdown is also checked every frame, so setting it to 0 switches
        /// the UI back to vanilla at once.
        /// </summary>
        ConfigEntry<int> multiplayerCountdown, singleplayerCountdown, gameOverCountdown;
        ConfigEntry<bool> gameOverWaitForAll;
        /// <summary>
        /// The lobby's VoteController. PreGameEnabled captures it and PreGameDisabled clears it.
        /// Every per-frame UI path returns early while it is null or disabled.
        /// </summary>
        VoteController vote;
        /// <summary>
        /// forceReadyController records which CharacterSelectController the clone was built for. A
        /// different controller, or a destroyed button, triggers a rebuild.
        /// </summary>
        Button forceReadyButton;
        RectTransform forceReadyRect, forceReadyCanvasRect;
        CharacterSelectController forceReadyController;
        TextMeshProUGUI forceReadyLabel;
        /// <summary>
        /// styledController and the original* fields hold the ready button's look as captured the
        /// first time a controller is styled. RestoreReadyAppearance writes them back.
        /// </summary>
        CharacterSelectController styledController;
        /// <summary>
        /// Null means no colours have been applied yet, so the next UpdateReadyAppearance call
        /// applies them whatever the ready state is.
        /// </summary>
        bool? lastReadyState;
        ColorBlock originalColors;
        Sprite originalSprite;
        Color originalImageColor;
        TextMeshProUGUI readyLabel;
        string originalLabel;
        Image readyImage;
        TextMeshProUGUI soloTimerLabel;
        GameObject soloTimerPanel;
        CharacterSelectController soloTimerController;
        /// <summary>
        /// -1 marks that nothing has been written to the label yet, so the first UpdateSoloTimer
        /// call always sets the text.
        /// </summary>
        int lastSoloTimerSecond = -1;
        Image soloVoteIcon;
        Sprite soloUnreadySprite, soloReadySprite;
        /// <summary>
        /// Set once the vote timer has run during the current ready period. If the timer then stops
        /// while the player is still ready, the label shows 0:00 instead of jumping back to the
        /// full duration.
        /// </summary>
        bool soloTimerHasStarted;

        /// <summary>
        /// Config entries are bound before settings registration because the slider and checkbox
        /// constructors take the ConfigEntry objects. Hooks are attached last.
        /// </summary>
        void Awake()
        {
            // AcceptableValueRange keeps each value inside its bounds, for example 0–60 seconds
            // for the ready countdowns.
            multiplayerCountdown = Config.Bind("Multiplayer", "Ready Countdown Seconds", 5, new ConfigDescription("Server-side: seconds after everyone readies before launch.", new AcceptableValueRange<int>(0, 60)));
            gameOverCountdown = Config.Bind("Multiplayer", "Return Countdown Seconds", 60, new ConfigDescription("Server-side: seconds to wait after the first player votes to return to the lobby from the run recap screen. Set to 0 to return immediately when any player clicks Continue. Ignored when Wait For All Players is enabled.", new AcceptableValueRange<int>(0, 180)));
            gameOverWaitForAll = Config.Bind("Multiplayer", "Wait For All Players", false, new ConfigDescription("Server-side: wait for every player to vote before returning to the lobby, without a countdown."));
            singleplayerCountdown = Config.Bind("Singleplayer", "Ready Countdown Seconds", 0, new ConfigDescription(
                "Client-side: seconds after pressing Ready before launch. Press Unready to cancel. Set to 0 to restore vanilla instant-start behaviour.",
                new AcceptableValueRange<int>(0, 60)));

            LoadTranslations();
            TryRegisterOptionalRiskOfOptions();

            // Each hook uses a method-group delegate so OnDestroy can remove exactly the same
            // handler.
            On.RoR2.GameOverController.OnEnable += GameOverEnabled;
            On.RoR2.PreGameController.OnEnable += PreGameEnabled;
            On.RoR2.PreGameController.OnDisable += PreGameDisabled;
            On.RoR2.UI.CharacterSelectController.ClientSetReady += ClientSetReadyToggle;
            On.RoR2.UI.CharacterSelectController.Update += CharacterSelectUpdate;
        }

        /// <summary>
        /// Removes the cloned Force Ready button and timer panel first, then detaches every hook
        /// added in Awake.
        /// </summary>
        void OnDestroy()
        {
            DestroyForceReadyButton();
            DestroySoloTimer();
            On.RoR2.GameOverController.OnEnable -= GameOverEnabled;
            On.RoR2.PreGameController.OnEnable -= PreGameEnabled;
            On.RoR2.PreGameController.OnDisable -= PreGameDisabled;
            On.RoR2.UI.CharacterSelectController.ClientSetReady -= ClientSetReadyToggle;
            On.RoR2.UI.CharacterSelectController.Update -= CharacterSelectUpdate;
        }

        /// <summary>
        /// Looks for translations.txt next to the plugin assembly, then one folder up. The format
        /// is INI-like: [name] starts a section, key=value lines belong to it, and lines starting
        /// with # or ; are skipped. For example, "[en]" followed by "Unready = Not ready" stores
        /// translations["en"]["Unready"] = "Not ready".
        /// </summary>
        void LoadTranslations()
        {
            string pluginDirectory=Path.GetDirectoryName(GetType().Assembly.Location);
            string translationPath=Path.Combine(pluginDirectory,"translations.txt");
            if(!File.Exists(translationPath))
                translationPath=Path.Combine(Path.GetDirectoryName(pluginDirectory),"translations.txt");
            if(!File.Exists(translationPath))
            {
                Logger.LogWarning("translations.txt not found. Using English.");
                return;
            }

            try
            {
                string currentLanguage=null;
                foreach(string rawLine in File.ReadAllLines(translationPath))
                {
                    string line=rawLine.Trim();
                    if(line.Length==0||line.StartsWith("#")||line.StartsWith(";"))
                        continue;
                    if(line.StartsWith("[")&&line.EndsWith("]"))
                    {
                        // The section name is trimmed. A repeated section header reuses the
                        // existing dictionary, so entries from both occurrences merge.
                        currentLanguage=line.Substring(1,line.Length-2).Trim();
                        if(!translations.ContainsKey(currentLanguage))
                            translations[currentLanguage]=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
                        continue;
                    }
                    int separator=line.IndexOf('=');
                    // separator < 1 rejects both lines with no '=' (-1) and lines with an empty
                    // key ('=' at index 0). Lines that come before any section header are also
                    // dropped.
                    if(currentLanguage==null||separator<1)
                        continue;
                    string key=line.Substring(0,separator).Trim();
                    string value=line.Substring(separator+1).Trim();
                    // Empty values are skipped so the lookup falls back to English. A later line
                    // with the same key overwrites an earlier one.
                    if(value.Length>0)
                        translations[currentLanguage][key]=value;
                }
                Logger.LogInfo("Loaded translations ("+translations.Count+" language sections) from "+translationPath);
            }
            catch(Exception ex)
            {
                Logger.LogWarning("Failed to load translations: "+ex.Message);
            }
        }


        /// <summary>
        /// Lookup order: the game's current language section, then the "en" section, then built-in
        /// English for the two known keys, then the key itself. For example, with language "fr"
        /// lacking ForceReady and no en section, the result is "Force Ready". It is called every
        /// frame, so a language change shows up without rebuilding any UI.
        /// </summary>
        string GetTranslatedText(string key)
        {
            string language=Language.currentLanguageName;
            Dictionary<string,string> values;
            string value;
            if(!string.IsNullOrEmpty(language)&&translations.TryGetValue(language,out values)&&values.TryGetValue(key,out value))
                return value;
            if(translations.TryGetValue("en",out values)&&values.TryGetValue(key,out value))
                return value;
            switch(key)
            {
            case "Unready":return "Unready";
            case "ForceReady":return "Force Ready";
            default:return key;
            }
        }

        /// <summary>
        /// Does nothing unless the settings library is loaded. Sliders are registered before the
        /// icon is loaded, so a missing or broken icon.png does not stop them. Everything goes
        /// through reflection, and any exception is logged as a warning.
        /// </summary>
        void TryRegisterOptionalRiskOfOptions()
        {
            try
            {
                if(!Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions"))
                    return;
                TryRegisterOptionalCountdownSliders();

                string pluginDirectory=Path.GetDirectoryName(GetType().Assembly.Location);
                string iconPath=Path.Combine(pluginDirectory,"icon.png");
                if(!File.Exists(iconPath))
                    iconPath=Path.Combine(Path.GetDirectoryName(pluginDirectory),"icon.png");
                if(!File.Exists(iconPath))
                {
                    Logger.LogWarning("Risk of Options icon.png not found.");
                    return;
                }
                byte[] png=File.ReadAllBytes(iconPath);
                // Starts as a 2x2 texture because LoadImage replaces its contents and resizes it
                // to the PNG's dimensions.
                optionsIconTexture=new Texture2D(2,2,TextureFormat.RGBA32,false);
                if(!ImageConversion.LoadImage(optionsIconTexture,png,false))
                {
                    Logger.LogWarning("Risk of Options icon.png is invalid.");
                    // A texture that failed to decode is destroyed and its field nulled, so no
                    // half-built icon stays referenced.
                    UnityEngine.Object.Destroy(optionsIconTexture);
                    optionsIconTexture=null;
                    return;
                }
                optionsIconTexture.name="BetterReadyUpOptionsIconTexture";
                // The sprite covers the whole texture, with a centred pivot and 100 pixels per
                // unit.
                optionsIconSprite=Sprite.Create(optionsIconTexture,new Rect(0,0,optionsIconTexture.width,optionsIconTexture.height),new Vector2(0.5f,0.5f),100f);
                optionsIconSprite.name="BetterReadyUpOptionsIcon";

                Type managerType=Type.GetType("RiskOfOptions.ModSettingsManager, RiskOfOptions",false);
                if(managerType==null)
                {
                    Logger.LogWarning("Risk of Options settings API not found.");
                    return;
                }
                // The lookup asks for the exact (Sprite, string, string) signature, so a
                // mismatched API gives null and a warning instead of an exception.
                MethodInfo setIcon=managerType.GetMethod("SetModIcon",BindingFlags.Public|BindingFlags.Static,null,new Type[]{typeof(Sprite),typeof(string),typeof(string)},null);
                if(setIcon==null)
                {
                    Logger.LogWarning("Risk of Options icon API not found.");
                    return;
                }
                setIcon.Invoke(null,new object[]{optionsIconSprite,"com.telberia.betterreadyup","Better Ready Up"});
            }
            catch(Exception ex){Logger.LogWarning("Risk of Options icon setup failed: "+ex);}
        }

        /// <summary>
        /// All four types are resolved by assembly-qualified name and all are required. One slider
        /// config is made per entry, with bounds matching the config ranges (0–60, 0–60, 0–180).
        /// Options are added in the order multiplayer, singleplayer, return countdown, then the
        /// checkbox. If an exception occurs partway, options already added stay registered.
        /// </summary>
        void TryRegisterOptionalCountdownSliders()
        {
            try
            {
                Type managerType=Type.GetType("RiskOfOptions.ModSettingsManager, RiskOfOptions",false);
                Type sliderOptionType=Type.GetType("RiskOfOptions.Options.IntSliderOption, RiskOfOptions",false);
                Type sliderConfigType=Type.GetType("RiskOfOptions.OptionConfigs.IntSliderConfig, RiskOfOptions",false);
                Type baseOptionType=Type.GetType("RiskOfOptions.Options.BaseOption, RiskOfOptions",false);
                if(managerType==null||sliderOptionType==null||sliderConfigType==null||baseOptionType==null)
                {
                    Logger.LogWarning("Risk of Options slider API not found.");
                    return;
                }
                MethodInfo addOption=managerType.GetMethod("AddOption",BindingFlags.Public|BindingFlags.Static,null,new Type[]{baseOptionType,typeof(string),typeof(string)},null);
                if(addOption==null)
                {
                    Logger.LogWarning("Risk of Options AddOption API not found.");
                    return;
                }
                ConstructorInfo sliderConstructor=sliderOptionType.GetConstructor(new Type[]{typeof(ConfigEntry<int>),sliderConfigType});
                if(sliderConstructor==null)
                {
                    Logger.LogWarning("Risk of Options slider constructor not found.");
                    return;
                }

                object multiplayerConfig=Activator.CreateInstance(sliderConfigType);
                object singleplayerConfig=Activator.CreateInstance(sliderConfigType);
                object gameOverConfig=Activator.CreateInstance(sliderConfigType);
                SetSliderBounds(sliderConfigType,multiplayerConfig,0,60);
                SetSliderBounds(sliderConfigType,singleplayerConfig,0,60);
                SetSliderBounds(sliderConfigType,gameOverConfig,0,180);

                object multiplayerOption=sliderConstructor.Invoke(new object[]{multiplayerCountdown,multiplayerConfig});
                object singleplayerOption=sliderConstructor.Invoke(new object[]{singleplayerCountdown,singleplayerConfig});
                object gameOverOption=sliderConstructor.Invoke(new object[]{gameOverCountdown,gameOverConfig});
                addOption.Invoke(null,new object[]{multiplayerOption,"com.telberia.betterreadyup","Better Ready Up"});
                addOption.Invoke(null,new object[]{singleplayerOption,"com.telberia.betterreadyup","Better Ready Up"});
                addOption.Invoke(null,new object[]{gameOverOption,"com.telberia.betterreadyup","Better Ready Up"});
                // The checkbox has its own try block, so its failure is logged separately after
                // all three sliders are in place.
                TryRegisterOptionalGameOverCheckbox(addOption);
            }
            catch(Exception ex)
            {
                Logger.LogWarning("Risk of Options slider setup failed: "+ex);
            }
        }

        /// <summary>
        /// Returns silently without a warning when the checkbox types or constructor are missing.
        /// </summary>
        void TryRegisterOptionalGameOverCheckbox(MethodInfo addOption)
        {
            try
            {
                Type checkboxOptionType=Type.GetType("RiskOfOptions.Options.CheckBoxOption, RiskOfOptions",false);
                if(checkboxOptionType==null)
                    return;
                Type checkboxConfigType=Type.GetType("RiskOfOptions.OptionConfigs.CheckBoxConfig, RiskOfOptions",false);
                if(checkboxConfigType==null)
                    return;
                ConstructorInfo checkboxConstructor=checkboxOptionType.GetConstructor(new Type[]{typeof(ConfigEntry<bool>),checkboxConfigType});
                if(checkboxConstructor==null)
                    return;
                object checkboxOption=checkboxConstructor.Invoke(new object[]{gameOverWaitForAll,Activator.CreateInstance(checkboxConfigType)});
                addOption.Invoke(null,new object[]{checkboxOption,"com.telberia.betterreadyup","Better Ready Up"});
            }
            catch(Exception ex)
            {
                Logger.LogWarning("Risk of Options Game Over checkbox setup failed: "+ex);
            }
        }

        /// <summary>
        /// Sets "min" and then "max", trying a public instance field first and then a writable
        /// property. This works whichever form the config type uses. If neither exists,
        /// MissingMemberException is thrown and the caller's catch aborts slider registration. For
        /// example, gameOverConfig ends up with min=0 and max=180.
        /// </summary>
        static void SetSliderBounds(Type configType,object config,int min,int max)
        {
            foreach(string name in new string[]{"min","max"})
            {
                int value=name=="min"?min:max;
                FieldInfo field=configType.GetField(name,BindingFlags.Public|BindingFlags.Instance);
                if(field!=null)
                {
                    field.SetValue(config,value);
                    continue;
                }
                PropertyInfo property=configType.GetProperty(name,BindingFlags.Public|BindingFlags.Instance);
                if(property==null||!property.CanWrite)
                    throw new MissingMemberException(configType.FullName,name);
                property.SetValue(config,value,null);
            }
        }

    /// <summary>
    /// Runs the original first so the VoteController is already set up, then changes it only on a
    /// multiplayer server; clients and single player keep the game's settings. With Wait For All,
    /// the timer condition becomes all votes received, and both the timeout and the minimum
    /// processing time are 0. Otherwise the timer starts on any vote and lasts gameOverCountdown
    /// seconds, for example 60.
    /// </summary>
    void GameOverEnabled(On.RoR2.GameOverController.orig_OnEnable orig,GameOverController self)
    {
        orig(self);
        if(RoR2Application.isInSinglePlayer||!NetworkServer.active)return;
        VoteController gameOverVote=self.GetComponent<VoteController>();
        if(!gameOverVote)return;
        gameOverVote.timerStartCondition=gameOverWaitForAll.Value?VoteController.TimerStartCondition.WhileAllVotesReceived:VoteController.TimerStartCondition.WhileAnyVoteReceived;
        gameOverVote.timeoutDuration=gameOverWaitForAll.Value?0f:gameOverCountdown.Value;
        if(gameOverWaitForAll.Value)gameOverVote.minimumTimeBeforeProcessing=0f;
    }

    /// <summary>
    /// In single player with a zero countdown it returns before capturing `vote`, which stays null
    /// as PreGameDisabled left it, so the per-frame UI code stays inactive. Clients capture `vote`
    /// only to read its state; only the server changes the settings.
    /// </summary>
    void PreGameEnabled(On.RoR2.PreGameController.orig_OnEnable orig,PreGameController self)
        {
            orig(self);
            if (RoR2Application.isInSinglePlayer && singleplayerCountdown.Value == 0) return;
            vote = self.GetComponent<VoteController>();
            if (!vote) return;

            if (NetworkServer.active)
            {
                // The timer starts only once every vote is in. Changing and revoking are allowed,
                // so Unready cancels a running countdown. The timeout is required and the minimum
                // processing delay is removed. For example, with a multiplayer countdown of 5, the
                // launch comes 5 seconds after the last player readies.
                vote.timerStartCondition = VoteController.TimerStartCondition.WhileAllVotesReceived;
                int duration = RoR2Application.isInSinglePlayer ? singleplayerCountdown.Value : multiplayerCountdown.Value;
                // The clamp keeps the timeout within 0–60 even if the config value falls outside
                // that range.
                vote.timeoutDuration = Mathf.Clamp(duration, 0, 60);
                vote.canChangeVote = true;
                vote.canRevokeVote = true;
                vote.mustTimeOut = true;
                vote.minimumTimeBeforeProcessing = 0f;
            }
        }

        void PreGameDisabled(On.RoR2.PreGameController.orig_OnDisable orig, PreGameController self)
        {
            // `vote` is cleared only when it belongs to the controller being disabled, so a
            // VoteController from another object is left alone.
            if (vote && vote.gameObject == self.gameObject) vote = null;
            RestoreReadyAppearance();
            DestroyForceReadyButton();
            DestroySoloTimer();
            orig(self);
        }

        /// <summary>
        /// Makes the single ready button a toggle: when the client is already ready it calls
        /// ClientSetUnready instead of readying again. Outside a lobby, or in vanilla single
        /// player, the original runs unchanged.
        /// </summary>
        void ClientSetReadyToggle(On.RoR2.UI.CharacterSelectController.orig_ClientSetReady orig, CharacterSelectController self)
        {
            if (!PreGameController.instance || (RoR2Application.isInSinglePlayer && singleplayerCountdown.Value == 0))
            {
                orig(self); return;
            }
            if (self.IsClientReady()) self.ClientSetUnready();
            else orig(self);
        }

        /// <summary>
        /// Runs after the original Update every frame. In vanilla single player it undoes any
        /// styling and the timer panel. Otherwise it keeps the ready button visible and clickable
        /// and hides the separate unready button, so one button serves both states together with
        /// ClientSetReadyToggle. It then shows the single-player timer or the multiplayer Force
        /// Ready button, destroying whichever one does not apply.
        /// </summary>
        void CharacterSelectUpdate(On.RoR2.UI.CharacterSelectController.orig_Update orig, CharacterSelectController self)
        {
            orig(self);
            if (RoR2Application.isInSinglePlayer && singleplayerCountdown.Value == 0)
            {
                if (styledController) RestoreReadyAppearance();
                if (soloTimerPanel) DestroySoloTimer();
                return;
            }
            if (!PreGameController.instance || !vote || !vote.enabled || !self.readyButton) return;

            // These fixes are reapplied every frame after the original Update has run.
            if (!self.readyButton.gameObject.activeSelf) self.readyButton.gameObject.SetActive(true);
            // The hide is skipped when both fields point at the same object, since hiding it would
            // also hide the ready button.
            if (self.unreadyButton && self.unreadyButton.gameObject != self.readyButton.gameObject && self.unreadyButton.gameObject.activeSelf)
                self.unreadyButton.gameObject.SetActive(false);
            if (!self.readyButton.interactable) self.readyButton.interactable = true;

            bool isReady=self.IsClientReady();
            UpdateReadyAppearance(self,isReady);
            if(RoR2Application.isInSinglePlayer)
            {
                DestroyForceReadyButton();
                UpdateSoloTimer(self,isReady);
            }
            else
            {
                DestroySoloTimer();
                UpdateForceReadyButton(self);
            }
        }

        /// <summary>
        /// Puts back the captured look only if the styled controller and its button still exist.
        /// The tracking fields are always cleared, so the next UpdateReadyAppearance takes a fresh
        /// snapshot and reapplies colours.
        /// </summary>
        void RestoreReadyAppearance()
        {
            if(styledController && styledController.readyButton)
            {
                styledController.readyButton.colors=originalColors;
                if(readyImage){readyImage.sprite=originalSprite;readyImage.color=originalImageColor;}
                if(readyLabel)readyLabel.SetText(originalLabel,true);
            }
            styledController=null;
            lastReadyState=null;
            readyLabel=null;
            readyImage=null;
        }

        /// <summary>
        /// On the first call for a controller it captures the button colours, the image sprite and
        /// colour, and a label: the child text reading READY, or else the first TextMeshPro child.
        /// After that, the label is checked every frame, while colours and sprite change only when
        /// the ready state flips.
        /// </summary>
        void UpdateReadyAppearance(CharacterSelectController self,bool isReady)
        {
            if(styledController!=self)
            {
                RestoreReadyAppearance();
                styledController=self;
                originalColors=self.readyButton.colors;
                readyImage=self.readyButton.targetGraphic as Image;
                if(!readyImage)readyImage=self.readyButton.GetComponent<Image>();
                originalSprite=readyImage?readyImage.sprite:null;
                originalImageColor=readyImage?readyImage.color:Color.white;
                var labels=self.readyButton.GetComponentsInChildren<TextMeshProUGUI>(true);
                readyLabel=null;
                foreach(var candidate in labels)
                {
                    if(candidate&&candidate.text!=null&&candidate.text.Trim().Equals("READY",StringComparison.OrdinalIgnoreCase))
                    {
                        readyLabel=candidate;break;
                    }
                }
                if(!readyLabel&&labels.Length>0)readyLabel=labels[0];
                originalLabel=readyLabel?readyLabel.text:null;
            }
            // True in single player with a zero countdown. In that case a ready state changes
            // neither the label nor the colours.
            bool alwaysUnready=RoR2Application.isInSinglePlayer&&singleplayerCountdown.Value==0;
            // When ready, the label shows the translated "Unready". Otherwise it shows the label
            // text captured in the snapshot.
            string desiredLabel=isReady?GetTranslatedText("Unready"):originalLabel;
            if(readyLabel&&!(alwaysUnready&&isReady)&&readyLabel.text!=desiredLabel)
                readyLabel.SetText(desiredLabel,true);
            // Colour and sprite swaps run once per state change. The label check above runs every
            // frame, so text changed elsewhere is set back.
            if(lastReadyState.HasValue&&lastReadyState.Value==isReady)return;
            lastReadyState=isReady;
            Button button=self.readyButton;
            if(isReady&&!alwaysUnready)
            {
                // When ready, the button borrows the unready button's colours and sprite where
                // available. The image is then tinted red while keeping the original alpha.
                if(self.unreadyButton)button.colors=self.unreadyButton.colors;
                Image unreadyImage=null;
                if(self.unreadyButton){unreadyImage=self.unreadyButton.targetGraphic as Image;if(!unreadyImage)unreadyImage=self.unreadyButton.GetComponent<Image>();}
                if(readyImage)
                {
                    if(unreadyImage&&unreadyImage.sprite)readyImage.sprite=unreadyImage.sprite;
                    readyImage.color=new Color(0.85f,0.22f,0.22f,originalImageColor.a);
                }
            }
            else
            {
                button.colors=originalColors;
                if(readyImage){readyImage.sprite=originalSprite;readyImage.color=originalImageColor;}
                if(readyLabel&&!(alwaysUnready&&isReady))readyLabel.SetText(desiredLabel,true);
            }
        }

        /// <summary>
        /// Destroys the cloned panel and resets every solo field. Resetting lastSoloTimerSecond to
        /// -1 makes a rebuilt panel write its label immediately.
        /// </summary>
        void DestroySoloTimer()
        {
            if(soloTimerPanel)UnityEngine.Object.Destroy(soloTimerPanel);
            soloTimerPanel=null;
            soloTimerLabel=null;
            soloTimerController=null;
            soloVoteIcon=null;
            soloUnreadySprite=null;
            soloReadySprite=null;
            lastSoloTimerSecond=-1;
            soloTimerHasStarted=false;
        }

        /// <summary>
        /// Builds the panel once per controller, or again after it is destroyed, by cloning the
        /// game's VoteInfoPanel at a fixed path and placing the copy just after it. The timer label
        /// is required; the status icon and ready sprite are optional. After that, each frame only
        /// updates the seconds and the icon.
        /// </summary>
        void UpdateSoloTimer(CharacterSelectController controller,bool isReady)
        {
            if(!vote||!vote.enabled||!controller.readyButton||singleplayerCountdown.Value==0){DestroySoloTimer();return;}
            if(soloTimerController!=controller||!soloTimerPanel)
            {
                DestroySoloTimer();
                Transform voteInfoPanel=controller.transform.Find("SafeArea/ReadyPanel/VerticalLayoutGroup/VoteInfoPanel");
                if(!voteInfoPanel){Logger.LogWarning("Single-player timer panel not found.");return;}
                soloTimerPanel=Instantiate(voteInfoPanel.gameObject,voteInfoPanel.parent,false);
                soloTimerPanel.name="BetterReadyUp Native Solo VoteInfoPanel";
                soloTimerPanel.transform.SetSiblingIndex(voteInfoPanel.GetSiblingIndex()+1);
                VoteInfoPanelController panelController=soloTimerPanel.GetComponent<VoteInfoPanelController>();
                // With its controller script disabled, the clone is a static display that only
                // this method updates.
                if(panelController)panelController.enabled=false;
                Transform timerLabel=soloTimerPanel.transform.Find("TimerPanel/TimerLabel");
                soloTimerLabel=timerLabel?timerLabel.GetComponent<TextMeshProUGUI>():null;
                Transform indicatorContainer=soloTimerPanel.transform.Find("IndicatorContainer");
                Transform voteIndicator=soloTimerPanel.transform.Find("Indicator");
                if(indicatorContainer)indicatorContainer.gameObject.SetActive(true);
                if(voteIndicator)voteIndicator.gameObject.SetActive(true);
                if(voteIndicator)
                {
                    foreach(Image image in voteIndicator.GetComponentsInChildren<Image>(true))
                    {
                        if(image.sprite)
                        {
                            soloVoteIcon=image;
                            image.gameObject.SetActive(true);
                            break;
                        }
                    }
                }
                if(soloVoteIcon)
                {
                    soloUnreadySprite=soloVoteIcon.sprite;
                    // The ready sprite is looked up by name among all loaded Sprite assets. If it
                    // is not found, the icon keeps showing the unready sprite.
                    foreach(Sprite sprite in Resources.FindObjectsOfTypeAll<Sprite>())
                    {
                        if(sprite.name=="texPlayerVoteStatus_1")
                        {
                            soloReadySprite=sprite;
                            break;
                        }
                    }
                    if(!soloReadySprite)Logger.LogWarning("Single-player ready icon not found.");
                }
                if(!soloVoteIcon)Logger.LogWarning("Single-player status icon not found.");
                if(!soloTimerLabel)
                {
                    Logger.LogWarning("Single-player timer label not found.");
                    DestroySoloTimer();
                    return;
                }
                // Turns off raycast targets, raycasters and selectables in the clone, so it never
                // takes clicks or focus meant for the lobby.
                foreach(Graphic graphic in soloTimerPanel.GetComponentsInChildren<Graphic>(true))
                    graphic.raycastTarget=false;
                foreach(GraphicRaycaster raycaster in soloTimerPanel.GetComponentsInChildren<GraphicRaycaster>(true))
                    raycaster.enabled=false;
                foreach(Selectable selectable in soloTimerPanel.GetComponentsInChildren<Selectable>(true))
                    selectable.enabled=false;
                soloTimerPanel.SetActive(true);
                soloTimerController=controller;
            }
            if(!soloTimerPanel.activeSelf)soloTimerPanel.SetActive(true);
            if(!isReady)soloTimerHasStarted=false;
            if(isReady&&vote.timerIsActive)soloTimerHasStarted=true;
            int secondsRemaining;
            // Worked cases with a 5 s timeout: not ready shows 0:05, and ready before the timer
            // starts also shows 0:05. A running timer of 2.4 gives CeilToInt(2.35) = 3, shown as
            // 0:03, and 2.03 gives CeilToInt(1.98) = 2. Ready after the timer has started and
            // stopped shows 0:00.
            if(!isReady)
                secondsRemaining=Mathf.CeilToInt(vote.timeoutDuration);
            else if(!vote.timerIsActive&&soloTimerHasStarted)
                secondsRemaining=0;
            else if(vote.timerIsActive)
                secondsRemaining=Mathf.Max(0,Mathf.CeilToInt(vote.timer-0.05f));
            else
                secondsRemaining=Mathf.CeilToInt(vote.timeoutDuration);
            // The text is rewritten only when the whole-second value changes.
            if(secondsRemaining!=lastSoloTimerSecond)
            {
                lastSoloTimerSecond=secondsRemaining;
                // Formats as "0:" plus two digits, so 5 becomes "0:05" and 60 becomes "0:60".
                soloTimerLabel.SetText("0:"+secondsRemaining.ToString("00"),true);
            }
            if(soloVoteIcon)
            {
                // The icon colour is reset to white every frame, and the ready sprite is used only
                // if it was found.
                soloVoteIcon.sprite=isReady&&soloReadySprite?soloReadySprite:soloUnreadySprite;
                soloVoteIcon.color=Color.white;
            }
        }

        /// <summary>
        /// Server only, and used as the Force Ready button's click listener. For each vote slot
        /// whose user object exists but has not voted, it submits choice 0 for that NetworkUser.
        /// Slots that already hold a vote are left untouched.
        /// </summary>
        void ForceEveryoneReady()
        {
            if (!NetworkServer.active || !vote || !vote.enabled) return;
            for (int i = 0; i < vote.GetVoteCount(); i++)
            {
                UserVote userVote = vote.GetVote(i);
                if (userVote.networkUserObject && !userVote.receivedVote)
                {
                    NetworkUser user = userVote.networkUserObject.GetComponent<NetworkUser>();
                    if (user) vote.ReceiveUserVote(user, 0);
                }
            }
        }

        /// <summary>
        /// Clears all force-ready references, so the next UpdateForceReadyButton call builds a
        /// fresh clone.
        /// </summary>
        void DestroyForceReadyButton()
        {
            if (forceReadyButton) UnityEngine.Object.Destroy(forceReadyButton.gameObject);
            forceReadyButton = null; forceReadyRect = null; forceReadyCanvasRect = null; forceReadyController = null; forceReadyLabel = null;
        }

        /// <summary>
        /// Returns the first TextMeshPro child whose trimmed text equals the label, ignoring case.
        /// Text that is null never matches.
        /// </summary>
        static TextMeshProUGUI FindButtonLabel(Button button, string label)
        {
            foreach (TextMeshProUGUI candidate in button.GetComponentsInChildren<TextMeshProUGUI>(true))
                if (candidate && string.Equals(candidate.text?.Trim(), label, StringComparison.OrdinalIgnoreCase)) return candidate;
            return null;
        }

        /// <summary>
        /// Only for a multiplayer server with a rendered UI, since batch mode is excluded. The
        /// button is made by cloning an active Back button, so it matches the game's styling. After
        /// that, it is repositioned under the ready button every frame.
        /// </summary>
        void UpdateForceReadyButton(CharacterSelectController controller)
        {
            if (!NetworkServer.active || Application.isBatchMode || !vote || !vote.enabled || RoR2Application.isInSinglePlayer)
            {
                DestroyForceReadyButton();
                return;
            }

            if (forceReadyController != controller || !forceReadyButton)
            {
                DestroyForceReadyButton();
                Canvas canvas = controller.readyButton.GetComponentInParent<Canvas>();
                if (!canvas) return;
                canvas = canvas.rootCanvas;
                forceReadyCanvasRect = canvas.transform as RectTransform;
                if (!forceReadyCanvasRect) return;
                Button back = null;
                // Scans every loaded Button and takes the first active one inside a canvas, other
                // than the ready button, that looks like Back. A match can come from its name, a
                // "Back" label, or a language token equal to BACK, ending in _BACK or starting
                // with BACK_. If none matches, no button is made this frame and the search runs
                // again next frame.
                foreach (Button candidate in Resources.FindObjectsOfTypeAll<Button>())
                {
                    if (!candidate || !candidate.gameObject.activeInHierarchy || candidate == controller.readyButton || !candidate.GetComponentInParent<Canvas>()) continue;
                    bool isBack = candidate.name.IndexOf("Back", StringComparison.OrdinalIgnoreCase) >= 0 || FindButtonLabel(candidate, "Back");
                    if (!isBack)
                    {
                        foreach (LanguageTextMeshController text in candidate.GetComponentsInChildren<LanguageTextMeshController>(true))
                        {
                            string token = text ? text.token : null;
                            if (!string.IsNullOrEmpty(token) && (token.Equals("BACK", StringComparison.OrdinalIgnoreCase) || token.EndsWith("_BACK", StringComparison.OrdinalIgnoreCase) || token.StartsWith("BACK_", StringComparison.OrdinalIgnoreCase)))
                            {
                                isBack = true;
                                break;
                            }
                        }
                    }
                    if (isBack)
                    {
                        back = candidate;
                        break;
                    }
                }
                if (!back) return;

                var clone = UnityEngine.Object.Instantiate(back.gameObject, forceReadyCanvasRect, false);
                clone.name = "BetterReadyUp Force Ready (ALL)";
                forceReadyButton = clone.GetComponent<Button>();
                forceReadyRect = clone.transform as RectTransform;
                forceReadyController = controller;
                if (!forceReadyButton || !forceReadyRect)
                {
                    UnityEngine.Object.Destroy(clone);
                    DestroyForceReadyButton();
                    return;
                }
                // Assigning a new event drops the listeners copied from the Back button, so
                // clicking only forces ready.
                forceReadyButton.onClick = new Button.ButtonClickedEvent();
                forceReadyButton.onClick.AddListener(ForceEveryoneReady);
                forceReadyButton.interactable = true;
                forceReadyButton.navigation = new Navigation { mode = Navigation.Mode.None };
                forceReadyLabel = forceReadyButton.GetComponentInChildren<TextMeshProUGUI>(true);
                if (!forceReadyLabel)
                {
                    TextMeshProUGUI[] labels=clone.GetComponentsInChildren<TextMeshProUGUI>(true);
                    if(labels.Length>0)forceReadyLabel=labels[0];
                }
                // The cloned language components are removed so they cannot overwrite the label
                // from the Back token.
                foreach (LanguageTextMeshController language in clone.GetComponentsInChildren<LanguageTextMeshController>(true))
                    UnityEngine.Object.Destroy(language);
                if (forceReadyLabel)forceReadyLabel.SetText(GetTranslatedText("ForceReady"),true);
                // Centred anchors and pivot make the anchoredPosition and sizes set below refer to
                // the button's centre.
                forceReadyRect.anchorMin = forceReadyRect.anchorMax = new Vector2(0.5f, 0.5f);
                forceReadyRect.pivot = new Vector2(0.5f, 0.5f);
                forceReadyRect.localScale = Vector3.one;
                forceReadyRect.localRotation = Quaternion.identity;
                clone.SetActive(true);
                forceReadyRect.SetAsLastSibling();
            }
            if (!forceReadyRect || !forceReadyCanvasRect || !controller.readyButton) return;
            string desiredForceReadyLabel=GetTranslatedText("ForceReady");
            if(forceReadyLabel&&forceReadyLabel.text!=desiredForceReadyLabel)forceReadyLabel.SetText(desiredForceReadyLabel,true);
            RectTransform readyRect = controller.readyButton.transform as RectTransform;
            if (!readyRect) return;
            // GetWorldCorners returns bottom-left, top-left, top-right and bottom-right. The new
            // centre sits 1.21 ready-button heights below the ready button's bottom edge, with the
            // same width and 0.72 of its height. For example, a 200x50 ready button gives a 200x36
            // button centred 60.5 units below its bottom edge. Abs keeps the sizes positive if an
            // axis is flipped.
            Vector3[] corners=new Vector3[4];
            readyRect.GetWorldCorners(corners);
            Vector3 bottomCenter=(corners[0]+corners[3])*0.5f;
            Vector3 up=corners[1]-corners[0];
            Vector3 right=corners[3]-corners[0];
            Vector3 worldCenter=bottomCenter-up*1.21f;
            Vector3 localCenter=forceReadyCanvasRect.InverseTransformPoint(worldCenter);
            Vector3 localRight=forceReadyCanvasRect.InverseTransformVector(right);
            Vector3 localUp=forceReadyCanvasRect.InverseTransformVector(up);
            forceReadyRect.anchoredPosition = new Vector2(localCenter.x, localCenter.y);
            forceReadyRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Abs(localRight.x));
            forceReadyRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Abs(localUp.y)*0.72f);
        }
    }
}
