using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

/// <summary>
/// Lays out bytecode for StackMachine: opcodes with their inline operands, and metadata tokens of
/// this example's module pushed as constants: a type or member of another assembly has a token
/// there only where the example's own code refers to it. Offset 0 stays unused, because a jump to
/// 0 ends Invoke; a program starts at offset 1.
/// </summary>
public sealed class Bytecode
{
    private static readonly Module module = typeof(Bytecode).Module;
    private readonly List<byte> bytes = new List<byte> { 0 };
    private readonly Dictionary<string, int> labels = new Dictionary<string, int>();
    private readonly List<(int At, string Label)> fixups = new List<(int, string)>();

    public int Offset => bytes.Count;

    public Bytecode Op(byte opcode, params byte[] inline)
    {
        bytes.Add(opcode);
        bytes.AddRange(inline);
        return this;
    }

    public Bytecode Int32(int value) => Op(StackMachine.OpPushInt32, BitConverter.GetBytes(value));
    public Bytecode Int64(long value) => Op(StackMachine.OpPushInt64, BitConverter.GetBytes(value));
    public Bytecode Single(float value) => Op(StackMachine.OpPushSingle, BitConverter.GetBytes(value));
    public Bytecode Double(double value) => Op(StackMachine.OpPushDouble, BitConverter.GetBytes(value));

    /// <summary>An opcode whose inline operand is a slot index: OpLoadSlot, OpLoadSlotAddress, OpStoreSlot.</summary>
    public Bytecode Slot(byte opcode, short index) => Op(opcode, BitConverter.GetBytes(index));

    /// <summary>Pushes the token of a type, or of a field, method or constructor.</summary>
    public Bytecode Token(Type type) => Int32(TokenOf(type));
    public Bytecode Token(MemberInfo member) => Int32(member.Module == module ? member.MetadataToken : Find(0x0A, token => module.ResolveMember(token) == member));

    /// <summary>Pushes the token of the first string literal that the method loads.</summary>
    public Bytecode StringToken(MethodBase method)
    {
        byte[] il = method.GetMethodBody().GetILAsByteArray();
        return Int32(BitConverter.ToInt32(il, Array.IndexOf(il, (byte)OpCodes.Ldstr.Value) + 1));
    }

    public Bytecode Label(string name)
    {
        labels.Add(name, Offset);
        return this;
    }

    /// <summary>Pushes the offset of a label, placed before or after.</summary>
    public Bytecode Int32(string label)
    {
        Int32(0);
        fixups.Add((Offset - 4, label));
        return this;
    }

    public Bytecode Jump(string label) => Int32(label).Op(StackMachine.OpJump);

    /// <summary>Ends the program; the value on top of the stack is what Invoke returns.</summary>
    public Bytecode Return() => Int32(0).Op(StackMachine.OpJump);

    /// <summary>
    /// Declares a handler clause for the try from tryStart to tryEnd: for a catch, extra is the
    /// caught type's token; for a filter, the filter's label.
    /// </summary>
    public Bytecode Clause(byte kind, string tryStart, string tryEnd, string handler, object extra = null)
    {
        Op(StackMachine.OpDeclareClause, kind);
        foreach (object operand in new[] { tryStart, tryEnd, handler, extra })
        {
            if (operand is string label)
            {
                fixups.Add((Offset, label));
            }
            bytes.AddRange(BitConverter.GetBytes(operand is Type type ? TokenOf(type) : 0));
        }
        return this;
    }

    /// <summary>
    /// Places the label and the header that OpCallRoutine reads there: the argument count, the
    /// argument types last first, and the return type (none for void); the routine's code follows.
    /// </summary>
    public Bytecode Routine(string label, Type returnType, params Type[] parameters)
    {
        Label(label);
        bytes.AddRange(BitConverter.GetBytes((short)parameters.Length));
        foreach (Type type in parameters.Reverse())
        {
            bytes.AddRange(BitConverter.GetBytes(TokenOf(type)));
        }
        bytes.AddRange(BitConverter.GetBytes(returnType == null ? 0 : TokenOf(returnType)));
        return this;
    }

    /// <summary>Enters the blocks declared for the try that starts at the label, which it places.</summary>
    public Bytecode Try(string tryStart) => Int32(tryStart).Op(StackMachine.OpEnterTry).Label(tryStart);

    /// <summary>Copies the program to native memory and runs it from offset 1.</summary>
    public object Run(params object[] arguments)
    {
        byte[] code = bytes.ToArray();
        foreach ((int at, string label) in fixups)
        {
            BitConverter.GetBytes(labels[label]).CopyTo(code, at);
        }
        IntPtr address = Marshal.AllocHGlobal(code.Length);
        try
        {
            Marshal.Copy(code, 0, address, code.Length);
            return new StackMachine(module, address.ToInt64()).Invoke(arguments, 1);
        }
        finally
        {
            Marshal.FreeHGlobal(address);
        }
    }

    /// <summary>A type of another module is found among the references (0x01) or, for an array, the type specifications (0x1B).</summary>
    private static int TokenOf(Type type) => type.Module == module ? type.MetadataToken : Find(type.IsArray ? 0x1B : 0x01, token => module.ResolveType(token) == type);

    private static int Find(int table, Func<int, bool> matches)
    {
        for (int row = 1; ; row++)
        {
            int token = table << 24 | row;
            try
            {
                if (matches(token))
                {
                    return token;
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                throw new ArgumentException("the example's module has no reference to it");
            }
            catch (Exception)
            {
            }
        }
    }
}
