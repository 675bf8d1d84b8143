using System;
using System.Reflection;

public partial class ArithmeticEvaluator
{
	/// <summary>
	/// Both operands are converted to one common type first; any type code not handled below throws
	/// InvalidOperationException.
	/// </summary>
	private unsafe Operand Subtract(Operand left, Operand right, bool checkOverflow, bool isUnsigned)
	{
		TypeCode commonType = ResolveCommonType(left, right);
		switch (commonType)
		{
		case TypeCode.Int32:
		{
			int result;
			if (isUnsigned)
			{
				uint a = left.ToUInt32();
				uint b = right.ToUInt32();
				// Checked unsigned subtraction throws OverflowException when b > a; unchecked
				// wraps, e.g. 1 - 2 gives 0xFFFFFFFF, read back as int -1.
				result = (int)(checkOverflow ? checked(a - b) : a - b);
			}
			else
			{
				int a = left.ToInt322();
				int b = right.ToInt322();
				result = checkOverflow ? checked(a - b) : a - b;
			}
			return new Int32Holder(result);
		}
		case TypeCode.Int64:
		{
			long result;
			if (isUnsigned)
			{
				ulong a = left.ToUInt64();
				ulong b = right.ToUInt64();
				result = (long)(checkOverflow ? checked(a - b) : a - b);
			}
			else
			{
				long a = left.ToInt642();
				long b = right.ToInt642();
				result = checkOverflow ? checked(a - b) : a - b;
			}
			return new Int64Holder(result);
		}
		case TypeCode.Single:
		{
			float a = (isUnsigned ? left.Normalize() : left).ToSingle();
			float b = (isUnsigned ? right.Normalize() : right).ToSingle();
			return new FloatValue(a - b);
		}
		case TypeCode.Double:
		{
			double a = (isUnsigned ? left.Normalize() : left).ToDouble();
			double b = (isUnsigned ? right.Normalize() : right).ToDouble();
			return new DoubleValue(a - b);
		}
		// A UInt32 or UInt64 common type is treated as a pointer, and the integer difference
		// becomes the new address.
		case TypeCode.UInt32:
		{
			int offset;
			if (isUnsigned)
			{
				uint a = left.ToUInt32();
				uint b = right.ToUInt32();
				offset = (int)(checkOverflow ? checked(a - b) : a - b);
			}
			else
			{
				int a = left.ToInt322();
				int b = right.ToInt322();
				offset = checkOverflow ? checked(a - b) : a - b;
			}
			// The pointer operand supplies the pointee type; if left's type code differs from the
			// common type, right is taken as the pointer.
			PointerValue pointer = left.GetTypeCode() != commonType ? (PointerValue)right : (PointerValue)left;
			IntPtr address = new IntPtr(offset);
			// Pointer.Box takes a raw void*, which is why this method is unsafe.
			object boxed = Pointer.Box(address.ToPointer(), pointer.GetStoredType());
			return new PointerValue(boxed, pointer.GetStoredType());
		}
		case TypeCode.UInt64:
		{
			long offset;
			if (isUnsigned)
			{
				ulong a = left.ToUInt64();
				ulong b = right.ToUInt64();
				offset = (long)(checkOverflow ? checked(a - b) : a - b);
			}
			else
			{
				long a = left.ToInt642();
				long b = right.ToInt642();
				offset = checkOverflow ? checked(a - b) : a - b;
			}
			PointerValue pointer = left.GetTypeCode() != commonType ? (PointerValue)right : (PointerValue)left;
			IntPtr address = new IntPtr(offset);
			object boxed = Pointer.Box(address.ToPointer(), pointer.GetStoredType());
			return new PointerValue(boxed, pointer.GetStoredType());
		}
		default:
			throw new InvalidOperationException();
		}
	}

	private Operand Multiply(Operand left, Operand right, bool checkOverflow, bool isUnsigned)
	{
		switch (ResolveCommonType(left, right))
		{
		case TypeCode.Int32:
		{
			int result;
			if (isUnsigned)
			{
				uint a = left.ToUInt32();
				uint b = right.ToUInt32();
				result = (int)(checkOverflow ? checked(a * b) : a * b);
			}
			else
			{
				int a = left.ToInt322();
				int b = right.ToInt322();
				result = checkOverflow ? checked(a * b) : a * b;
			}
			return new Int32Holder(result);
		}
		case TypeCode.Int64:
		{
			long result;
			if (isUnsigned)
			{
				ulong a = left.ToUInt64();
				ulong b = right.ToUInt64();
				result = (long)(checkOverflow ? checked(a * b) : a * b);
			}
			else
			{
				long a = left.ToInt642();
				long b = right.ToInt642();
				result = checkOverflow ? checked(a * b) : a * b;
			}
			return new Int64Holder(result);
		}
		case TypeCode.Single:
		{
			float a = (isUnsigned ? left.Normalize() : left).ToSingle();
			float b = (isUnsigned ? right.Normalize() : right).ToSingle();
			// A float product is returned as a DoubleValue.
			double product = a * b;
			return new DoubleValue(product);
		}
		case TypeCode.Double:
		{
			double a = (isUnsigned ? left.Normalize() : left).ToDouble();
			double b = (isUnsigned ? right.Normalize() : right).ToDouble();
			return new DoubleValue(a * b);
		}
		default:
			throw new InvalidOperationException();
		}
	}

	private Operand Divide(Operand left, Operand right, bool isUnsigned)
	{
		switch (ResolveCommonType(left, right))
		{
		case TypeCode.Int32:
		{
			int result;
			if (isUnsigned)
			{
				uint a = left.ToUInt32();
				uint b = right.ToUInt32();
				// A zero divisor throws DivideByZeroException here and in every integer case
				// below.
				result = (int)(a / b);
			}
			else
			{
				int a = left.ToInt322();
				int b = right.ToInt322();
				result = a / b;
			}
			return new Int32Holder(result);
		}
		case TypeCode.Int64:
		{
			long result;
			if (isUnsigned)
			{
				ulong a = left.ToUInt64();
				ulong b = right.ToUInt64();
				result = (long)(a / b);
			}
			else
			{
				long a = left.ToInt642();
				long b = right.ToInt642();
				result = a / b;
			}
			return new Int64Holder(result);
		}
		case TypeCode.Single:
		{
			float a = (isUnsigned ? left.Normalize() : left).ToSingle();
			float b = (isUnsigned ? right.Normalize() : right).ToSingle();
			// Float division by zero gives infinity or NaN and does not throw.
			return new FloatValue(a / b);
		}
		case TypeCode.Double:
		{
			double a = (isUnsigned ? left.Normalize() : left).ToDouble();
			double b = (isUnsigned ? right.Normalize() : right).ToDouble();
			return new DoubleValue(a / b);
		}
		default:
			throw new InvalidOperationException();
		}
	}

	private Operand Remainder(Operand left, Operand right, bool isUnsigned)
	{
		// Dispatch uses only the left operand's type code, so right is converted to left's width;
		// float operands throw.
		switch (left.GetTypeCode())
		{
		case TypeCode.Int32:
			if (isUnsigned)
			{
				uint a = left.ToUInt32();
				uint b = right.ToUInt32();
				return new Int32Holder((int)(a % b));
			}
			return new Int32Holder(left.ToInt322() % right.ToInt322());
		case TypeCode.Int64:
			if (isUnsigned)
			{
				ulong a = left.ToUInt64();
				ulong b = right.ToUInt64();
				return new Int64Holder((long)(a % b));
			}
			return new Int64Holder(left.ToInt642() % right.ToInt642());
		default:
			throw new InvalidOperationException();
		}
	}

	private Operand BitwiseXor(Operand left, Operand right)
	{
		switch (ResolveCommonType(left, right))
		{
		case TypeCode.Int32:
			return new Int32Holder(left.ToInt322() ^ right.ToInt322());
		case TypeCode.Int64:
			return new Int64Holder(left.ToInt642() ^ right.ToInt642());
		case TypeCode.Single:
			// For float types the result ignores both operands: NaN in a 32-bit process
			// (IntPtr.Size == 4), otherwise zero.
			return new FloatValue(IntPtr.Size == 4 ? float.NaN : 0f);
		case TypeCode.Double:
			return new DoubleValue(IntPtr.Size == 4 ? double.NaN : 0d);
		default:
			throw new InvalidOperationException();
		}
	}
}
