/*
 * Converts signed integer operands, held in 32-bit and 64-bit value wrappers, into other numeric
 * types. The Int64Value wrapper reports its type, clones itself, boxes its value and narrows it
 * through plain casts, so out-of-range values are truncated without error. Both ConvertTo methods
 * take an asUnsigned flag that rereads the stored bits as an unsigned number before converting.
 * Their checked casts raise OverflowException when the result does not fit the target.
 */
using System;

public partial class BinaryOperators {
    private sealed partial class Int32Value : ValueBase {
        public override object ConvertTo(Type targetType, bool asUnsigned) {
            if (targetType == typeof(IntPtr)) {
                if (IntPtr.Size == 4) {
                    // On a 4-byte platform the pointer must hold an int, so the unsigned reading
                    // is range-checked back into int.
                    return new IntPtr(asUnsigned ? checked((int)(uint)int32Value) : int32Value);
                }
                // Outside a checked context the uint cast wraps, so -1 becomes 4294967295 before
                // widening to long.
                return new IntPtr(asUnsigned ? (long)(uint)int32Value : int32Value);
            }
            if (targetType == typeof(UIntPtr)) {
                // Unsigned mode reuses the bits (-1 gives 4294967295); signed mode rejects
                // negative values.
                return new UIntPtr(asUnsigned ? (uint)int32Value : checked((uint)int32Value));
            }
            switch (Type.GetTypeCode(targetType)) {
            case TypeCode.SByte:
                return asUnsigned ? checked((sbyte)(uint)int32Value) : checked((sbyte)int32Value);
            case TypeCode.Byte:
                return asUnsigned ? checked((byte)(uint)int32Value) : checked((byte)int32Value);
            case TypeCode.Int16:
                return asUnsigned ? checked((short)(uint)int32Value) : checked((short)int32Value);
            case TypeCode.UInt16:
                return asUnsigned ? checked((ushort)(uint)int32Value) : checked((ushort)int32Value);
            case TypeCode.Int32:
                return asUnsigned ? checked((int)(uint)int32Value) : int32Value;
            case TypeCode.UInt32:
                // Same wrap as the IntPtr case: -1 converts to 4294967295 with asUnsigned and
                // throws without it.
                return asUnsigned ? (uint)int32Value : checked((uint)int32Value);
            case TypeCode.Int64:
                return asUnsigned ? (long)(uint)int32Value : int32Value;
            case TypeCode.UInt64:
                return asUnsigned ? (ulong)(uint)int32Value : checked((ulong)int32Value);
            case TypeCode.Double:
                return asUnsigned ? (double)(uint)int32Value : int32Value;
            default:
                // Types with no case, such as Single, Char or Decimal, are rejected.
                throw new ArgumentException();
            }
        }
    }

    private sealed partial class Int64Value : ValueBase {
        private long int64Value;

        public override Type GetValueType() {
            return typeof(long);
        }

        public override TypeCode GetTypeCode() {
            return TypeCode.Int64;
        }

        /// <summary>
        /// Keeps the bit pattern rather than the value: -1 becomes 18446744073709551615.
        /// </summary>
        public override Operand ToUnsignedValue() {
            return new UInt64Value((ulong)int64Value);
        }

        public override Operand Clone() {
            return new Int64Value(int64Value);
        }

        public override object GetValue() {
            return int64Value;
        }

        public override void SetValue(object value) {
            // Convert.ToInt64 throws for values it cannot convert or that fall outside the long
            // range.
            int64Value = Convert.ToInt64(value);
        }

        public override bool ToBoolean() {
            return int64Value != 0;
        }

        public override char ToChar() {
            return (char)int64Value;
        }

        public override byte ToByte() {
            // Unchecked narrowing keeps only the low bits: 300 becomes 44.
            return (byte)int64Value;
        }

        public override sbyte ToSByte() {
            return (sbyte)int64Value;
        }

        public override short ToInt16() {
            return (short)int64Value;
        }

        public override int ToInt32() {
            return (int)int64Value;
        }

        public override long ToInt64() {
            return int64Value;
        }

        public override ushort ToUInt16() {
            return (ushort)int64Value;
        }

        public override uint ToUInt32() {
            return (uint)int64Value;
        }

        public override ulong ToUInt64() {
            return (ulong)int64Value;
        }

        public override float ToSingle() {
            // Long-to-float is implicit but can round large magnitudes.
            return int64Value;
        }

        public override double ToDouble() {
            return int64Value;
        }

        public override IntPtr ToIntPtr() {
            long value;
            if (IntPtr.Size == 4) {
                // On 32-bit platforms only the low 32 bits survive, read as signed: 4294967296
                // becomes 0.
                value = (int)int64Value;
            } else {
                value = int64Value;
            }
            return new IntPtr(value);
        }

        public override UIntPtr ToUIntPtr() {
            long value;
            if (UIntPtr.Size == 4) {
                // The uint cast wraps before widening, so -1 yields 4294967295 here but
                // ulong.MaxValue on 64-bit platforms.
                value = (uint)int64Value;
            } else {
                value = int64Value;
            }
            return new UIntPtr((ulong)value);
        }

        public override object ConvertTo(Type targetType, bool asUnsigned) {
            if (targetType == typeof(IntPtr)) {
                // There is no size check here; on a 32-bit platform the IntPtr(long) constructor
                // throws OverflowException for values outside the int range.
                return new IntPtr(asUnsigned ? checked((long)(ulong)int64Value) : int64Value);
            }
            if (targetType == typeof(UIntPtr)) {
                return new UIntPtr(asUnsigned ? (ulong)int64Value : checked((ulong)int64Value));
            }
            switch (Type.GetTypeCode(targetType)) {
            case TypeCode.SByte:
                return asUnsigned ? checked((sbyte)(ulong)int64Value) : checked((sbyte)int64Value);
            case TypeCode.Byte:
                return asUnsigned ? checked((byte)(ulong)int64Value) : checked((byte)int64Value);
            case TypeCode.Int16:
                return asUnsigned ? checked((short)(ulong)int64Value) : checked((short)int64Value);
            case TypeCode.UInt16:
                return asUnsigned ? checked((ushort)(uint)int64Value) : checked((ushort)int64Value);
            case TypeCode.Int32:
                return asUnsigned ? checked((int)(ulong)int64Value) : checked((int)int64Value);
            case TypeCode.UInt32:
                return asUnsigned ? checked((uint)(ulong)int64Value) : checked((uint)int64Value);
            case TypeCode.Int64:
                return asUnsigned ? checked((long)(ulong)int64Value) : int64Value;
            case TypeCode.UInt64:
                return asUnsigned ? (ulong)int64Value : checked((ulong)int64Value);
            case TypeCode.Double:
                // Unsigned mode reads -1 as 18446744073709551615, which becomes about
                // 1.8446744073709552E19 as a double.
                return asUnsigned ? (double)(ulong)int64Value : (double)int64Value;
            default:
                throw new ArgumentException();
            }
        }
    }
}
