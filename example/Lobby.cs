// Plays the host for the plugin: loads it as BepInEx does, and builds and runs the lobby and the
// game-over screen as the game would.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BetterReadyUp.Example
{
    public sealed class Lobby : IDisposable
    {
        public const float FrameSeconds = 0.1f;
        readonly HashSet<GameObject> made = new HashSet<GameObject>();
        readonly GameObject canvas, pluginObject;
        readonly Transform voteBoard;
        public readonly CharacterSelectController controller;
        public readonly NetworkUser[] players;
        public readonly BetterReadyUpPlugin plugin;
        public VoteController preGameVote, gameOverVote;

        public Lobby(int playerCount, bool solo, bool riskOfOptions)
        {
            // As the game: this machine hosts, in the game's starting language.
            NetworkServer.active = true;
            RoR2Application.isInSinglePlayer = solo;
            Language.currentLanguageName = "en";
            canvas = Make("Canvas", null, typeof(RectTransform), typeof(Canvas));
            canvas.transform.localScale = new Vector3(2, 2, 1);
            controller = Make("CharacterSelectController", canvas.transform, typeof(RectTransform)).AddComponent<CharacterSelectController>();
            controller.readyButton = MakeButton("ReadyButton", controller.transform, "READY", "texReadyButton", new Vector2(600, -400), new Vector2(300, 80));
            controller.unreadyButton = MakeButton("UnreadyButton", controller.transform, "UNREADY", "texUnreadyButton", new Vector2(600, -400), new Vector2(300, 80));
            controller.unreadyButton.colors = new ColorBlock { normalColor = new Color(1, 0.4f, 0.4f, 1) };
            controller.unreadyButton.targetGraphic.color = new Color(1, 0.6f, 0.6f, 0.9f);
            controller.unreadyButton.gameObject.SetActive(false);
            controller.readyButton.onClick.AddListener(controller.ClientSetReady);
            controller.unreadyButton.onClick.AddListener(controller.ClientSetUnready);

            // The game's own vote board, which the plugin copies for its single-player board.
            Transform parent = controller.transform;
            foreach (string part in "SafeArea/ReadyPanel/VerticalLayoutGroup".Split('/'))
                parent = Make(part, parent, typeof(RectTransform)).transform;
            voteBoard = parent;
            GameObject panel = Make("VoteInfoPanel", voteBoard, typeof(RectTransform), typeof(VoteInfoPanelController));
            Make("TimerLabel", Make("TimerPanel", panel.transform, typeof(RectTransform)).transform, typeof(RectTransform), typeof(TextMeshProUGUI));
            Make("IndicatorContainer", panel.transform, typeof(RectTransform));
            Make("Indicator", panel.transform, typeof(RectTransform), typeof(Image)).GetComponent<Image>().sprite = MakeSprite("texPlayerVoteStatus_0");
            MakeSprite("texPlayerVoteStatus_1");

            Button back = MakeButton("BackButton", canvas.transform, "BACK", "texBackButton", new Vector2(-800, -450), new Vector2(200, 60));
            back.GetComponentInChildren<TextMeshProUGUI>(true).gameObject.AddComponent<LanguageTextMeshController>().token = "BACK";

            players = Enumerable.Range(1, playerCount).Select(i => Make("p" + i, null, typeof(NetworkUser)).GetComponent<NetworkUser>()).ToArray();
            players[0].isLocalPlayer = true;

            // As BepInEx: the plugins are listed, then each is added to a GameObject.
            if (riskOfOptions) Chainloader.PluginInfos["com.rune580.riskofoptions"] = new PluginInfo();
            else Chainloader.PluginInfos.Remove("com.rune580.riskofoptions");
            pluginObject = Make("BepInEx_Manager", null);
            plugin = pluginObject.AddComponent<BetterReadyUpPlugin>();
        }

        public VoteController openVote => gameOverVote ? gameOverVote : preGameVote;

        // The buttons and boards on the screen that the host did not make.
        public Button forceReadyButton => canvas.GetComponentsInChildren<Button>(true).FirstOrDefault(button => !made.Contains(button.gameObject));
        public GameObject soloBoard => voteBoard.GetComponentsInChildren<VoteInfoPanelController>(true).Select(panel => panel.gameObject).FirstOrDefault(board => !made.Contains(board));

        public NetworkUser Player(string name) => players.FirstOrDefault(player => player.name == name);

        // The game's plain settings: the run starts as soon as everyone is ready.
        public void OpenLobby()
        {
            GameObject preGame = Make("PreGameController", null);
            preGameVote = AddVote(preGame, VoteController.TimerStartCondition.WhileAllVotesReceived, 0);
            preGame.AddComponent<PreGameController>();
        }

        public void CloseLobby()
        {
            if (preGameVote) Object.Destroy(preGameVote.gameObject);
            preGameVote = null;
        }

        // The run ends: the game-over screen opens with its return vote for all players.
        public void GameOver()
        {
            CloseLobby();
            GameObject gameOver = Make("GameOverController", null);
            gameOverVote = AddVote(gameOver, VoteController.TimerStartCondition.WhileAnyVoteReceived, 30);
            gameOver.AddComponent<GameOverController>();
        }

        VoteController AddVote(GameObject owner, VoteController.TimerStartCondition condition, float timeout)
        {
            var vote = owner.AddComponent<VoteController>();
            vote.timerStartCondition = condition;
            vote.timeoutDuration = timeout;
            foreach (NetworkUser player in players) vote.AddUser(player);
            return vote;
        }

        // A frame: the open vote's timer, then the character select screen's Update.
        public void Frame(float deltaTime)
        {
            VoteController vote = openVote;
            if (vote) vote.Tick(deltaTime);
            if (preGameVote) controller.Update();
        }

        // Time passes in frames; no time at all is still one frame, so that the screen shows what a
        // click did. A decided vote closes the lobby, or takes the players back to it.
        public void Wait(float seconds)
        {
            int frames = (int)Math.Round(seconds / FrameSeconds);
            for (int i = 0; i < Math.Max(1, frames); i++)
            {
                Frame(frames == 0 ? 0 : FrameSeconds);
                if (preGameVote && preGameVote.decided)
                {
                    Console.WriteLine("The run starts; the lobby closes.");
                    CloseLobby();
                }
                else if (gameOverVote && gameOverVote.decided)
                {
                    Console.WriteLine("The players return to the lobby.");
                    Object.Destroy(gameOverVote.gameObject);
                    gameOverVote = null;
                    OpenLobby();
                }
            }
        }

        // The lobby closes and the plugin is unloaded; returns the names of the objects that the
        // plugin had added and that are still alive. Then everything goes.
        public string[] Quit()
        {
            CloseLobby();
            if (gameOverVote) Object.Destroy(gameOverVote.gameObject);
            Object.Destroy(pluginObject);
            string[] left = Resources.FindObjectsOfTypeAll<GameObject>().Where(obj => !made.Contains(obj)).Select(obj => obj.name).ToArray();
            foreach (GameObject obj in Resources.FindObjectsOfTypeAll<GameObject>()) Object.Destroy(obj);
            foreach (Object obj in Resources.FindObjectsOfTypeAll<Object>()) Object.Destroy(obj);
            return left;
        }

        public void Dispose() => Quit();

        GameObject Make(string name, Transform parent, params Type[] components)
        {
            var obj = new GameObject(name, components);
            if (parent) obj.transform.SetParent(parent, false);
            made.Add(obj);
            return obj;
        }

        Button MakeButton(string name, Transform parent, string label, string sprite, Vector2 position, Vector2 size)
        {
            GameObject obj = Make(name, parent, typeof(RectTransform), typeof(Image), typeof(Button));
            var rect = (RectTransform)obj.transform;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            var button = obj.GetComponent<Button>();
            button.colors = new ColorBlock { normalColor = Color.white };
            button.targetGraphic = obj.GetComponent<Image>();
            obj.GetComponent<Image>().sprite = MakeSprite(sprite);
            Make("Label", obj.transform, typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>().text = label;
            return button;
        }

        static Sprite MakeSprite(string name)
        {
            Sprite sprite = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100);
            sprite.name = name;
            return sprite;
        }
    }
}
