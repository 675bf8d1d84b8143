using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

public partial class StackMachine
{
	private delegate void OpcodeHandler();

	private readonly Dictionary<uint, OpcodeHandler> handlers;
	private readonly Module module;
	private readonly long baseAddress;
	private int ProgramCounter;
	private Type ConstrainedType;
	private Stack<PrimitiveValue> ValueStack;
	private static readonly Dictionary<int, object> tokenCache;
	private static readonly Dictionary<MethodBase, DynamicMethod> dynamicMethods;
	private List<StackValue> VariableSlots;
	private List<Block> declaredBlocks;
	private Stack<Block> EnteredBlocks;
	private Stack<int> JumpStack;
	private Exception pendingException;
	private HandlerClause CurrentFilter;
	private List<IntPtr> allocations;

	// Opcode numbers, the key of each handler in handlers. An instruction is its opcode byte and
	// the inline operands its handler reads (README.md lists them); every other operand, tokens
	// and offsets included, is popped from the stack.
	public const byte OpPushInt32 = 0x01;
	public const byte OpPushInt64 = 0x02;
	public const byte OpPushSingle = 0x03;
	public const byte OpPushDouble = 0x04;
	public const byte OpPushString = 0x05;
	public const byte OpPop = 0x06;
	public const byte OpLoadArguments = 0x07;
	public const byte OpDeclareLocal = 0x08;
	public const byte OpLoadSlot = 0x09;
	public const byte OpLoadSlotAddress = 0x0A;
	public const byte OpStoreSlot = 0x0B;
	public const byte OpLoadInt32FromMemory = 0x0C;
	public const byte OpAdd = 0x10;
	public const byte OpAddChecked = 0x11;
	public const byte OpAddCheckedUnsigned = 0x12;
	public const byte OpSub = 0x13;
	public const byte OpSubChecked = 0x14;
	public const byte OpSubCheckedUnsigned = 0x15;
	public const byte OpMul = 0x16;
	public const byte OpMulChecked = 0x17;
	public const byte OpMulCheckedUnsigned = 0x18;
	public const byte OpDiv = 0x19;
	public const byte OpDivUnsigned = 0x1A;
	public const byte OpRem = 0x1B;
	public const byte OpRemUnsigned = 0x1C;
	public const byte OpAnd = 0x1D;
	public const byte OpOr = 0x1E;
	public const byte OpXor = 0x1F;
	public const byte OpShl = 0x20;
	public const byte OpShr = 0x21;
	public const byte OpShrUnsigned = 0x22;
	public const byte OpNeg = 0x23;
	public const byte OpNot = 0x24;
	public const byte OpCompare = 0x25;
	public const byte OpCompareUnsigned = 0x26;
	public const byte OpConvert = 0x27;
	public const byte OpConvertChecked = 0x28;
	public const byte OpConvertCheckedUnsigned = 0x29;
	public const byte OpCheckFinite = 0x2A;
	public const byte OpJump = 0x30;
	public const byte OpLeave = 0x31;
	public const byte OpEndFinally = 0x32;
	public const byte OpEndFilter = 0x33;
	public const byte OpThrow = 0x34;
	public const byte OpRethrow = 0x35;
	public const byte OpDeclareClause = 0x36;
	public const byte OpEnterTry = 0x37;
	public const byte OpCastClass = 0x40;
	public const byte OpIsInstance = 0x41;
	public const byte OpBox = 0x42;
	public const byte OpUnbox = 0x43;
	public const byte OpInitObject = 0x44;
	public const byte OpLoadToken = 0x45;
	public const byte OpConstrained = 0x46;
	public const byte OpCall = 0x50;
	public const byte OpCallVirtual = 0x51;
	public const byte OpCallMethod = 0x52;
	public const byte OpCallRoutine = 0x53;
	public const byte OpCallRoutineChecked = 0x54;
	public const byte OpNewObject = 0x55;
	public const byte OpLoadFunction = 0x56;
	public const byte OpLoadVirtualFunction = 0x57;
	public const byte OpNewArray = 0x60;
	public const byte OpStoreElement = 0x61;
	public const byte OpLoadElement = 0x62;
	public const byte OpArrayLength = 0x63;
	public const byte OpElementAddress = 0x64;
	public const byte OpFieldAddress = 0x65;
	public const byte OpStoreIndirect = 0x66;
	public const byte OpAllocate = 0x67;
	public const byte OpPointerAddress = 0x68;

	// Clause kinds of OpDeclareClause, as in CIL.
	public const byte ClauseCatch = 0;
	public const byte ClauseFilter = 1;
	public const byte ClauseFinally = 2;
	public const byte ClauseFault = 4;

	/// <summary>
	/// A machine over the bytecode at baseAddress, whose metadata tokens resolve in module.
	/// </summary>
	public StackMachine(Module module, long baseAddress)
	{
		this.module = module;
		this.baseAddress = baseAddress;
		ValueStack = new Stack<PrimitiveValue>();
		VariableSlots = new List<StackValue>();
		declaredBlocks = new List<Block>();
		EnteredBlocks = new Stack<Block>();
		JumpStack = new Stack<int>();
		allocations = new List<IntPtr>();
		handlers = new Dictionary<uint, OpcodeHandler>
		{
			[OpPushInt32] = () => PushValue(new Int32Value(ReadInt32())),
			[OpPushInt64] = () => PushValue(new Int64Value(ReadInt64())),
			[OpPushSingle] = () => PushValue(new SingleValue(ReadSingle())),
			[OpPushDouble] = () => PushValue(new DoubleValue(ReadDouble())),
			[OpPushString] = () => PushValue(new StringValue(ResolveString(PopValue().AsInt32()))),
			[OpPop] = DiscardValue,
			[OpLoadArguments] = LoadArguments,
			[OpDeclareLocal] = DeclareLocal,
			[OpLoadSlot] = LoadSlot,
			[OpLoadSlotAddress] = LoadSlotAddress,
			[OpStoreSlot] = StoreSlot,
			[OpLoadInt32FromMemory] = LoadInt32FromMemory,
			[OpAdd] = () => Binary((left, right) => Add(left, right, false, false)),
			[OpAddChecked] = () => Binary((left, right) => Add(left, right, true, false)),
			[OpAddCheckedUnsigned] = () => Binary((left, right) => Add(left, right, true, true)),
			[OpSub] = () => Binary((left, right) => Subtract(left, right, false, false)),
			[OpSubChecked] = () => Binary((left, right) => Subtract(left, right, true, false)),
			[OpSubCheckedUnsigned] = () => Binary((left, right) => Subtract(left, right, true, true)),
			[OpMul] = () => Binary((left, right) => Multiply(left, right, false, false)),
			[OpMulChecked] = () => Binary((left, right) => Multiply(left, right, true, false)),
			[OpMulCheckedUnsigned] = () => Binary((left, right) => Multiply(left, right, true, true)),
			[OpDiv] = () => Binary((left, right) => Divide(left, right, false)),
			[OpDivUnsigned] = () => Binary((left, right) => Divide(left, right, true)),
			[OpRem] = () => Binary((left, right) => Remainder(left, right, false)),
			[OpRemUnsigned] = () => Binary((left, right) => Remainder(left, right, true)),
			[OpAnd] = () => Binary(BitwiseAnd),
			[OpOr] = () => Binary(BitwiseOr),
			[OpXor] = () => Binary(BitwiseXor),
			[OpShl] = () => Binary(ShiftLeft),
			[OpShr] = () => Binary((value, shift) => ShiftRight(value, shift, false)),
			[OpShrUnsigned] = () => Binary((value, shift) => ShiftRight(value, shift, true)),
			[OpNeg] = () => PushValue(Negate(PopValue())),
			[OpNot] = () => PushValue(BitwiseNot(PopValue())),
			[OpCompare] = Compare,
			[OpCompareUnsigned] = CompareUnsigned,
			[OpConvert] = ConvertOperand,
			[OpConvertChecked] = () => ConvertChecked(false),
			[OpConvertCheckedUnsigned] = () => ConvertChecked(true),
			[OpCheckFinite] = CheckFiniteDouble,
			[OpJump] = Jump,
			[OpLeave] = Leave,
			[OpEndFinally] = EndFinally,
			[OpEndFilter] = EndFilter,
			[OpThrow] = ThrowObject,
			[OpRethrow] = RethrowPending,
			[OpDeclareClause] = DeclareClause,
			[OpEnterTry] = EnterTry,
			[OpCastClass] = CheckCast,
			[OpIsInstance] = IsInstance,
			[OpBox] = Box,
			[OpUnbox] = Unbox,
			[OpInitObject] = InitializeValueType,
			[OpLoadToken] = ResolveToken,
			[OpConstrained] = SetConstrainedType,
			[OpCall] = Call,
			[OpCallVirtual] = CallVirtual,
			[OpCallMethod] = CallMethod,
			[OpCallRoutine] = CallRoutine,
			[OpCallRoutineChecked] = CallRoutineChecked,
			[OpNewObject] = NewObject,
			[OpLoadFunction] = LoadFunction,
			[OpLoadVirtualFunction] = LoadVirtualFunction,
			[OpNewArray] = CreateArrayValue,
			[OpStoreElement] = StoreArrayElement,
			[OpLoadElement] = LoadArrayElement,
			[OpArrayLength] = PushArrayLength,
			[OpElementAddress] = PushArrayRef,
			[OpFieldAddress] = PushFieldReference,
			[OpStoreIndirect] = StoreIndirect,
			[OpAllocate] = AllocateNative,
			[OpPointerAddress] = PushPointerReference,
		};
	}

	/// <summary>
	/// Values are stored in primitive form, so a later Pop returns the converted value rather than
	/// the object pushed.
	/// </summary>
	private void PushValue(StackValue value)
	{
		this.ValueStack.Push(value.AsPrimitive());
	}

	private StackValue PopValue()
	{
		return this.ValueStack.Pop();
	}

	private StackValue PeekValue()
	{
		return this.ValueStack.Peek();
	}

	/// <summary>
	/// All reads are relative to baseAddress and advance ProgramCounter by the width read, so the
	/// caller must ensure the bytes exist there.
	/// </summary>
	private byte ReadByte()
	{
		IntPtr intPtr = new IntPtr(this.baseAddress + this.ProgramCounter);
		byte result = Marshal.ReadByte(intPtr);
		this.ProgramCounter += 1;
		return result;
	}

	private short ReadInt16()
	{
		IntPtr intPtr = new IntPtr(this.baseAddress + this.ProgramCounter);
		short result = Marshal.ReadInt16(intPtr);
		this.ProgramCounter += 2;
		return result;
	}

	private int ReadInt32()
	{
		IntPtr intPtr = new IntPtr(this.baseAddress + this.ProgramCounter);
		int result = Marshal.ReadInt32(intPtr);
		this.ProgramCounter += 4;
		return result;
	}

	private long ReadInt64()
	{
		IntPtr intPtr = new IntPtr(this.baseAddress + this.ProgramCounter);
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
	/// A clause is a kind byte and four 32-bit fields: try start, try end, handler offset, and the
	/// catch type token or filter offset. The reads must stay in this order because each advances
	/// ProgramCounter.
	/// </summary>
	private void DeclareClause()
	{
		byte kind = this.ReadByte();
		int tryStart = this.ReadInt32();
		int tryEnd = this.ReadInt32();
		int handlerOffset = this.ReadInt32();
		int typeTokenOrFilter = this.ReadInt32();
		Block block = null;
		// Blocks are found by matching both try start and try end; a linear scan keeps the first
		// match.
		for (int i = 0; i < this.declaredBlocks.Count; i++)
		{
			Block candidate = this.declaredBlocks[i];
			if (candidate.GetTryStart() == tryStart && candidate.GetTryEnd() == tryEnd)
			{
				block = candidate;
				break;
			}
		}
		if (block == null)
		{
			// A new block goes before the first existing block it compares less than, so
			// declaredBlocks stays ordered by Block.CompareTo; equal-ranking blocks keep arrival
			// order.
			block = new Block(tryStart, tryEnd);
			bool inserted = false;
			for (int j = 0; j < this.declaredBlocks.Count; j++)
			{
				Block other = this.declaredBlocks[j];
				if (block.CompareTo(other) < 0)
				{
					this.declaredBlocks.Insert(j, block);
					inserted = true;
					break;
				}
			}
			if (!inserted)
			{
				this.declaredBlocks.Add(block);
			}
		}
		block.Add(kind, handlerOffset, typeTokenOrFilter);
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
	private unsafe StackValue Add(StackValue left, StackValue right, bool checkOverflow, bool isUnsigned)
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
			object boxed = Pointer.Box(target, pointer.GetPointerType());
			return new PointerValue(boxed, pointer.GetPointerType());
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
			object boxed = Pointer.Box(target, pointer.GetPointerType());
			return new PointerValue(boxed, pointer.GetPointerType());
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
