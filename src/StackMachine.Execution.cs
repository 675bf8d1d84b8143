using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

public partial class StackMachine
{
	/// <summary>
	/// Pops a type token and then the value; the value must be non-null and its runtime type must
	/// equal the resolved value type exactly, so a subtype or a reference type throws.
	/// </summary>
	private void Unbox()
	{
		Type type = ResolveType(PopValue().AsInt32());
		StackValue value = PopValue();
		object obj = value.GetValue();
		if (obj == null)
		{
			throw new NullReferenceException();
		}

		if (!type.IsValueType || type != obj.GetType())
		{
			throw new InvalidCastException();
		}

		PushValue(value);
	}

	private void LoadInt32FromMemory()
	{
		uint offset = PopValue().AsUInt32();
		// The offset is read as unsigned, so a negative stack value becomes a large positive
		// offset from baseAddress.
		PushValue(new Int32Value(Marshal.ReadInt32(new IntPtr(baseAddress + offset))));
	}

	private void ResolveToken()
	{
		int token = PopValue().AsInt32();
		// The high byte of a metadata token selects its table; for example 0x06000012 >> 24 is
		// 0x06.
		int table = token >> 24;

		switch (table)
		{
			case 0x01:
			case 0x02:
			case 0x1B:
				PushValue(new StructValue(module.ModuleHandle.ResolveTypeHandle(token)));
				return;
			case 0x04:
				PushValue(new StructValue(module.ModuleHandle.ResolveFieldHandle(token)));
				return;
			case 0x06:
			case 0x2B:
				PushValue(new StructValue(module.ModuleHandle.ResolveMethodHandle(token)));
				return;
			// A 0x0A token may name either a field or a method, so field resolution is tried first
			// and any failure falls back to method resolution.
			case 0x0A:
				try
				{
					PushValue(new StructValue(module.ModuleHandle.ResolveFieldHandle(token)));
				}
				catch
				{
					PushValue(new StructValue(module.ModuleHandle.ResolveMethodHandle(token)));
				}
				return;
		}

		// Any table byte not listed above cannot be resolved here.
		throw new InvalidOperationException();
	}

	private void ThrowObject()
	{
		Exception ex = PopValue().GetValue() as Exception;
		// Values that are not exceptions, including null, throw ArgumentException instead of being
		// thrown.
		if (ex == null)
		{
			throw new ArgumentException();
		}

		throw ex;
	}

	/// <summary>
	/// Rethrows the stored exception object; with none stored the opcode throws
	/// InvalidOperationException.
	/// </summary>
	private void RethrowPending()
	{
		if (pendingException == null)
		{
			throw new InvalidOperationException();
		}

		throw pendingException;
	}

	/// <summary>
	/// Null passes or fails according to IsInstanceOf; on success the same value is pushed back
	/// unchanged.
	/// </summary>
	private void CheckCast()
	{
		Type type = ResolveType(PopValue().AsInt32());
		StackValue value = PopValue();

		if (!IsInstanceOf(value.GetValue(), type))
		{
			throw new InvalidCastException();
		}

		PushValue(value);
	}

	private void IsInstance()
	{
		Type type = ResolveType(PopValue().AsInt32());
		StackValue value = PopValue();

		// A value that is not an instance of the type becomes a null object value instead of
		// throwing.
		if (!IsInstanceOf(value.GetValue(), type))
		{
			value = new ObjectValue(null);
		}

		PushValue(value);
	}

	/// <summary>
	/// Non-convertible values are replaced by NaN without throwing; convertible values that are NaN
	/// or infinite throw OverflowException.
	/// </summary>
	private void CheckFiniteDouble()
	{
		StackValue value = PopValue();

		if (value.GetValue() is IConvertible)
		{
			double number = value.AsDouble();
			if (double.IsNaN(number) || double.IsInfinity(number))
			{
				throw new OverflowException();
			}
		}
		else
		{
			value = new DoubleValue(double.NaN);
		}

		PushValue(value);
	}

	unsafe private void AllocateNative()
	{
		StackValue size = PopValue();
		// Every block is recorded so FreeAllocations can release it when Invoke finishes; the
		// pushed pointer is only valid until then.
		IntPtr value = Marshal.AllocHGlobal(size.AsIntPtr());
		allocations.Add(value);

		void* pointer = value.ToPointer();
		PushValue(new ObjectValue(Pointer.Box(pointer, typeof(void*))));
	}

	private void FreeAllocations()
	{
		foreach (IntPtr allocation in allocations)
		{
			Marshal.FreeHGlobal(allocation);
		}
		allocations.Clear();
	}

	public object Invoke(object[] arguments, int programCounter)
	{
		ProgramCounter = programCounter;
		object returnValue;
		PushValue(new ArrayValue(arguments));

		try
		{
			while (true)
			{
				// Exceptions from a handler are caught per instruction and passed to Unwind, so
				// the loop continues at whatever state Unwind leaves rather than leaving Invoke.
				try
				{
					byte opcode = ReadByte();
					handlers[opcode].Invoke();
					// A program counter of zero after a handler runs ends the loop; the final
					// stack value is then the result.
					if (ProgramCounter == 0)
					{
						break;
					}
				}
				catch (Exception ex)
				{
					Unwind(ex);
				}
			}

			returnValue = PopValue().GetValue();
		}
		finally
		{
			// Runs even when Invoke throws, so every block from AllocateNative is released with
			// the call that made it.
			FreeAllocations();
		}

		return returnValue;
	}

	/// <summary>
	/// Passes ex to the entered blocks, innermost first, each clause in declared order. A catch
	/// whose type fits, or a filter, gets the exception on an emptied stack; a finally or fault
	/// runs, and its end passes the exception on. With no block left, ex leaves Invoke.
	/// </summary>
	private void Unwind(Exception ex)
	{
		pendingException = ex;
		ValueStack.Clear();
		while (EnteredBlocks.Count != 0)
		{
			List<HandlerClause> clauses = EnteredBlocks.Peek().GetClauses();
			// After a filter declines, the search goes on with the clause behind it.
			int next = clauses.IndexOf(CurrentFilter) + 1;
			CurrentFilter = null;
			for (int i = next; i < clauses.Count; i++)
			{
				HandlerClause clause = clauses[i];
				byte kind = clause.GetKind();
				if (kind == ClauseFilter)
				{
					CurrentFilter = clause;
					PushValue(new ObjectValue(ex));
					ProgramCounter = clause.GetTypeTokenOrFilter();
					return;
				}
				if (kind != ClauseCatch || ResolveType(clause.GetTypeTokenOrFilter()).IsInstanceOfType(ex))
				{
					EnteredBlocks.Pop();
					if (kind == ClauseCatch)
					{
						PushValue(new ObjectValue(ex));
					}
					ProgramCounter = clause.GetHandlerOffset();
					return;
				}
			}
			EnteredBlocks.Pop();
		}
		throw ex;
	}

	static StackMachine()
	{
		tokenCache = new Dictionary<int, object>();
		dynamicMethods = new Dictionary<MethodBase, DynamicMethod>();
	}

	private abstract class StackValue
	{
		public abstract StackValue Clone();

		public abstract object GetValue();

		public abstract void SetValue(object value);

		public virtual bool IsReference()
		{
			return false;
		}

		public virtual bool HasValue()
		{
			return GetValue() != null;
		}

		public virtual PrimitiveValue AsPrimitive()
		{
			throw new InvalidOperationException();
		}

		public virtual StackValue ToUnsignedValue()
		{
			return this;
		}

		public virtual Type GetClrType()
		{
			throw new InvalidOperationException();
		}

		public virtual TypeCode GetTypeCode()
		{
			throw new InvalidOperationException();
		}

		public virtual bool AsBoolean()
		{
			object value = GetValue();
			return System.Convert.ToBoolean(value);
		}

		public virtual sbyte AsSByte()
		{
			object value = GetValue();
			return System.Convert.ToSByte(value);
		}

		public virtual short AsInt16()
		{
			return System.Convert.ToInt16(GetValue());
		}

		public virtual int AsInt32()
		{
			object value = GetValue();
			return System.Convert.ToInt32(value);
		}

		public virtual long AsInt64()
		{
			object value = GetValue();
			return System.Convert.ToInt64(value);
		}

		public virtual char AsChar()
		{
			return System.Convert.ToChar(GetValue());
		}

		public virtual byte AsByte()
		{
			object value = GetValue();
			return System.Convert.ToByte(value);
		}

		public virtual ushort AsUInt16()
		{
			object value = GetValue();
			return System.Convert.ToUInt16(value);
		}

		public virtual uint AsUInt32()
		{
			return System.Convert.ToUInt32(GetValue());
		}

		public virtual ulong AsUInt64()
		{
			return System.Convert.ToUInt64(GetValue());
		}

		public virtual float AsSingle()
		{
			object value = GetValue();
			return System.Convert.ToSingle(value);
		}

		public virtual double AsDouble()
		{
			return System.Convert.ToDouble(GetValue());
		}

		public override string ToString()
		{
			object obj = GetValue();

			if (obj == null)
			{
				return null;
			}

			return System.Convert.ToString(obj);
		}

		public virtual IntPtr AsIntPtr()
		{
			throw new InvalidOperationException();
		}

		public virtual UIntPtr AsUIntPtr()
		{
			throw new InvalidOperationException();
		}

		public virtual object ConvertTo(Type type, bool unsignedSource)
		{
			throw new InvalidOperationException();
		}

		protected StackValue()
		{
		}
	}

	/// <summary>
	/// Base for primitive stack values: AsPrimitive returns the value itself, and subclasses
	/// replace TypeCode.Empty with their own code.
	/// </summary>
	private abstract class PrimitiveValue : StackValue
	{
		public override PrimitiveValue AsPrimitive()
		{
			return this;
		}

		public override TypeCode GetTypeCode()
		{
			return TypeCode.Empty;
		}
	}

	private sealed partial class Int32Value : PrimitiveValue
	{
		private int intValue;

		public Int32Value(int value)
		{
			intValue = value;
		}

		public override Type GetClrType()
		{
			return typeof(int);
		}

		public override TypeCode GetTypeCode()
		{
			return TypeCode.Int32;
		}

		public override StackValue Clone()
		{
			return new Int32Value(intValue);
		}

		public override object GetValue()
		{
			return intValue;
		}

		public override void SetValue(object value)
		{
			intValue = System.Convert.ToInt32(value);
		}

		public override bool AsBoolean()
		{
			return intValue != 0;
		}

		public override sbyte AsSByte()
		{
			return (sbyte)intValue;
		}

		public override short AsInt16()
		{
			return (short)intValue;
		}

		public override int AsInt32()
		{
			return intValue;
		}

		public override long AsInt64()
		{
			return intValue;
		}

		public override char AsChar()
		{
			return (char)intValue;
		}

		public override byte AsByte()
		{
			return (byte)intValue;
		}

		public override ushort AsUInt16()
		{
			return (ushort)intValue;
		}

		public override uint AsUInt32()
		{
			return (uint)intValue;
		}

		public override ulong AsUInt64()
		{
			// Goes through uint, so -1 becomes 4294967295 rather than sign-extending to
			// ulong.MaxValue.
			return (uint)intValue;
		}

		public override float AsSingle()
		{
			return intValue;
		}

		public override double AsDouble()
		{
			return intValue;
		}

		public override IntPtr AsIntPtr()
		{
			return new IntPtr(intValue);
		}

		public override UIntPtr AsUIntPtr()
		{
			return new UIntPtr((uint)intValue);
		}

		public override StackValue ToUnsignedValue()
		{
			return new UInt32Value((uint)intValue);
		}

		/// <summary>
		/// Checked narrowing: with unsignedSource the 32 bits are first read as uint, so -1 becomes
		/// 4294967295 and then overflows any narrower target.
		/// </summary>
		public override object ConvertTo(Type type, bool unsignedSource)
		{
			if (type == typeof(IntPtr))
			{
				if (IntPtr.Size == 4)
				{
					if (!unsignedSource)
					{
						return new IntPtr(intValue);
					}

					// On 32-bit the unsigned reading must fit a signed 32-bit pointer, so a value
					// such as 0x80000000 throws OverflowException instead of wrapping negative.
					return new IntPtr(checked((int)(uint)intValue));
				}

				if (!unsignedSource)
				{
					return new IntPtr((long)intValue);
				}

				// Zero-extends through uint, so -1 read as unsigned becomes 0xFFFFFFFF rather than
				// -1.
				return new IntPtr((long)(uint)intValue);
			}

			if (type == typeof(UIntPtr))
			{
				uint pointerValue;

				if (!unsignedSource)
				{
					pointerValue = checked((uint)intValue);
				}
				else
				{
					pointerValue = (uint)intValue;
				}

				return new UIntPtr(pointerValue);
			}

			switch (Type.GetTypeCode(type))
			{
				case TypeCode.SByte:
					{
						sbyte result;
						if (!unsignedSource)
						{
							result = checked((sbyte)intValue);
						}
						else
						{
							result = checked((sbyte)(uint)intValue);
						}
						return result;
					}
				case TypeCode.Byte:
					{
						byte result;
						if (!unsignedSource)
						{
							result = checked((byte)intValue);
						}
						else
						{
							result = checked((byte)(uint)intValue);
						}
						return result;
					}
				case TypeCode.Int16:
					{
						short result;
						if (!unsignedSource)
						{
							result = checked((short)intValue);
						}
						else
						{
							result = checked((short)(uint)intValue);
						}
						return result;
					}
				case TypeCode.UInt16:
					{
						ushort result;
						if (!unsignedSource)
						{
							result = checked((ushort)intValue);
						}
						else
						{
							result = checked((ushort)(uint)intValue);
						}
						return result;
					}
				case TypeCode.Int32:
					{
						int result;
						if (!unsignedSource)
						{
							result = intValue;
						}
						else
						{
							result = checked((int)(uint)intValue);
						}
						return result;
					}
				case TypeCode.UInt32:
					{
						uint result;
						if (!unsignedSource)
						{
							result = checked((uint)intValue);
						}
						else
						{
							result = (uint)intValue;
						}
						return result;
					}
				case TypeCode.Int64:
					{
						long result;
						if (!unsignedSource)
						{
							result = intValue;
						}
						else
						{
							result = (uint)intValue;
						}
						return result;
					}
				// For UInt64 a negative signed source throws OverflowException.
				case TypeCode.UInt64:
					{
						ulong result;
						if (!unsignedSource)
						{
							result = checked((ulong)intValue);
						}
						else
						{
							result = (uint)intValue;
						}
						return result;
					}
				case TypeCode.Double:
					{
						double result;
						if (!unsignedSource)
						{
							result = intValue;
						}
						else
						{
							result = (uint)intValue;
						}
						return result;
					}
			}

			throw new ArgumentException();
		}
	}

	private sealed partial class Int64Value : PrimitiveValue
	{
		private long int64Value;

		public override Type GetClrType()
		{
			return typeof(long);
		}

		public override TypeCode GetTypeCode()
		{
			return TypeCode.Int64;
		}

		public override StackValue ToUnsignedValue()
		{
			return new UInt64Value((ulong)int64Value);
		}


		public Int64Value(long value)
		{
			int64Value = value;
		}

		public override StackValue Clone()
		{
			return new Int64Value(int64Value);
		}

		public override object GetValue()
		{
			return int64Value;
		}

		public override void SetValue(object value)
		{
			int64Value = Convert.ToInt64(value);
		}

		public override bool AsBoolean()
		{
			return int64Value != 0L;
		}

		public override char AsChar()
		{
			return (char)int64Value;
		}

		public override byte AsByte()
		{
			return (byte)int64Value;
		}

		public override sbyte AsSByte()
		{
			return (sbyte)int64Value;
		}

		public override short AsInt16()
		{
			return (short)int64Value;
		}

		public override int AsInt32()
		{
			return (int)int64Value;
		}

		public override long AsInt64()
		{
			return int64Value;
		}

		public override ushort AsUInt16()
		{
			return (ushort)int64Value;
		}

		public override uint AsUInt32()
		{
			return (uint)int64Value;
		}

		public override ulong AsUInt64()
		{
			return (ulong)int64Value;
		}

		public override float AsSingle()
		{
			return int64Value;
		}

		public override double AsDouble()
		{
			return int64Value;
		}

		public override IntPtr AsIntPtr()
		{
			// On a 32-bit process the IntPtr(long) constructor throws when the value is out of int
			// range, so it is cut to its low 32 bits first.
			long value = IntPtr.Size != 4 ? int64Value : (int)int64Value;
			return new IntPtr(value);
		}

		public override UIntPtr AsUIntPtr()
		{
			// UIntPtr(ulong) likewise throws on 32-bit for values above uint.MaxValue, so only the
			// low 32 bits are kept.
			long value = UIntPtr.Size == 4 ? (uint)int64Value : int64Value;
			return new UIntPtr((ulong)value);
		}

		public override object ConvertTo(Type type, bool unsigned)
		{
			if (type == typeof(IntPtr))
			{
				// An unsigned reading of a negative long exceeds long.MaxValue and throws; -1
				// fails here.
				long value = unsigned ? checked((long)(ulong)int64Value) : int64Value;
				return new IntPtr(value);
			}
			if (type == typeof(UIntPtr))
			{
				ulong value = unsigned ? (ulong)int64Value : checked((ulong)int64Value);
				return new UIntPtr(value);
			}
			switch (Type.GetTypeCode(type))
			{
				case TypeCode.SByte:
					return unsigned ? checked((sbyte)(ulong)int64Value) : checked((sbyte)int64Value);
				case TypeCode.Byte:
					return unsigned ? checked((byte)(ulong)int64Value) : checked((byte)int64Value);
				case TypeCode.Int16:
					return unsigned ? checked((short)(ulong)int64Value) : checked((short)int64Value);
				case TypeCode.UInt16:
					return unsigned ? checked((ushort)(uint)int64Value) : checked((ushort)int64Value);
				case TypeCode.Int32:
					return unsigned ? checked((int)(ulong)int64Value) : checked((int)int64Value);
				case TypeCode.UInt32:
					return unsigned ? checked((uint)(ulong)int64Value) : checked((uint)int64Value);
				case TypeCode.Int64:
					return unsigned ? checked((long)(ulong)int64Value) : int64Value;
				case TypeCode.UInt64:
					return unsigned ? (ulong)int64Value : checked((ulong)int64Value);
				case TypeCode.Double:
					return unsigned ? (double)(ulong)int64Value : (double)int64Value;
				default:
					throw new ArgumentException();
			}
		}
	}
}
