// Stand-in for MonoMod (not served by NuGet here): DynamicData, DetourContext, and the IL editing API
// (ILContext, ILCursor, MatchLdstr) over Mono.Cecil, with the manipulated IL compiled back into a
// runnable method.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using SRE = System.Reflection.Emit;

namespace MonoMod.Utils {
    /// <summary>Reads and writes an object's members of any visibility by name, and keeps values beside it for names it lacks.</summary>
    public class DynamicData {
        private static readonly ConditionalWeakTable<object, Dictionary<string, object>> stored = new ConditionalWeakTable<object, Dictionary<string, object>>();
        private readonly object target;

        public DynamicData(object obj) {
            target = obj;
        }

        public static DynamicData For(object obj) => new DynamicData(obj);

        private MemberInfo Member(string name) {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type type = target.GetType(); type != null; type = type.BaseType)
                if (((MemberInfo)type.GetField(name, flags) ?? type.GetProperty(name, flags)) is MemberInfo member)
                    return member;
            return null;
        }

        public bool TryGet<T>(string name, out T value) {
            object found = null;
            bool has = true;
            switch (Member(name)) {
                case FieldInfo field: found = field.GetValue(target); break;
                case PropertyInfo property: found = property.GetValue(target); break;
                default: has = stored.TryGetValue(target, out Dictionary<string, object> values) && values.TryGetValue(name, out found); break;
            }
            value = has ? (T)found : default;
            return has;
        }

        public T Get<T>(string name) => TryGet(name, out T value) ? value : default;

        public void Set(string name, object value) {
            switch (Member(name)) {
                case FieldInfo field: field.SetValue(target, value); break;
                case PropertyInfo property: property.SetValue(target, value); break;
                default: stored.GetOrCreateValue(target)[name] = value; break;
            }
        }
    }
}

namespace MonoMod.RuntimeDetour {
    /// <summary>Scopes the hooks added inside it; its After list is kept, and nothing here orders by it.</summary>
    public class DetourContext : IDisposable {
        public string ID;
        public List<string> After = new List<string>();

        public DetourContext(string id) {
            ID = id;
        }

        /// <summary>
        /// Disposing does nothing in this stub, while in MonoMod it ends the context's scope, so
        /// hooks added afterwards no longer take its ID or ordering.
        /// </summary>
        public void Dispose() { }
    }
}

namespace MonoMod.Cil {
    public enum MoveType { Before, AfterLabel, After }

    public class ILContext {
        public delegate void Manipulator(ILContext il);

        private static readonly Dictionary<string, SRE.OpCode> opCodes = typeof(SRE.OpCodes).GetFields()
            .Select(field => (SRE.OpCode)field.GetValue(null)).ToDictionary(op => op.Name);

        public MethodDefinition Method;
        public ILProcessor IL;
        public Collection<Instruction> Instrs => Method.Body.Instructions;
        public ModuleDefinition Module => Method.Module;
        /// <summary>The methods that EmitDelegate called, by the reference it emitted.</summary>
        internal readonly Dictionary<MethodReference, MethodBase> Emitted = new Dictionary<MethodReference, MethodBase>();

        public ILContext(MethodDefinition method) {
            Method = method;
            IL = method.Body.GetILProcessor();
        }

        /// <summary>Emits the (manipulated) IL into a new method with the original's signature and locals.</summary>
        internal T Compile<T>(MethodInfo original) where T : Delegate {
            // The manipulated IL becomes a separate DynamicMethod run through the detour in
            // IL.Celeste.DeathEffect, whereas MonoMod's IL hooks rewrite the hooked method itself,
            // so every caller runs the new body.
            SRE.DynamicMethod method = new SRE.DynamicMethod(original.Name, original.ReturnType,
                original.GetParameters().Select(p => p.ParameterType).ToArray(), original.DeclaringType, true);
            SRE.ILGenerator il = method.GetILGenerator();
            SRE.LocalBuilder[] locals = original.GetMethodBody().LocalVariables.Select(local => il.DeclareLocal(local.LocalType)).ToArray();
            Dictionary<Instruction, SRE.Label> labels = Instrs.ToDictionary(instr => instr, instr => il.DefineLabel());
            Module module = original.Module;
            foreach (Instruction instr in Instrs) {
                il.MarkLabel(labels[instr]);
                // short forms are emitted long, since emitted code may have moved a branch target out of reach
                string name = instr.OpCode.Name;
                SRE.OpCode op = opCodes[name.EndsWith(".s") ? name[..^2] : name];
                switch (instr.Operand) {
                    case null: il.Emit(op); break;
                    case Instruction target: il.Emit(op, labels[target]); break;
                    case Instruction[] targets: il.Emit(op, targets.Select(target => labels[target]).ToArray()); break;
                    case VariableDefinition variable: il.Emit(op, locals[variable.Index]); break;
                    case ParameterDefinition parameter: il.Emit(op, (short)parameter.Sequence); break;
                    case sbyte value: il.Emit(op, (int)value); break;
                    case int value: il.Emit(op, value); break;
                    case long value: il.Emit(op, value); break;
                    case float value: il.Emit(op, value); break;
                    case double value: il.Emit(op, value); break;
                    case string value: il.Emit(op, value); break;
                    case FieldReference field: il.Emit(op, module.ResolveField(field.MetadataToken.ToInt32())); break;
                    case TypeReference type: il.Emit(op, module.ResolveType(type.MetadataToken.ToInt32())); break;
                    case MethodReference called:
                        MethodBase resolved = Emitted.TryGetValue(called, out MethodBase emitted) ? emitted : module.ResolveMethod(called.MetadataToken.ToInt32());
                        if (resolved is ConstructorInfo constructor)
                            il.Emit(op, constructor);
                        else
                            il.Emit(op, (MethodInfo)resolved);
                        break;
                    default: throw new NotSupportedException($"IL operand {instr.Operand.GetType()} in {instr}");
                }
            }
            return (T)method.CreateDelegate(typeof(T));
        }
    }

    public class ILCursor {
        public ILContext Context;
        /// <summary>The cursor stands before Instrs[Index].</summary>
        public int Index;

        public ILCursor(ILContext context) {
            Context = context;
        }

        public Instruction Next => Index < Context.Instrs.Count ? Context.Instrs[Index] : null;

        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates) {
            for (int i = Index; i + predicates.Length <= Context.Instrs.Count; i++) {
                if (predicates.Select((predicate, offset) => predicate(Context.Instrs[i + offset])).All(match => match)) {
                    Index = moveType == MoveType.After ? i + predicates.Length : i;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Emits a call to the delegate's method, which takes its arguments from the stack; static methods only.</summary>
        public void EmitDelegate<T>(T cb) where T : Delegate {
            // MonoMod's EmitDelegate also takes instance methods and closures, keeping the
            // delegate and invoking it from the IL; here any delegate with a target throws.
            if (cb.Target != null)
                throw new NotSupportedException("This stand-in emits calls to static methods only");
            MethodReference method = Context.Module.ImportReference(cb.Method);
            Context.Emitted[method] = cb.Method;
            Instruction call = Instruction.Create(OpCodes.Call, method);
            if (Next == null)
                Context.IL.Append(call);
            else
                Context.IL.InsertBefore(Next, call);
            Index++;
        }
    }

    public static class ILPatternMatchingExt {
        public static bool MatchLdstr(this Instruction instr, string value) => instr.OpCode == OpCodes.Ldstr && (string)instr.Operand == value;
    }
}
