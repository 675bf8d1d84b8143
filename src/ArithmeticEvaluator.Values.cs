/*
 * Holders that wrap one int, long, float or double value and convert it to other primitive CLR
 * types. The ToXxx methods use plain casts in the default unchecked context, so out-of-range
 * values keep only their low bits or saturate. ConvertTo instead uses checked casts that throw
 * OverflowException, and its unsigned flag routes the value through uint or ulong first. Clone
 * returns an independent holder, and SetValue replaces the stored value in place.
 */
using System;

public partial class ArithmeticEvaluator
{
	private sealed partial class Int32Holder : PrimitiveValue
	{
		/// <summary>
		/// Inside checked(...), the inner cast through uint is also checked, so with unsigned set a
		/// negative intValue throws for every narrowing target. Plain widening casts outside
		/// checked reinterpret the bits instead: -1 becomes 4294967295 for Int64, UInt64 and
		/// Double.
		/// </summary>
		public override object ConvertTo(Type type, bool unsigned)
		{
			if (type == typeof(IntPtr))
			{
				if (IntPtr.Size == 4)
				{
					// On a 4-byte platform, a non-negative value round-trips through uint
					// unchanged, and with unsigned set any negative value throws.
					int narrow = unsigned ? checked((int)(uint)intValue) : intValue;
					return new IntPtr(narrow);
				}
				// A long holds every uint value, so the 8-byte case needs no check.
				long wide = unsigned ? (long)(uint)intValue : intValue;
				return new IntPtr(wide);
			}
			if (type == typeof(UIntPtr))
			{
				// Unsigned reinterprets the bits, so -5 becomes 4294967291. Signed throws for any
				// negative value.
				uint value = unsigned ? (uint)intValue : checked((uint)intValue);
				return new UIntPtr(value);
			}
			switch (Type.GetTypeCode(type))
			{
				case TypeCode.SByte:
					// Example: intValue 200 fits neither sbyte path and throws, while -1 passes
					// only when unsigned is false.
					return unsigned ? checked((sbyte)(uint)intValue) : checked((sbyte)intValue);
				case TypeCode.Byte:
					return unsigned ? checked((byte)(uint)intValue) : checked((byte)intValue);
				case TypeCode.Int16:
					return unsigned ? checked((short)(uint)intValue) : checked((short)intValue);
				case TypeCode.UInt16:
					return unsigned ? checked((ushort)(uint)intValue) : checked((ushort)intValue);
				case TypeCode.Int32:
					return unsigned ? checked((int)(uint)intValue) : intValue;
				case TypeCode.UInt32:
					return unsigned ? (uint)intValue : checked((uint)intValue);
				case TypeCode.Int64:
					return unsigned ? (long)(uint)intValue : (long)intValue;
				case TypeCode.UInt64:
					return unsigned ? (ulong)(uint)intValue : checked((ulong)intValue);
				case TypeCode.Double:
					return unsigned ? (double)(uint)intValue : (double)intValue;
				default:
					// Any target type other than the pointer types and the listed TypeCodes is
					// rejected here, including Single, Char and Boolean.
					throw new ArgumentException();
			}
		}
	}

	private sealed class Int64Holder : PrimitiveValue
	{
		private long longValue;

		public Int64Holder(long value)
		{
			longValue = value;
		}

		public override Type GetClrType()
		{
			return typeof(long);
		}

		public override TypeCode GetTypeCode()
		{
			return TypeCode.Int64;
		}

		/// <summary>
		/// Reinterprets the 64 bits, so -1 becomes ulong.MaxValue.
		/// </summary>
		public override Operand ToUnsignedValue()
		{
			return new UInt64Value((ulong)longValue);
		}

		public override Operand Clone()
		{
			return new Int64Holder(longValue);
		}

		public override object GetValue()
		{
			return longValue;
		}

		public override void SetValue(object value)
		{
			// Convert.ToInt64 accepts any IConvertible value and throws when it is out of range.
			longValue = Convert.ToInt64(value);
		}

		public override bool ToBoolean()
		{
			return longValue != 0L;
		}

		public override char ToChar()
		{
			// The ToXxx casts keep only the low-order bits: 300 gives 44 from ToByte, and
			// 0x100000041 gives 65 from ToInt32.
			return (char)longValue;
		}

		public override byte ToByte()
		{
			return (byte)longValue;
		}

		public override sbyte ToSByte()
		{
			return (sbyte)longValue;
		}

		public override short ToInt16()
		{
			return (short)longValue;
		}

		public override int ToInt32()
		{
			return (int)longValue;
		}

		public override long ToInt64()
		{
			return longValue;
		}

		public override ushort ToUInt16()
		{
			return (ushort)longValue;
		}

		public override uint ToUInt32()
		{
			return (uint)longValue;
		}

		public override ulong ToUInt64()
		{
			return (ulong)longValue;
		}

		public override float ToSingle()
		{
			// Above 2^24 in magnitude, the implicit widening to float can round off low digits.
			return longValue;
		}

		public override double ToDouble()
		{
			return longValue;
		}

		public override IntPtr ToIntPtr()
		{
			// On 4-byte platforms the value is cut to its low 32 bits first, so the IntPtr
			// constructor never receives a value it cannot hold.
			long value = IntPtr.Size != 4 ? longValue : (int)longValue;
			return new IntPtr(value);
		}

		public override UIntPtr ToUIntPtr()
		{
			long value = UIntPtr.Size == 4 ? (uint)longValue : longValue;
			return new UIntPtr((ulong)value);
		}

		public override object ConvertTo(Type type, bool unsigned)
		{
			if (type == typeof(IntPtr))
			{
				// With unsigned set, a negative longValue fails the checked cast to ulong and
				// throws. A non-negative value passes unchanged.
				long value = unsigned ? checked((long)(ulong)longValue) : longValue;
				return new IntPtr(value);
			}
			if (type == typeof(UIntPtr))
			{
				ulong value = unsigned ? (ulong)longValue : checked((ulong)longValue);
				return new UIntPtr(value);
			}
			switch (Type.GetTypeCode(type))
			{
				case TypeCode.SByte:
					return unsigned ? checked((sbyte)(ulong)longValue) : checked((sbyte)longValue);
				case TypeCode.Byte:
					return unsigned ? checked((byte)(ulong)longValue) : checked((byte)longValue);
				case TypeCode.Int16:
					return unsigned ? checked((short)(ulong)longValue) : checked((short)longValue);
				case TypeCode.UInt16:
					return unsigned ? checked((ushort)(uint)longValue) : checked((ushort)longValue);
				case TypeCode.Int32:
					return unsigned ? checked((int)(ulong)longValue) : checked((int)longValue);
				case TypeCode.UInt32:
					return unsigned ? checked((uint)(ulong)longValue) : checked((uint)longValue);
				case TypeCode.Int64:
					return unsigned ? checked((long)(ulong)longValue) : longValue;
				case TypeCode.UInt64:
					return unsigned ? (ulong)longValue : checked((ulong)longValue);
				case TypeCode.Double:
					// Reinterpreting as ulong before widening turns -1 into about
					// 1.8446744073709552E19.
					return unsigned ? (double)(ulong)longValue : (double)longValue;
				default:
					throw new ArgumentException();
			}
		}
	}

	private sealed partial class FloatValue : PrimitiveValue
	{
		private float floatValue;

		public override Type GetClrType()
		{
			return typeof(float);
		}

		public override TypeCode GetTypeCode()
		{
			return TypeCode.Single;
		}

		public override Operand Clone()
		{
			return new FloatValue(floatValue);
		}

		public override object GetValue()
		{
			return floatValue;
		}

		public override void SetValue(object value)
		{
			floatValue = Convert.ToSingle(value);
		}

		public override bool ToBoolean()
		{
			// Convert.ToBoolean is true for every nonzero value, NaN included.
			return Convert.ToBoolean(floatValue);
		}

		public override sbyte ToSByte()
		{
			return (sbyte)floatValue;
		}

		public override short ToInt16()
		{
			return (short)floatValue;
		}

		public override int ToInt32()
		{
			return (int)floatValue;
		}

		public override long ToInt64()
		{
			return (long)floatValue;
		}

		public override char ToChar()
		{
			// Going through ushort gives char a 16-bit code unit.
			return (char)(ushort)floatValue;
		}

		public override byte ToByte()
		{
			return (byte)floatValue;
		}

		public override ushort ToUInt16()
		{
			return (ushort)floatValue;
		}

		public override uint ToUInt32()
		{
			return (uint)floatValue;
		}

		public override ulong ToUInt64()
		{
			return (ulong)floatValue;
		}

		public override float ToSingle()
		{
			return floatValue;
		}

		public override double ToDouble()
		{
			return floatValue;
		}

		public override IntPtr ToIntPtr()
		{
			long value = IntPtr.Size != 4 ? (long)floatValue : (int)floatValue;
			return new IntPtr(value);
		}

		public override UIntPtr ToUIntPtr()
		{
			ulong value = IntPtr.Size != 4 ? (ulong)floatValue : (uint)floatValue;
			return new UIntPtr(value);
		}

		public override object ConvertTo(Type type, bool unsigned)
		{
			if (type == typeof(IntPtr))
			{
				// Checked float-to-integer casts truncate toward zero (3.7f becomes 3) and throw
				// on NaN, infinity or out-of-range values.
				return new IntPtr(checked((long)floatValue));
			}
			if (type == typeof(UIntPtr))
			{
				return new UIntPtr(checked((ulong)floatValue));
			}
			switch (Type.GetTypeCode(type))
			{
				case TypeCode.SByte:
					// With unsigned set, the value must first fit uint inside the checked
					// expression, so -1.5f throws even though -1 fits sbyte.
					return unsigned ? checked((sbyte)(uint)floatValue) : checked((sbyte)floatValue);
				case TypeCode.Byte:
					return checked((byte)floatValue);
				case TypeCode.Int16:
					return unsigned ? checked((short)(uint)floatValue) : checked((short)floatValue);
				case TypeCode.UInt16:
					return checked((ushort)floatValue);
				case TypeCode.Int32:
					return checked((int)floatValue);
				case TypeCode.UInt32:
					return checked((uint)floatValue);
				case TypeCode.Int64:
					return checked((long)floatValue);
				case TypeCode.UInt64:
					return checked((ulong)floatValue);
				case TypeCode.Double:
					return (double)floatValue;
				default:
					throw new ArgumentException();
			}
		}
	}

	private sealed partial class DoubleValue : PrimitiveValue
	{
		private double doubleValue;

		public override Type GetClrType()
		{
			return typeof(double);
		}

		public override TypeCode GetTypeCode()
		{
			return TypeCode.Double;
		}

		public override Operand Clone()
		{
			return new DoubleValue(doubleValue);
		}

		public override object GetValue()
		{
			return doubleValue;
		}

		public override void SetValue(object value)
		{
			// Unboxing requires a boxed double here, unlike the Convert-based setters of the other
			// holders; a boxed int throws InvalidCastException.
			doubleValue = (double)value;
		}

		public override bool ToBoolean()
		{
			return Convert.ToBoolean(doubleValue);
		}

		public override sbyte ToSByte()
		{
			return (sbyte)doubleValue;
		}

		public override short ToInt16()
		{
			return (short)doubleValue;
		}

		public override int ToInt32()
		{
			return (int)doubleValue;
		}

		public override long ToInt64()
		{
			return (long)doubleValue;
		}

		public override char ToChar()
		{
			return (char)(ushort)doubleValue;
		}

		public override byte ToByte()
		{
			return (byte)doubleValue;
		}

		public override ushort ToUInt16()
		{
			return (ushort)doubleValue;
		}

		public override uint ToUInt32()
		{
			return (uint)doubleValue;
		}

		public override ulong ToUInt64()
		{
			return (ulong)doubleValue;
		}

		public override float ToSingle()
		{
			// Rounds to the nearest float, and values beyond float range become infinity.
			return (float)doubleValue;
		}

		public override double ToDouble()
		{
			return doubleValue;
		}

		public override IntPtr ToIntPtr()
		{
			// On 4-byte platforms the value goes through int first, keeping it in the range that
			// the 32-bit IntPtr constructor accepts.
			long value = IntPtr.Size == 4 ? (int)doubleValue : (long)doubleValue;
			return new IntPtr(value);
		}

		public override UIntPtr ToUIntPtr()
		{
			ulong value = IntPtr.Size != 4 ? (ulong)doubleValue : (uint)doubleValue;
			return new UIntPtr(value);
		}
	}
}
