// Stand-in for the game's own classes (RoR2 and RoR2.UI) that the plugin touches: the lobby's
// pre-game vote, the game-over vote and the character select screen's READY and Unready buttons.
// What the game does over the network is done here on one machine; the host sets the statics.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2
{
    public static class RoR2Application
    {
        public static bool isInSinglePlayer;
    }

    public static class Language
    {
        public static string currentLanguageName = "en";
    }

    public class NetworkUser : MonoBehaviour
    {
        public bool isLocalPlayer;
    }

    public struct UserVote
    {
        public GameObject networkUserObject;
        public bool receivedVote;
        public int voteChoiceIndex;
    }

    public class VoteController : MonoBehaviour
    {
        public enum TimerStartCondition { WhileAnyVoteReceived, WhileAllVotesReceived }

        public TimerStartCondition timerStartCondition;
        public float timeoutDuration;
        public float minimumTimeBeforeProcessing;
        public bool canChangeVote;
        public bool canRevokeVote;
        public bool mustTimeOut;
        readonly List<UserVote> votes = new List<UserVote>();
        double age, timerRunFor;

        public bool timerIsActive { get; private set; }
        // Counts down from timeoutDuration while the start condition holds; set back when it stops.
        public float timer => (float)Math.Max(0, timeoutDuration - timerRunFor);
        // Set once the active timer reaches 0, or, unless mustTimeOut, once every vote is in.
        public bool decided { get; private set; }

        // The host puts each player in the vote.
        public void AddUser(NetworkUser user) => votes.Add(new UserVote { networkUserObject = user.gameObject, voteChoiceIndex = -1 });

        public int GetVoteCount() => votes.Count;
        public UserVote GetVote(int i) => votes[i];

        // A choice below 0 revokes the vote where canRevokeVote allows it; a second vote counts only
        // where canChangeVote allows it.
        public void ReceiveUserVote(NetworkUser networkUser, int voteChoiceIndex)
        {
            int i = votes.FindIndex(vote => vote.networkUserObject == networkUser.gameObject);
            if (i < 0 || (voteChoiceIndex < 0 ? !canRevokeVote : votes[i].receivedVote && !canChangeVote)) return;
            votes[i] = new UserVote { networkUserObject = votes[i].networkUserObject, receivedVote = voteChoiceIndex >= 0, voteChoiceIndex = voteChoiceIndex };
        }

        // The host lets time pass.
        public void Tick(float deltaTime)
        {
            if (decided || !enabled) return;
            age += deltaTime;
            int received = votes.Count(vote => vote.receivedVote);
            bool all = received > 0 && received == votes.Count;
            timerIsActive = timerStartCondition == TimerStartCondition.WhileAllVotesReceived ? all : received > 0;
            timerRunFor = timerIsActive ? timerRunFor + deltaTime : 0;
            if (timerIsActive && (timer <= 0 || all && !mustTimeOut) && age >= minimumTimeBeforeProcessing) decided = true;
        }
    }

    public class PreGameController : MonoBehaviour
    {
        public static PreGameController instance { get; private set; }

        void OnEnable() => On.RoR2.PreGameController.onEnable.Wrap(self => instance = self)(this);

        void OnDisable() => On.RoR2.PreGameController.onDisable.Wrap(self => { if (instance == self) instance = null; })(this);
    }

    public class GameOverController : MonoBehaviour
    {
        void OnEnable() => On.RoR2.GameOverController.onEnable.Wrap(self => { })(this);
    }
}

namespace RoR2.UI
{
    public class VoteInfoPanelController : MonoBehaviour { }

    public class LanguageTextMeshController : MonoBehaviour
    {
        public string token;
    }

    public class CharacterSelectController : MonoBehaviour
    {
        public Button readyButton;
        public Button unreadyButton;

        static VoteController PreGameVote => PreGameController.instance ? PreGameController.instance.GetComponent<VoteController>() : null;
        static NetworkUser LocalUser => Resources.FindObjectsOfTypeAll<NetworkUser>().FirstOrDefault(user => user.isLocalPlayer);

        // Gives the local player's vote to the pre-game vote.
        public void ClientSetReady() => On.RoR2.UI.CharacterSelectController.clientSetReady.Wrap(self => self.SendVote(0))(this);

        public void ClientSetUnready() => SendVote(-1);

        public bool IsClientReady()
        {
            VoteController vote = PreGameVote;
            NetworkUser user = LocalUser;
            for (int i = 0; vote && user && i < vote.GetVoteCount(); i++)
                if (vote.GetVote(i).networkUserObject == user.gameObject) return vote.GetVote(i).receivedVote;
            return false;
        }

        // The game's own part: READY shows while not ready, the Unready button while ready.
        public void Update() => On.RoR2.UI.CharacterSelectController.update.Wrap(self =>
        {
            bool ready = self.IsClientReady();
            self.readyButton.gameObject.SetActive(!ready);
            self.unreadyButton.gameObject.SetActive(ready);
        })(this);

        void SendVote(int choice)
        {
            VoteController vote = PreGameVote;
            NetworkUser user = LocalUser;
            if (vote && user) vote.ReceiveUserVote(user, choice);
        }
    }
}
