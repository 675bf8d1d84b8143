using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

public partial class StackMachine
{
	private readonly Dictionary<uint, OpcodeHandler> handlers;
	private readonly Module module;
	private readonly long baseAddress;
	private int ProgramCounter;
	private Type CurrentType;
	private Stack<ExceptionHandler> HandlerStack;
	private static readonly Dictionary<int, object> constantCache;
	private static readonly Dictionary<MethodBase, DynamicMethod> dynamicMethods;
	private List<StackValue> VariableSlots;
	private List<Block> candidates;
	private Stack<Block> FrameStack;
	private Stack<int> JumpStack;
	private Exception pendingException;
	private ExecutionContext CurrentInstruction;
	private List<IntPtr> allocations;

	/// <summary>
	/// Values are stored in primitive form, so a later Pop returns the converted value rather than
	/// the object pushed.
	/// </summary>
	private void PushValue(StackValue value)
	{
		this.HandlerStack.Push(value.AsPrimitive());
	}

	private StackValue PopValue()
	{
		return this.HandlerStack.Pop();
	}

	private StackValue PeekValue()
	{
		return this.HandlerStack.Peek();
	}

	/// <summary>
	/// All reads are relative to baseAddress and advance ProgramCounter by the width read, so the
	/// caller must ensure the bytes exist there.
	/// </summary>
	private byte ReadByte()
	{
		IntPtr intPtr = new IntPtr(this.baseAddress + (long)this.ProgramCounter);
		byte result = Marshal.ReadByte(intPtr);
		this.ProgramCounter += 1;
		return result;
	}

	private short ReadInt16()
	{
		IntPtr intPtr = new IntPtr(this.baseAddress + (long)this.ProgramCounter);
		short result = Marshal.ReadInt16(intPtr);
		this.ProgramCounter += 2;
		return result;
	}

	private int ReadInt32()
	{
		IntPtr intPtr = new IntPtr(this.baseAddress + (long)this.ProgramCounter);
		int result = Marshal.ReadInt32(intPtr);
		this.ProgramCounter += 4;
		return result;
	}

	private long ReadInt64()
	{
		IntPtr intPtr = new IntPtr(this.baseAddress + (long)this.ProgramCounter);
		long result = Marshal.ReadInt64(intPtr);
		this.ProgramCounter += 8;
		return result;
	}

	/// <summary>
	/// The float is read as raw 32-bit bits and reinterpreted without numeric conversion; the same
	/// BitConverter byte order is used both ways.
	/// </summary>
	private float ReadSingle()
	{
		int value = this.ReadInt32();
		byte[] bytes = BitConverter.GetBytes(value);
		return BitConverter.ToSingle(bytes, 0);
	}

	private double ReadDouble()
	{
		long value = this.ReadInt64();
		byte[] bytes = BitConverter.GetBytes(value);
		return BitConverter.ToDouble(bytes, 0);
	}

	/// <summary>
	/// Each instruction is a fixed 17-byte record: one opcode byte and four 32-bit fields. The
	/// reads must stay in this order because each advances ProgramCounter.
	/// </summary>
	private void DispatchInstruction()
	{
		byte opcode = this.ReadByte();
		int primary = this.ReadInt32();
		int secondary = this.ReadInt32();
		int first = this.ReadInt32();
		int second = this.ReadInt32();
		Block block = null;
		// Blocks are found by matching both primary and secondary; a linear scan keeps the first
		// match.
		for (int i = 0; i < this.candidates.Count; i++)
		{
			Block candidate = this.candidates[i];
			if (candidate.GetPrimary() == primary && candidate.GetSecondary() == secondary)
			{
				block = candidate;
				break;
			}
		}
		if (block == null)
		{
			// A new block goes before the first existing block it compares less than, so
			// candidates stays ordered by Block.CompareTo; equal-ranking blocks keep arrival
			// order.
			block = new Block(primary, secondary);
			bool inserted = false;
			for (int j = 0; j < this.candidates.Count; j++)
			{
				Block other = this.candidates[j];
				if (block.CompareTo(other) < 0)
				{
					this.candidates.Insert(j, block);
					inserted = true;
					break;
				}
			}
			if (!inserted)
			{
				this.candidates.Add(block);
			}
		}
		block.Add(opcode, first, second);
	}

	/// <summary>
	/// Promotion rule: Empty or Object on either side yields Empty. A pointer code pairs only with
	/// Int32 (UInt32) or Int32/Int64 (UInt64); otherwise Double beats Single beats Int64 beats
	/// Int32.
	/// </summary>
	private TypeCode GetPromotedTypeCode(StackValue left, StackValue right)
	{
		TypeCode leftCode = left.GetTypeCode();
		if (leftCode == TypeCode.Empty)
		{
			return TypeCode.Empty;
		}
		TypeCode rightCode = right.GetTypeCode();
		if (leftCode == TypeCode.Object || rightCode == TypeCode.Empty || rightCode == TypeCode.Object)
		{
			return TypeCode.Empty;
		}
		if (leftCode == TypeCode.UInt32)
		{
			return rightCode == TypeCode.Int32 ? leftCode : TypeCode.Empty;
		}
		if (rightCode == TypeCode.UInt32)
		{
			return leftCode == TypeCode.Int32 ? rightCode : TypeCode.Empty;
		}
		if (leftCode == TypeCode.UInt64)
		{
			return (rightCode == TypeCode.Int32 || rightCode == TypeCode.Int64) ? leftCode : TypeCode.Empty;
		}
		if (rightCode == TypeCode.UInt64)
		{
			return (leftCode == TypeCode.Int32 || leftCode == TypeCode.Int64) ? rightCode : TypeCode.Empty;
		}
		if (leftCode == TypeCode.Double || rightCode == TypeCode.Double)
		{
			return TypeCode.Double;
		}
		if (leftCode == TypeCode.Single || rightCode == TypeCode.Single)
		{
			return TypeCode.Single;
		}
		if (leftCode == TypeCode.Int64 || rightCode == TypeCode.Int64)
		{
			return TypeCode.Int64;
		}
		return TypeCode.Int32;
	}

	/// <summary>
	/// Adds two stack values after promotion; Int32 and Int64 results are plain integers, while
	/// UInt32 and UInt64 codes carry a pointer operand. Any code outside the handled cases throws
	/// InvalidOperationException.
	/// </summary>
	private unsafe StackValue ApplyBinaryOperator(StackValue left, StackValue right, bool checkOverflow, bool isUnsigned)
	{
		TypeCode typeCode = this.GetPromotedTypeCode(left, right);
		switch (typeCode)
		{
		case TypeCode.Int32:
		{
			int result;
			if (isUnsigned)
			{
				uint a = left.AsUInt32();
				uint b = right.AsUInt32();
				uint sum;
				if (!checkOverflow)
				{
					sum = a + b;
				}
				else
				{
					sum = checked(a + b);
				}
				result = (int)sum;
			}
			else
			{
				int a = left.AsInt32();
				int b = right.AsInt32();
				if (!checkOverflow)
				{
					result = a + b;
				}
				else
				{
					result = checked(a + b);
				}
			}
			return new Int32Value(result);
		}
		case TypeCode.UInt32:
		{
			int address;
			if (isUnsigned)
			{
				uint a = left.AsUInt32();
				uint b = right.AsUInt32();
				uint sum;
				if (!checkOverflow)
				{
					sum = a + b;
				}
				else
				{
					sum = checked(a + b);
				}
				// The unsigned sum keeps its bits when cast back; 0xFFFFFFFF + 1 wraps to 0
				// unchecked but throws OverflowException when checked.
				address = (int)sum;
			}
			else
			{
				int a = left.AsInt32();
				int b = right.AsInt32();
				if (!checkOverflow)
				{
					address = a + b;
				}
				else
				{
					address = checked(a + b);
				}
			}
			PointerValue pointer;
			// The promotion only returns UInt32 when exactly one side has that code, so whichever
			// side does not match must be the pointer.
			if (left.GetTypeCode() != typeCode)
			{
				pointer = (PointerValue)right;
			}
			else
			{
				pointer = (PointerValue)left;
			}
			// The new pointer keeps the stored type of the original pointer operand and only the
			// address changes.
			IntPtr intPtr = new IntPtr(address);
			void* target = intPtr.ToPointer();
			object boxed = Pointer.Box(target, pointer.GetStoredType());
			return new PointerValue(boxed, pointer.GetStoredType());
		}
		case TypeCode.Int64:
		{
			long result;
			if (isUnsigned)
			{
				ulong a = left.AsUInt64();
				ulong b = right.AsUInt64();
				ulong sum;
				if (!checkOverflow)
				{
					sum = a + b;
				}
				else
				{
					sum = checked(a + b);
				}
				result = (long)sum;
			}
			else
			{
				long a = left.AsInt64();
				long b = right.AsInt64();
				if (!checkOverflow)
				{
					result = a + b;
				}
				else
				{
					result = checked(a + b);
				}
			}
			return new Int64Value(result);
		}
		case TypeCode.UInt64:
		{
			long address;
			if (isUnsigned)
			{
				ulong a = left.AsUInt64();
				ulong b = right.AsUInt64();
				ulong sum;
				if (!checkOverflow)
				{
					sum = a + b;
				}
				else
				{
					sum = checked(a + b);
				}
				address = (long)sum;
			}
			else
			{
				long a = left.AsInt64();
				long b = right.AsInt64();
				if (!checkOverflow)
				{
					address = a + b;
				}
				else
				{
					address = checked(a + b);
				}
			}
			PointerValue pointer;
			if (left.GetTypeCode() != typeCode)
			{
				pointer = (PointerValue)right;
			}
			else
			{
				pointer = (PointerValue)left;
			}
			IntPtr intPtr = new IntPtr(address);
			void* target = intPtr.ToPointer();
			object boxed = Pointer.Box(target, pointer.GetStoredType());
			return new PointerValue(boxed, pointer.GetStoredType());
		}
		case TypeCode.Single:
		{
			// With isUnsigned, integer operands are reinterpreted as unsigned before widening, so
			// an Int32 of -1 converts as 4294967295 rather than -1.
			StackValue leftOperand = isUnsigned ? left.ToUnsignedValue() : left;
			float a = leftOperand.AsSingle();
			StackValue rightOperand = isUnsigned ? right.ToUnsignedValue() : right;
			float b = rightOperand.AsSingle();
			return new SingleValue(a + b);
		}
		case TypeCode.Double:
		{
			StackValue leftOperand = isUnsigned ? left.ToUnsignedValue() : left;
			double a = leftOperand.AsDouble();
			StackValue rightOperand = isUnsigned ? right.ToUnsignedValue() : right;
			double b = rightOperand.AsDouble();
			return new DoubleValue(a + b);
		}
		}
		throw new InvalidOperationException();
	}
}
