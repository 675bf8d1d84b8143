/*
 * Implements the binary arithmetic and bitwise steps of StackMachine over StackValue operands.
 * Most operations ask GetPromotedTypeCode for the operands' common type and switch on it. For
 * Int32 and Int64, both operands are read as signed or unsigned values of that width. For Single
 * and Double, operands pass through ToUnsignedValue first when the unsigned flag is set. Unhandled
 * type codes throw InvalidOperationException, and each result is a new StackValue wrapping the
 * computed number.
 */
using System;
using System.Reflection;

public partial class StackMachine
{
	/// <summary>
	/// Besides numeric subtraction, the UInt32 and UInt64 promoted codes are handled as pointer
	/// results: the integer difference itself becomes the address of a new boxed pointer.
	/// </summary>
	private unsafe StackValue Subtract(StackValue left, StackValue right, bool checkOverflow, bool isUnsigned)
	{
		TypeCode commonType = GetPromotedTypeCode(left, right);
		switch (commonType)
		{
		case TypeCode.Int32:
		{
			int result;
			if (isUnsigned)
			{
				uint a = left.AsUInt32();
				uint b = right.AsUInt32();
				// Unsigned subtraction wraps in uint and the bits are reinterpreted as int, so 1u
				// - 2u gives 0xFFFFFFFF, stored as -1; inside checked the same case throws
				// OverflowException instead.
				result = (int)(checkOverflow ? checked(a - b) : a - b);
			}
			else
			{
				int a = left.AsInt32();
				int b = right.AsInt32();
				result = checkOverflow ? checked(a - b) : a - b;
			}
			return new Int32Value(result);
		}
		case TypeCode.Int64:
		{
			long result;
			if (isUnsigned)
			{
				ulong a = left.AsUInt64();
				ulong b = right.AsUInt64();
				result = (long)(checkOverflow ? checked(a - b) : a - b);
			}
			else
			{
				long a = left.AsInt64();
				long b = right.AsInt64();
				result = checkOverflow ? checked(a - b) : a - b;
			}
			return new Int64Value(result);
		}
		case TypeCode.Single:
		{
			float a = (isUnsigned ? left.ToUnsignedValue() : left).AsSingle();
			float b = (isUnsigned ? right.ToUnsignedValue() : right).AsSingle();
			return new SingleValue(a - b);
		}
		case TypeCode.Double:
		{
			double a = (isUnsigned ? left.ToUnsignedValue() : left).AsDouble();
			double b = (isUnsigned ? right.ToUnsignedValue() : right).AsDouble();
			return new DoubleValue(a - b);
		}
		case TypeCode.UInt32:
		{
			int offset;
			if (isUnsigned)
			{
				uint a = left.AsUInt32();
				uint b = right.AsUInt32();
				offset = (int)(checkOverflow ? checked(a - b) : a - b);
			}
			else
			{
				int a = left.AsInt32();
				int b = right.AsInt32();
				offset = checkOverflow ? checked(a - b) : a - b;
			}
			// The result's pointer type comes from left when left's code equals commonType,
			// otherwise from right.
			PointerValue pointer = left.GetTypeCode() != commonType ? (PointerValue)right : (PointerValue)left;
			IntPtr address = new IntPtr(offset);
			// Pointer.Box pairs the raw address with its pointer type so it can be held as an
			// object inside the PointerValue.
			object boxed = Pointer.Box(address.ToPointer(), pointer.GetPointerType());
			return new PointerValue(boxed, pointer.GetPointerType());
		}
		case TypeCode.UInt64:
		{
			long offset;
			if (isUnsigned)
			{
				ulong a = left.AsUInt64();
				ulong b = right.AsUInt64();
				offset = (long)(checkOverflow ? checked(a - b) : a - b);
			}
			else
			{
				long a = left.AsInt64();
				long b = right.AsInt64();
				offset = checkOverflow ? checked(a - b) : a - b;
			}
			PointerValue pointer = left.GetTypeCode() != commonType ? (PointerValue)right : (PointerValue)left;
			IntPtr address = new IntPtr(offset);
			object boxed = Pointer.Box(address.ToPointer(), pointer.GetPointerType());
			return new PointerValue(boxed, pointer.GetPointerType());
		}
		default:
			throw new InvalidOperationException();
		}
	}

	private StackValue Multiply(StackValue left, StackValue right, bool checkOverflow, bool isUnsigned)
	{
		switch (GetPromotedTypeCode(left, right))
		{
		case TypeCode.Int32:
		{
			int result;
			if (isUnsigned)
			{
				uint a = left.AsUInt32();
				uint b = right.AsUInt32();
				result = (int)(checkOverflow ? checked(a * b) : a * b);
			}
			else
			{
				int a = left.AsInt32();
				int b = right.AsInt32();
				result = checkOverflow ? checked(a * b) : a * b;
			}
			return new Int32Value(result);
		}
		case TypeCode.Int64:
		{
			long result;
			if (isUnsigned)
			{
				ulong a = left.AsUInt64();
				ulong b = right.AsUInt64();
				result = (long)(checkOverflow ? checked(a * b) : a * b);
			}
			else
			{
				long a = left.AsInt64();
				long b = right.AsInt64();
				result = checkOverflow ? checked(a * b) : a * b;
			}
			return new Int64Value(result);
		}
		case TypeCode.Single:
		{
			float a = (isUnsigned ? left.ToUnsignedValue() : left).AsSingle();
			float b = (isUnsigned ? right.ToUnsignedValue() : right).AsSingle();
			// a * b is evaluated as float, widened to double, then narrowed back to float for the
			// SingleValue.
			double product = a * b;
			return new SingleValue((float)product);
		}
		case TypeCode.Double:
		{
			double a = (isUnsigned ? left.ToUnsignedValue() : left).AsDouble();
			double b = (isUnsigned ? right.ToUnsignedValue() : right).AsDouble();
			return new DoubleValue(a * b);
		}
		default:
			throw new InvalidOperationException();
		}
	}

	/// <summary>
	/// There is no overflow flag: integer division by zero throws DivideByZeroException, and
	/// int.MinValue / -1 throws OverflowException even outside checked; floating division yields
	/// infinity or NaN instead.
	/// </summary>
	private StackValue Divide(StackValue left, StackValue right, bool isUnsigned)
	{
		switch (GetPromotedTypeCode(left, right))
		{
		case TypeCode.Int32:
		{
			int result;
			if (isUnsigned)
			{
				uint a = left.AsUInt32();
				uint b = right.AsUInt32();
				// Unsigned division sees the full 32-bit range: 0xFFFFFFFF / 2 is 0x7FFFFFFF,
				// where the signed path reads -1 / 2 and gives 0.
				result = (int)(a / b);
			}
			else
			{
				int a = left.AsInt32();
				int b = right.AsInt32();
				result = a / b;
			}
			return new Int32Value(result);
		}
		case TypeCode.Int64:
		{
			long result;
			if (isUnsigned)
			{
				ulong a = left.AsUInt64();
				ulong b = right.AsUInt64();
				result = (long)(a / b);
			}
			else
			{
				long a = left.AsInt64();
				long b = right.AsInt64();
				result = a / b;
			}
			return new Int64Value(result);
		}
		case TypeCode.Single:
		{
			float a = (isUnsigned ? left.ToUnsignedValue() : left).AsSingle();
			float b = (isUnsigned ? right.ToUnsignedValue() : right).AsSingle();
			return new SingleValue(a / b);
		}
		case TypeCode.Double:
		{
			double a = (isUnsigned ? left.ToUnsignedValue() : left).AsDouble();
			double b = (isUnsigned ? right.ToUnsignedValue() : right).AsDouble();
			return new DoubleValue(a / b);
		}
		default:
			throw new InvalidOperationException();
		}
	}

	private StackValue Remainder(StackValue left, StackValue right, bool isUnsigned)
	{
		// Only the left operand's type code chooses the width, so floating operands reach the
		// default case and throw.
		switch (left.GetTypeCode())
		{
		case TypeCode.Int32:
			// Signed % keeps the dividend's sign, so -7 % 3 is -1; the unsigned path reads -7 as
			// 4294967289 and yields 4294967289 % 3 = 0.
			if (isUnsigned)
			{
				uint a = left.AsUInt32();
				uint b = right.AsUInt32();
				return new Int32Value((int)(a % b));
			}
			return new Int32Value(left.AsInt32() % right.AsInt32());
		case TypeCode.Int64:
			if (isUnsigned)
			{
				ulong a = left.AsUInt64();
				ulong b = right.AsUInt64();
				return new Int64Value((long)(a % b));
			}
			return new Int64Value(left.AsInt64() % right.AsInt64());
		default:
			throw new InvalidOperationException();
		}
	}

	private StackValue BitwiseXor(StackValue left, StackValue right)
	{
		switch (GetPromotedTypeCode(left, right))
		{
		case TypeCode.Int32:
			return new Int32Value(left.AsInt32() ^ right.AsInt32());
		case TypeCode.Int64:
			return new Int64Value(left.AsInt64() ^ right.AsInt64());
		case TypeCode.Single:
			// Floating operands do not combine bits; the result depends only on pointer size: NaN
			// in a 4-byte process, zero in an 8-byte one.
			return new SingleValue(IntPtr.Size == 4 ? float.NaN : 0f);
		case TypeCode.Double:
			return new DoubleValue(IntPtr.Size == 4 ? double.NaN : 0d);
		default:
			throw new InvalidOperationException();
		}
	}
}
