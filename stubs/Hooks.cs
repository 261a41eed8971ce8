// Stand-in for the hooks that MonoMod's HookGen generates for the game (On.Celeste.*, IL.Celeste.*).
// An On. hook added with += really wraps the stand-in game's method: calling the method runs the hooks,
// the last added outermost, each orig calling the next and the innermost the method's own body. The IL.
// hook runs its manipulators over the real IL of the stand-in's DeathEffect.Draw (read with Mono.Cecil)
// and runs the manipulated copy each time that method is called.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.Xna.Framework;
using Mono.Cecil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;

namespace MonoMod.RuntimeDetour {
    /// <summary>The hooks added to each hooked method, keyed by its orig delegate type (or its IL. class).</summary>
    public static class HookRegistry {
        private static readonly Dictionary<Type, List<Delegate>> hooks = new Dictionary<Type, List<Delegate>>();

        internal static List<Delegate> Of(Type key) => hooks.TryGetValue(key, out List<Delegate> list) ? list : hooks[key] = new List<Delegate>();
        internal static void Add(Type key, Delegate hook) => Of(key).Add(hook);
        internal static void Remove(Type key, Delegate hook) => Of(key).Remove(hook);

        public static int Count(Type key) => Of(key).Count;
        public static int Total => hooks.Values.Sum(list => list.Count);

        /// <summary>Wraps the method's own body in every hook added for it, the last added outermost.</summary>
        internal static T Chain<T>(T body) where T : Delegate {
            foreach (Delegate hook in Of(typeof(T)).ToArray()) {
                ParameterExpression[] args = typeof(T).GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
                body = Expression.Lambda<T>(Expression.Invoke(Expression.Constant(hook), args.Prepend<Expression>(Expression.Constant(body))), args).Compile(true);
            }
            return body;
        }
    }
}

namespace On.Celeste {
    public static class LevelLoader {
        public delegate void orig_ctor(global::Celeste.LevelLoader self, global::Celeste.Session session, Vector2? startPosition);
        public delegate void hook_ctor(orig_ctor orig, global::Celeste.LevelLoader self, global::Celeste.Session session, Vector2? startPosition);
        public static event hook_ctor ctor { add => HookRegistry.Add(typeof(orig_ctor), value); remove => HookRegistry.Remove(typeof(orig_ctor), value); }
    }

    public static class Player {
        public delegate void orig_Render(global::Celeste.Player self);
        public delegate void hook_Render(orig_Render orig, global::Celeste.Player self);
        public static event hook_Render Render { add => HookRegistry.Add(typeof(orig_Render), value); remove => HookRegistry.Remove(typeof(orig_Render), value); }

        public delegate void orig_UpdateHair(global::Celeste.Player self, bool applyGravity);
        public delegate void hook_UpdateHair(orig_UpdateHair orig, global::Celeste.Player self, bool applyGravity);
        public static event hook_UpdateHair UpdateHair { add => HookRegistry.Add(typeof(orig_UpdateHair), value); remove => HookRegistry.Remove(typeof(orig_UpdateHair), value); }

        public delegate Color orig_GetCurrentTrailColor(global::Celeste.Player self);
        public delegate Color hook_GetCurrentTrailColor(orig_GetCurrentTrailColor orig, global::Celeste.Player self);
        public static event hook_GetCurrentTrailColor GetCurrentTrailColor { add => HookRegistry.Add(typeof(orig_GetCurrentTrailColor), value); remove => HookRegistry.Remove(typeof(orig_GetCurrentTrailColor), value); }

        public delegate int orig_DashUpdate(global::Celeste.Player self);
        public delegate int hook_DashUpdate(orig_DashUpdate orig, global::Celeste.Player self);
        public static event hook_DashUpdate DashUpdate { add => HookRegistry.Add(typeof(orig_DashUpdate), value); remove => HookRegistry.Remove(typeof(orig_DashUpdate), value); }
    }

    public static class PlayerSprite {
        public delegate void orig_Render(global::Celeste.PlayerSprite self);
        public delegate void hook_Render(orig_Render orig, global::Celeste.PlayerSprite self);
        public static event hook_Render Render { add => HookRegistry.Add(typeof(orig_Render), value); remove => HookRegistry.Remove(typeof(orig_Render), value); }
    }

    public static class PlayerDeadBody {
        public delegate void orig_Render(global::Celeste.PlayerDeadBody self);
        public delegate void hook_Render(orig_Render orig, global::Celeste.PlayerDeadBody self);
        public static event hook_Render Render { add => HookRegistry.Add(typeof(orig_Render), value); remove => HookRegistry.Remove(typeof(orig_Render), value); }
    }

    public static class Payphone {
        public delegate void orig_ctor(global::Celeste.Payphone self, Vector2 pos);
        public delegate void hook_ctor(orig_ctor orig, global::Celeste.Payphone self, Vector2 pos);
        public static event hook_ctor ctor { add => HookRegistry.Add(typeof(orig_ctor), value); remove => HookRegistry.Remove(typeof(orig_ctor), value); }
    }

    public static class Lookout {
        public delegate void orig_ctor(global::Celeste.Lookout self, global::Celeste.EntityData data, Vector2 offset);
        public delegate void hook_ctor(orig_ctor orig, global::Celeste.Lookout self, global::Celeste.EntityData data, Vector2 offset);
        public static event hook_ctor ctor { add => HookRegistry.Add(typeof(orig_ctor), value); remove => HookRegistry.Remove(typeof(orig_ctor), value); }
    }
}

namespace IL.Celeste {
    public static class DeathEffect {
        private static Action<Vector2, Color, float> manipulated;
        [ThreadStatic] private static bool running;

        public static event ILContext.Manipulator Draw {
            add { HookRegistry.Add(typeof(DeathEffect), value); Apply(); }
            remove { HookRegistry.Remove(typeof(DeathEffect), value); Apply(); }
        }

        /// <summary>Runs every manipulator, in the order added, over a fresh read of the method's IL.</summary>
        private static void Apply() {
            MethodInfo draw = typeof(global::Celeste.DeathEffect).GetMethod("Draw");
            manipulated = null;
            if (HookRegistry.Count(typeof(DeathEffect)) == 0)
                return;
            using AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(draw.Module.FullyQualifiedName);
            ILContext context = new ILContext(assembly.MainModule.GetType(draw.DeclaringType.FullName).Methods.Single(m => m.Name == draw.Name));
            foreach (ILContext.Manipulator manipulator in HookRegistry.Of(typeof(DeathEffect)))
                manipulator(context);
            manipulated = context.Compile<Action<Vector2, Color, float>>(draw);
        }

        /// <summary>Called on entry to DeathEffect.Draw: runs the manipulated copy instead, unless it is that copy calling.</summary>
        internal static bool Detour(Vector2 position, Color color, float ease) {
            if (manipulated == null || running)
                return false;
            running = true;
            try {
                manipulated(position, color, ease);
            } finally {
                running = false;
            }
            return true;
        }
    }
}
