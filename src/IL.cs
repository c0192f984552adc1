/*
 * Reads a method's raw IL bytes through reflection and walks them one instruction at a time. The
 * walk uses a table built from every public OpCodes field, keyed by opcode value. Read yields
 * opcode/operand pairs. Describe renders each instruction as "IL_offset name operand" text, with
 * metadata tokens resolved to names through TypeName and MethodName, and then adds one line per
 * exception clause. Fingerprint folds Describe's lines into a 64-bit FNV-1a hash, so a change in
 * opcodes, targets, offsets or handler layout changes the result.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;

namespace Tuneups;

// minimal IL body reader for fingerprinting. Instruction list only;
// enough to hash a method's code shape for drift detection, not a full decompiler
internal struct Instruction
{
    public OpCode Op;
    /// <summary>
    /// Read sets this only for method, field and string operands. Every other operand kind, and any
    /// method or field token that fails to resolve, leaves it null.
    /// </summary>
    public object Operand;
}

internal static class IL
{
    /// <summary>
    /// Two-byte opcodes are stored under their short Value, so ceq's 0xFE01 becomes a negative key.
    /// The readers build c the same way, so their lookups match these keys.
    /// </summary>
    static Dictionary<short, OpCode> BuildOps()
    {
        var map = new Dictionary<short, OpCode>();
        foreach (FieldInfo f in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            if (f.GetValue(null) is OpCode op)
            {
                map[op.Value] = op;
            }
        }
        return map;
    }
    /// <summary>
    /// This is a static initializer, so the table is built once, before the first Read or Describe.
    /// </summary>
    static readonly Dictionary<short, OpCode> Ops = BuildOps();

    internal static List<Instruction> Read(MethodBase method)
    {
        var il = new List<Instruction>();
        // Throws when the method has no body, for example an abstract method.
        byte[] bytes = method.GetMethodBody()?.GetILAsByteArray() ?? throw new System.InvalidOperationException("no code to read");
        System.Reflection.Module module = method.Module;
        // The declaring type's and the method's generic arguments form the context that lets
        // tokens naming type or method parameters resolve. Null is passed when neither is generic.
        System.Type[] ta = method.DeclaringType != null && method.DeclaringType.IsGenericType ? method.DeclaringType.GetGenericArguments() : null;
        System.Type[] ma = method.IsGenericMethod ? method.GetGenericArguments() : null;
        int i = 0;
        while (i < bytes.Length)
        {
            short c = bytes[i++];
            // A 0xFE prefix byte marks a two-byte opcode: the bytes FE 01 combine into the key
            // 0xFE01.
            if (c == 0xFE) c = (short)(0xFE00 | bytes[i++]);
            // An unknown value stops the walk, because the operand width, and so where the next
            // instruction starts, would be unknown.
            if (!Ops.TryGetValue(c, out OpCode op)) throw new System.InvalidOperationException("unknown instruction " + c);

            object operand = null;
            switch (op.OperandType)
            {
                case OperandType.InlineNone: break;
                case OperandType.InlineI:
                case OperandType.InlineBrTarget:
                case OperandType.InlineField:
                case OperandType.InlineMethod:
                case OperandType.InlineType:
                case OperandType.InlineString:
                case OperandType.InlineTok:
                case OperandType.InlineSig:
                    {
                        int t = System.BitConverter.ToInt32(bytes, i); i += 4;
                        // A method or field token that cannot resolve leaves a null operand
                        // instead of ending the read.
                        if (op.OperandType == OperandType.InlineMethod) { try { operand = module.ResolveMethod(t, ta, ma); } catch { operand = null; } }
                        else if (op.OperandType == OperandType.InlineField) { try { operand = module.ResolveField(t, ta, ma); } catch { operand = null; } }
                        else if (op.OperandType == OperandType.InlineString) operand = module.ResolveString(t);
                        break;
                    }
                case OperandType.ShortInlineBrTarget:
                case OperandType.ShortInlineI:
                case OperandType.ShortInlineVar:
                    // Operands that are not resolved are only skipped by their byte size, so i
                    // lands on the next opcode.
                    i += 1; break;
                case OperandType.InlineVar:
                    i += 2; break;
                case OperandType.InlineI8:
                case OperandType.InlineR:
                    i += 8; break;
                // The remaining kinds, such as ShortInlineR, have 4-byte operands.
                default:
                    i += 4; break;
                case OperandType.InlineSwitch:
                    {
                        // A switch carries a 4-byte count followed by that many 4-byte targets, so
                        // a count of 3 skips 4 + 12 = 16 bytes.
                        int count = System.BitConverter.ToInt32(bytes, i); i += 4 + 4 * count;
                        break;
                    }
            }
            il.Add(new Instruction { Op = op, Operand = operand });
        }
        return il;
    }

    // resolves tokens against metadata, so the shape hash catches an internal target being renamed, inlined, or
    // retargeted as well as the op sequence changing (a call to the same-named name elsewhere would otherwise hash identical)
    internal static List<string> Describe(MethodBase method)
    {
        var il = new List<string>();
        byte[] bytes = method.GetMethodBody()?.GetILAsByteArray() ?? throw new System.InvalidOperationException("no code to read");
        System.Reflection.Module module = method.Module;
        System.Type[] ta = method.DeclaringType != null && method.DeclaringType.IsGenericType ? method.DeclaringType.GetGenericArguments() : null;
        System.Type[] ma = method.IsGenericMethod ? method.GetGenericArguments() : null;
        int i = 0;
        while (i < bytes.Length)
        {
            // This is the offset of the opcode itself. It labels the line, so labels and branch
            // targets share one numbering.
            int at = i;
            short c = bytes[i++];
            if (c == 0xFE) c = (short)(0xFE00 | bytes[i++]);
            if (!Ops.TryGetValue(c, out OpCode op)) throw new System.InvalidOperationException("unknown instruction " + c);
            string operand = "";
            switch (op.OperandType)
            {
                case OperandType.InlineNone: break;
                // Branch offsets count from the start of the next instruction. A br.s at 0x10 with
                // byte 0x05 at 0x11 targets 0x11 + 1 + 5 = 0x17, printed IL_0017. A byte of 0xFE
                // gives -2, a backward target.
                case OperandType.ShortInlineBrTarget: operand = "IL_" + (i + 1 + (sbyte)bytes[i]).ToString("x4"); i += 1; break;
                case OperandType.InlineBrTarget: operand = "IL_" + (i + 4 + System.BitConverter.ToInt32(bytes, i)).ToString("x4"); i += 4; break;
                case OperandType.ShortInlineI: operand = bytes[i].ToString(CultureInfo.InvariantCulture); i += 1; break;
                case OperandType.ShortInlineVar: operand = bytes[i].ToString(CultureInfo.InvariantCulture); i += 1; break;
                case OperandType.InlineVar: operand = System.BitConverter.ToUInt16(bytes, i).ToString(CultureInfo.InvariantCulture); i += 2; break;
                case OperandType.InlineI: operand = System.BitConverter.ToInt32(bytes, i).ToString(CultureInfo.InvariantCulture); i += 4; break;
                // Floating-point operands are printed as their raw bit pattern in decimal, so the
                // text depends only on the bytes.
                case OperandType.ShortInlineR: operand = System.BitConverter.ToInt32(bytes, i).ToString(CultureInfo.InvariantCulture); i += 4; break;
                case OperandType.InlineI8: operand = System.BitConverter.ToInt64(bytes, i).ToString(CultureInfo.InvariantCulture); i += 8; break;
                case OperandType.InlineR: operand = System.BitConverter.ToInt64(bytes, i).ToString(CultureInfo.InvariantCulture); i += 8; break;
                case OperandType.InlineString: operand = "\"" + module.ResolveString(System.BitConverter.ToInt32(bytes, i)) + "\""; i += 4; break;
                // Printing the full signature means that a call retargeted to a same-named
                // overload, or to another type, changes the text.
                case OperandType.InlineMethod: operand = MethodName(module.ResolveMethod(System.BitConverter.ToInt32(bytes, i), ta, ma)); i += 4; break;
                case OperandType.InlineField:
                    {
                        FieldInfo f = module.ResolveField(System.BitConverter.ToInt32(bytes, i), ta, ma);
                        operand = TypeName(f.DeclaringType) + "::" + f.Name; i += 4;
                        break;
                    }
                case OperandType.InlineType: operand = TypeName(module.ResolveType(System.BitConverter.ToInt32(bytes, i), ta, ma)); i += 4; break;
                case OperandType.InlineTok:
                    {
                        System.Reflection.MemberInfo m = module.ResolveMember(System.BitConverter.ToInt32(bytes, i), ta, ma);
                        // A ldtoken operand can be a type, method or field, and each is printed
                        // the same way as in its own case above.
                        operand = m is System.Type t ? TypeName(t) : (m is MethodBase mb ? MethodName(mb) : TypeName(m.DeclaringType) + "::" + m.Name);
                        i += 4;
                        break;
                    }
                case OperandType.InlineSwitch:
                    {
                        int count = System.BitConverter.ToInt32(bytes, i);
                        // Switch targets are relative to the end of the whole table, not to each
                        // entry. With a count of 2 and the count at i, after is i + 12.
                        int after = i + 4 + 4 * count;
                        var t = new List<string>();
                        for (int k = 0; k < count; k++)
                            t.Add("IL_" + (after + System.BitConverter.ToInt32(bytes, i + 4 + 4 * k)).ToString("x4"));
                        operand = string.Join(",", t);
                        i = after;
                        break;
                    }
                // Kinds without their own case, such as InlineSig, print the raw 4-byte token
                // value.
                default: operand = System.BitConverter.ToInt32(bytes, i).ToString(CultureInfo.InvariantCulture); i += 4; break;
            }
            il.Add("IL_" + at.ToString("x4") + " " + op.Name + (operand.Length > 0 ? " " + operand : ""));
        }
        // Handler layout is appended after the instructions. Moving a try region, or changing a
        // catch to a finally, therefore changes the fingerprint even when the opcodes stay the
        // same.
        foreach (ExceptionHandlingClause ch in method.GetMethodBody().ExceptionHandlingClauses)
            il.Add("try " + ch.TryOffset + "+" + ch.TryLength + " " + ch.Flags + " " + ch.HandlerOffset + "+" + ch.HandlerLength);
        return il;
    }

    internal static string Fingerprint(MethodBase method)
    {
        // These are the FNV-1a 64-bit offset basis and prime. Each UTF-16 char is XORed in and
        // then multiplied.
        ulong h = 14695981039346656037UL;
        foreach (string line in Describe(method))
        {
            foreach (char ch in line) { h ^= ch; h *= 1099511628211UL; }
            // A newline char ends each line, so the lines "ab","c" hash differently from "a","bc".
            h ^= 10; h *= 1099511628211UL;
        }
        // The "x16" format keeps leading zeros, so the result is always 16 lowercase hex digits.
        return h.ToString("x16");
    }

    internal static string TypeName(System.Type t)
    {
        // "?" stands in for a missing type, such as the declaring type of a member that has none.
        if (t == null) return "?";
        if (t.IsByRef) return TypeName(t.GetElementType()) + "&";
        if (t.IsPointer) return TypeName(t.GetElementType()) + "*";
        // A rank-2 array adds one comma, so int[,] prints as System.Int32[,].
        if (t.IsArray) return TypeName(t.GetElementType()) + "[" + new string(',', t.GetArrayRank() - 1) + "]";
        // Generic parameters are printed by position, "!0" for a type's and "!!0" for a method's,
        // so the text does not depend on parameter names.
        if (t.IsGenericParameter) return (t.DeclaringMethod != null ? "!!" : "!") + t.GenericParameterPosition;
        // Generic types use the definition's name, such as List`1. Where FullName is null, the
        // name falls back to namespace plus name.
        string s = (t.IsGenericType ? t.GetGenericTypeDefinition() : t).FullName ?? (t.Namespace + "." + t.Name);
        if (t.IsGenericType && !t.IsGenericTypeDefinition)
            s += "<" + string.Join(",", t.GetGenericArguments().Select(TypeName).ToArray()) + ">";
        return s;
    }

    internal static string MethodName(MethodBase m)
    {
        // Builds text like Ns.Type::Name<args>(paramtypes). Generic arguments appear only on a
        // constructed generic method, not on its definition.
        var sb = new StringBuilder(TypeName(m.DeclaringType)).Append("::").Append(m.Name);
        if (m.IsGenericMethod && !m.IsGenericMethodDefinition)
            sb.Append("<").Append(string.Join(",", m.GetGenericArguments().Select(TypeName).ToArray())).Append(">");
        sb.Append("(").Append(string.Join(",", m.GetParameters().Select(p => TypeName(p.ParameterType)).ToArray())).Append(")");
        return sb.ToString();
    }
}
