// Stand-in for the game's MonoMod hooks (the generated On.* namespaces): each event wraps one game
// method. A hook added gets the original, or the hook added before it, as orig; removing it unhooks it.
using System;
using System.Collections.Generic;

namespace On.RoR2
{
    internal sealed class HookList<THook, TOrig>
    {
        readonly List<THook> hooks = new List<THook>();
        readonly Func<THook, TOrig, TOrig> bind;

        public HookList(Func<THook, TOrig, TOrig> bind) => this.bind = bind;

        public void Add(THook hook) => hooks.Add(hook);
        public void Remove(THook hook) => hooks.Remove(hook);

        /// <summary>
        /// In this stub a hook runs only where one of the stub's game methods calls Wrap, which
        /// builds the chain afresh on each call; MonoMod's hook events instead detour the game
        /// method itself when a hook is added.
        /// </summary>
        public TOrig Wrap(TOrig orig)
        {
            foreach (THook hook in hooks.ToArray()) orig = bind(hook, orig);
            return orig;
        }
    }

    public static class PreGameController
    {
        public delegate void orig_OnEnable(global::RoR2.PreGameController self);
        public delegate void hook_OnEnable(orig_OnEnable orig, global::RoR2.PreGameController self);
        public delegate void orig_OnDisable(global::RoR2.PreGameController self);
        public delegate void hook_OnDisable(orig_OnDisable orig, global::RoR2.PreGameController self);

        internal static readonly HookList<hook_OnEnable, orig_OnEnable> onEnable = new HookList<hook_OnEnable, orig_OnEnable>((hook, orig) => self => hook(orig, self));
        internal static readonly HookList<hook_OnDisable, orig_OnDisable> onDisable = new HookList<hook_OnDisable, orig_OnDisable>((hook, orig) => self => hook(orig, self));

        public static event hook_OnEnable OnEnable { add => onEnable.Add(value); remove => onEnable.Remove(value); }
        public static event hook_OnDisable OnDisable { add => onDisable.Add(value); remove => onDisable.Remove(value); }
    }

    public static class GameOverController
    {
        public delegate void orig_OnEnable(global::RoR2.GameOverController self);
        public delegate void hook_OnEnable(orig_OnEnable orig, global::RoR2.GameOverController self);

        internal static readonly HookList<hook_OnEnable, orig_OnEnable> onEnable = new HookList<hook_OnEnable, orig_OnEnable>((hook, orig) => self => hook(orig, self));

        public static event hook_OnEnable OnEnable { add => onEnable.Add(value); remove => onEnable.Remove(value); }
    }
}

namespace On.RoR2.UI
{
    public static class CharacterSelectController
    {
        public delegate void orig_ClientSetReady(global::RoR2.UI.CharacterSelectController self);
        public delegate void hook_ClientSetReady(orig_ClientSetReady orig, global::RoR2.UI.CharacterSelectController self);
        public delegate void orig_Update(global::RoR2.UI.CharacterSelectController self);
        public delegate void hook_Update(orig_Update orig, global::RoR2.UI.CharacterSelectController self);

        internal static readonly HookList<hook_ClientSetReady, orig_ClientSetReady> clientSetReady = new HookList<hook_ClientSetReady, orig_ClientSetReady>((hook, orig) => self => hook(orig, self));
        internal static readonly HookList<hook_Update, orig_Update> update = new HookList<hook_Update, orig_Update>((hook, orig) => self => hook(orig, self));

        public static event hook_ClientSetReady ClientSetReady { add => clientSetReady.Add(value); remove => clientSetReady.Remove(value); }
        public static event hook_Update Update { add => update.Add(value); remove => update.Remove(value); }
    }
}
