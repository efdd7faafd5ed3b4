// Replacement for MonoMod's Cil API, written for this project: a method's IL as Mono.Cecil instructions.
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Mono.Cecil;
using Mono.Cecil.Cil;
using CecilOp = Mono.Cecil.Cil.OpCode;
using EmitOp = System.Reflection.Emit.OpCode;
using OpCodes = Mono.Cecil.Cil.OpCodes;

namespace MonoMod.Cil;

/// <summary>
/// MonoMod also has MoveType.AfterLabel; only Before and After exist here.
/// </summary>
public enum MoveType { Before, After }

/// <summary>
/// Unlike MonoMod's ILContext, which wraps the Cecil definition of the patched method, this one
/// builds a detached body from Harmony's instruction list, under a new method of the same name
/// returning void, and Export turns the edited body back into Harmony instructions.
/// </summary>
public class ILContext
{
    public delegate void Manipulator(ILContext il);

    static readonly Dictionary<short, CecilOp> ToCecil = Ops<CecilOp>(typeof(OpCodes), o => o.Value);
    static readonly Dictionary<short, EmitOp> ToEmit = Ops<EmitOp>(typeof(System.Reflection.Emit.OpCodes), o => o.Value);
    readonly ModuleDefinition module = ModuleDefinition.CreateModule("MonoModReplacement", ModuleKind.Dll);
    readonly Dictionary<object, object> members = new(ReferenceEqualityComparer.Instance);
    readonly Dictionary<int, LocalBuilder> locals = new();
    readonly Dictionary<Instruction, CodeInstruction> sources = new();

    public Mono.Cecil.Cil.MethodBody Body { get; }

    static Dictionary<short, T> Ops<T>(Type type, Func<T, short> value)
    {
        var map = new Dictionary<short, T>();
        foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
            if (field.GetValue(null) is T op) map[value(op)] = op;
        return map;
    }

    internal ILContext(MethodBase method, IEnumerable<CodeInstruction> code)
    {
        Body = new Mono.Cecil.Cil.MethodBody(new MethodDefinition(method.Name, 0, module.TypeSystem.Void));
        foreach (var local in method.GetMethodBody()!.LocalVariables)
            Body.Variables.Add(new VariableDefinition(module.ImportReference(local.LocalType)));
        var list = code.ToList();
        var targets = new Dictionary<Label, Instruction>();
        var created = list.Select(c =>
        {
            var i = Create(ToCecil[c.opcode.Value], null);
            sources[i] = c;
            foreach (var label in c.labels) targets[label] = i;
            return i;
        }).ToList();
        for (int k = 0; k < list.Count; k++)
        {
            created[k].Operand = list[k].operand switch
            {
                Label l => targets[l],
                Label[] ls => ls.Select(l => targets[l]).ToArray(),
                LocalBuilder b => Body.Variables[(locals[b.LocalIndex] = b).LocalIndex],
                MemberInfo m => Import(m),
                var o => o,
            };
            Body.Instructions.Add(created[k]);
        }
        int offset = 0;
        foreach (var i in created) { i.Offset = offset; offset += i.GetSize(); }
    }

    internal static Instruction Create(CecilOp op, object? operand)
    {
        var i = Instruction.Create(OpCodes.Nop);
        i.OpCode = op;
        i.Operand = operand;
        return i;
    }

    internal object Import(MemberInfo member)
    {
        object r = member switch
        {
            FieldInfo f => module.ImportReference(f),
            MethodBase m => module.ImportReference(m),
            Type t => module.ImportReference(t),
            _ => member,
        };
        members[r] = member;
        return r;
    }

    // A removed instruction's labels and exception blocks go to the one after it.
    internal void Carry(Instruction removed, Instruction next)
    {
        if (!sources.Remove(removed, out var from)) return;
        if (!sources.TryGetValue(next, out var to)) sources[next] = to = new CodeInstruction(System.Reflection.Emit.OpCodes.Nop);
        to.labels.InsertRange(0, from.labels);
        to.blocks.InsertRange(0, from.blocks);
    }

    internal List<CodeInstruction> Export(ILGenerator generator)
    {
        var map = Body.Instructions.ToDictionary(i => i, i =>
        {
            var c = sources.TryGetValue(i, out var s) ? s : new CodeInstruction(System.Reflection.Emit.OpCodes.Nop);
            c.opcode = ToEmit[i.OpCode.Value];
            return c;
        });
        Label Target(Instruction t)
        {
            var c = map[t];
            if (c.labels.Count == 0) c.labels.Add(generator.DefineLabel());
            return c.labels[0];
        }
        foreach (var (i, c) in map)
            c.operand = i.Operand switch
            {
                Instruction t => Target(t),
                Instruction[] ts => ts.Select(Target).ToArray(),
                VariableDefinition v => locals.TryGetValue(v.Index, out var b) ? b
                    : c.opcode.OperandType == System.Reflection.Emit.OperandType.ShortInlineVar ? (byte)v.Index : (short)v.Index,
                { } o when members.TryGetValue(o, out var m) => m,
                var o => o,
            };
        return Body.Instructions.Select(i => map[i]).ToList();
    }
}

public class ILCursor
{
    readonly ILContext context;
    Mono.Collections.Generic.Collection<Instruction> Instrs => context.Body.Instructions;

    public ILCursor(ILContext il) => context = il;

    public int Index { get; set; }
    public Instruction? Next => Index < Instrs.Count ? Instrs[Index] : null;

    public bool TryGotoNext(params Func<Instruction, bool>[] predicates) => TryGotoNext(MoveType.Before, predicates);

    public bool TryGotoNext(MoveType type, params Func<Instruction, bool>[] predicates)
    {
        for (int i = Index; i + predicates.Length <= Instrs.Count; i++)
        {
            int k = 0;
            while (k < predicates.Length && predicates[k](Instrs[i + k])) k++;
            if (k < predicates.Length) continue;
            Index = type == MoveType.After ? i + k : i;
            return true;
        }
        return false;
    }

    /// <summary>
    /// MonoMod's cursor has Emit overloads for many more operand kinds; here there are only ones
    /// taking no operand, a field or a method.
    /// </summary>
    public void Emit(CecilOp op) => Insert(ILContext.Create(op, null));
    public void Emit(CecilOp op, FieldInfo field) => Insert(ILContext.Create(op, context.Import(field)));
    public void Emit(CecilOp op, MethodInfo method) => Insert(ILContext.Create(op, context.Import(method)));

    public void EmitDelegate<T>(T action) where T : Delegate
    {
        var args = typeof(T).GetGenericArguments();
        bool func = typeof(T).Name.StartsWith("Func");
        var thunk = typeof(DelegateThunks).GetMethod((func ? "F" : "A") + (args.Length - (func ? 1 : 0)))!;
        Insert(ILContext.Create(OpCodes.Ldc_I4, DelegateThunks.Add(action)));
        Emit(OpCodes.Call, args.Length > 0 ? thunk.MakeGenericMethod(args) : thunk);
    }

    public void Remove()
    {
        var removed = Next!;
        Instrs.RemoveAt(Index);
        if (Next is not { } next) return;
        Retarget(removed, next);
        context.Carry(removed, next);
    }

    void Insert(Instruction instruction)
    {
        // Branches aimed at Next always move onto the inserted instruction; MonoMod does this only
        // after a move with MoveType.AfterLabel, and after Before it leaves them on Next.
        if (Next is { } next) Retarget(next, instruction);
        Instrs.Insert(Index++, instruction);
    }

    void Retarget(Instruction from, Instruction to)
    {
        foreach (var i in Instrs)
            if (i.Operand == from) i.Operand = to;
            else if (i.Operand is Instruction[] targets)
                for (int k = 0; k < targets.Length; k++)
                    if (targets[k] == from) targets[k] = to;
    }
}

// Emitted delegates are called through these: the delegate's id is the last argument.
static class DelegateThunks
{
    static readonly List<Delegate> delegates = new();

    internal static int Add(Delegate d)
    {
        lock (delegates) { delegates.Add(d); return delegates.Count - 1; }
    }

    public static void A0(int id) => ((Action)delegates[id])();
    public static void A1<A>(A a, int id) => ((Action<A>)delegates[id])(a);
    public static void A2<A, B>(A a, B b, int id) => ((Action<A, B>)delegates[id])(a, b);
    public static void A3<A, B, C>(A a, B b, C c, int id) => ((Action<A, B, C>)delegates[id])(a, b, c);
    public static void A4<A, B, C, D>(A a, B b, C c, D d, int id) => ((Action<A, B, C, D>)delegates[id])(a, b, c, d);
    public static void A5<A, B, C, D, E>(A a, B b, C c, D d, E e, int id) => ((Action<A, B, C, D, E>)delegates[id])(a, b, c, d, e);
    public static R F0<R>(int id) => ((Func<R>)delegates[id])();
    public static R F1<A, R>(A a, int id) => ((Func<A, R>)delegates[id])(a);
    public static R F2<A, B, R>(A a, B b, int id) => ((Func<A, B, R>)delegates[id])(a, b);
    public static R F3<A, B, C, R>(A a, B b, C c, int id) => ((Func<A, B, C, R>)delegates[id])(a, b, c);
    public static R F4<A, B, C, D, R>(A a, B b, C c, D d, int id) => ((Func<A, B, C, D, R>)delegates[id])(a, b, c, d);
    public static R F5<A, B, C, D, E, R>(A a, B b, C c, D d, E e, int id) => ((Func<A, B, C, D, E, R>)delegates[id])(a, b, c, d, e);
}

public static class ILPatternMatchingExt
{
    static string Name(Type type) => type.FullName!.Replace('+', '/');

    static bool Member(Instruction i, CecilOp op, string type, string name) =>
        i.OpCode == op && i.Operand is MemberReference r && r.DeclaringType?.FullName == type && r.Name == name;

    // Short forms are `count` consecutive opcodes from `first` standing for `offset`, `offset + 1`, ...
    static int? Number(Instruction i, CecilOp first, int count, int offset, CecilOp shortForm, CecilOp longForm)
    {
        int d = i.OpCode.Value - first.Value;
        if (d >= 0 && d < count) return d + offset;
        if (i.OpCode != shortForm && i.OpCode != longForm) return null;
        return i.Operand switch { VariableDefinition v => v.Index, IConvertible c => Convert.ToInt32(c), _ => null };
    }

    public static bool MatchCall<T>(this Instruction i, string name) => i.MatchCall(typeof(T), name);
    public static bool MatchCall(this Instruction i, Type type, string name) => Member(i, OpCodes.Call, Name(type), name);
    public static bool MatchCallvirt<T>(this Instruction i, string name) => Member(i, OpCodes.Callvirt, Name(typeof(T)), name);
    public static bool MatchLdfld<T>(this Instruction i, string name) => i.MatchLdfld(typeof(T), name);
    public static bool MatchLdfld(this Instruction i, Type type, string name) => Member(i, OpCodes.Ldfld, Name(type), name);
    public static bool MatchLdflda(this Instruction i, string typeFullName, string name) => Member(i, OpCodes.Ldflda, typeFullName, name);
    public static bool MatchLdsfld<T>(this Instruction i, string name) => i.MatchLdsfld(typeof(T), name);
    public static bool MatchLdsfld(this Instruction i, Type type, string name) => Member(i, OpCodes.Ldsfld, Name(type), name);
    public static bool MatchLdcI4(this Instruction i, int value) => Number(i, OpCodes.Ldc_I4_M1, 10, -1, OpCodes.Ldc_I4_S, OpCodes.Ldc_I4) == value;
    public static bool MatchLdcR4(this Instruction i, float value) => i.OpCode == OpCodes.Ldc_R4 && i.Operand is float f && f == value;
    public static bool MatchStloc(this Instruction i, int index) => Number(i, OpCodes.Stloc_0, 4, 0, OpCodes.Stloc_S, OpCodes.Stloc) == index;
    public static bool MatchLdarg(this Instruction i, int index) => Number(i, OpCodes.Ldarg_0, 4, 0, OpCodes.Ldarg_S, OpCodes.Ldarg) == index;
}
