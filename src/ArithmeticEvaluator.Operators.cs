/*
 * Implements the evaluator's operators on operand wrappers: bitwise or, and and complement,
 * negation, shifts, three-way comparison, and conversion of a raw object or operand into a wrapper
 * for a requested type. The binary bitwise methods choose their width through ResolveCommonType,
 * while the unary operators and shifts switch on the left or only operand's own type code. Values
 * are read through the Operand To* accessors, and each operator builds a new holder for its
 * result. Unsupported type codes raise InvalidOperationException, except in Compare, which falls
 * back to the caller's default result.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;


public partial class ArithmeticEvaluator
{
    private ArithmeticEvaluator.Operand Or(ArithmeticEvaluator.Operand left, ArithmeticEvaluator.Operand right)
    {
        // The width comes from ResolveCommonType over both sides, not from either operand's own
        // type code alone.
        switch (this.ResolveCommonType(left, right))
        {
            case TypeCode.Int32:
                return new ArithmeticEvaluator.Int32Holder(left.ToInt32() | right.ToInt32());
            case TypeCode.Int64:
                return new ArithmeticEvaluator.Int64Holder(left.ToInt64() | right.ToInt64());
            case TypeCode.Single:
                // No bits are combined for floating-point operands: the result is 0 when
                // IntPtr.Size is not 4 and NaN when it is 4, so the outcome depends on the process
                // pointer width.
                return new ArithmeticEvaluator.FloatValue(System.IntPtr.Size != 4 ? 0f : float.NaN);
            case TypeCode.Double:
                return new ArithmeticEvaluator.DoubleValue(System.IntPtr.Size != 4 ? 0d : double.NaN);
            default:
                throw new System.InvalidOperationException();
        }
    }

    private ArithmeticEvaluator.Operand And(ArithmeticEvaluator.Operand left, ArithmeticEvaluator.Operand right)
    {
        // Mirrors Or: the width is chosen from both operands, and the floating-point cases return
        // the same pointer-width-dependent 0 or NaN.
        switch (this.ResolveCommonType(left, right))
        {
            case TypeCode.Int32:
                return new ArithmeticEvaluator.Int32Holder(left.ToInt32() & right.ToInt32());
            case TypeCode.Int64:
                return new ArithmeticEvaluator.Int64Holder(left.ToInt64() & right.ToInt64());
            case TypeCode.Single:
                return new ArithmeticEvaluator.FloatValue(System.IntPtr.Size != 4 ? 0f : float.NaN);
            case TypeCode.Double:
                return new ArithmeticEvaluator.DoubleValue(System.IntPtr.Size != 4 ? 0d : double.NaN);
            default:
                throw new System.InvalidOperationException();
        }
    }

    /// <summary>
    /// Returns only -1, 0 or 1. The branches are tried in the order Object, Double, Single, Int64,
    /// Int32, and the first one that matches either side decides how both sides are read. If no
    /// branch matches, for example when both codes are Boolean, defaultResult is what gets
    /// normalized and returned.
    /// </summary>
    private int Compare(ArithmeticEvaluator.Operand left, ArithmeticEvaluator.Operand right, bool unsigned, int defaultResult)
    {
        int result = defaultResult;
        TypeCode leftType = left.GetTypeCode();
        TypeCode rightType = right.GetTypeCode();
        if (leftType == TypeCode.Object || rightType == TypeCode.Object)
        {
            object leftValue = left.GetValue();
            object rightValue = right.GetValue();
            // On object, == is reference equality, so two separate boxes of equal values are not
            // equal here. When both are non-null and distinct, nothing returns and defaultResult
            // flows to the normalization below.
            if (leftValue == rightValue)
                return 0;
            if (rightValue == null)
                return 1;
            if (leftValue == null)
                return -1;
        }
        else if (leftType == TypeCode.Double || rightType == TypeCode.Double)
        {
            // Double outranks every other code, so a Double against an Int64 compares both sides
            // as double.
            result = left.ToDouble().CompareTo(right.ToDouble());
        }
        else if (leftType == TypeCode.Single || rightType == TypeCode.Single)
        {
            result = left.ToSingle().CompareTo(right.ToSingle());
        }
        else if (leftType == TypeCode.Int64 || rightType == TypeCode.Int64)
        {
            // The unsigned flag reinterprets the bits: -1 against 1 read as UInt64 is
            // 18446744073709551615 against 1, giving 1, whereas the signed comparison gives -1.
            if (unsigned)
                result = left.ToUInt64().CompareTo(right.ToUInt64());
            else
                result = left.ToInt64().CompareTo(right.ToInt64());
        }
        else if (leftType == TypeCode.Int32 || rightType == TypeCode.Int32)
        {
            if (unsigned)
                result = left.ToUInt32().CompareTo(right.ToUInt32());
            else
                result = left.ToInt32().CompareTo(right.ToInt32());
        }
        // This also squashes a raw defaultResult such as 5 down to 1, or -7 down to -1.
        if (result < 0)
            return -1;
        if (result > 0)
            return 1;
        return 0;
    }

    /// <summary>
    /// Only Int32 and Int64 are accepted; any floating-point or other operand throws.
    /// </summary>
    private ArithmeticEvaluator.Operand Complement(ArithmeticEvaluator.Operand value)
    {
        switch (value.GetTypeCode())
        {
            case TypeCode.Int32:
                return new ArithmeticEvaluator.Int32Holder(~value.ToInt32());
            case TypeCode.Int64:
                return new ArithmeticEvaluator.Int64Holder(~value.ToInt64());
            default:
                throw new System.InvalidOperationException();
        }
    }

    private ArithmeticEvaluator.Operand Negate(ArithmeticEvaluator.Operand value)
    {
        // Dispatches on the operand's own code with no widening. For floats, negating 0f gives
        // -0f.
        switch (value.GetTypeCode())
        {
            case TypeCode.Int32:
                return new ArithmeticEvaluator.Int32Holder(-value.ToInt32());
            case TypeCode.Int64:
                return new ArithmeticEvaluator.Int64Holder(-value.ToInt64());
            case TypeCode.Single:
                return new ArithmeticEvaluator.FloatValue(-value.ToSingle());
            case TypeCode.Double:
                return new ArithmeticEvaluator.DoubleValue(-value.ToDouble());
            default:
                throw new System.InvalidOperationException();
        }
    }

    private ArithmeticEvaluator.Operand ShiftRight(ArithmeticEvaluator.Operand left, ArithmeticEvaluator.Operand right, bool unsigned)
    {
        // The shift width follows the left operand only; the right operand is always read as
        // Int32.
        switch (left.GetTypeCode())
        {
            case TypeCode.Int32:
                if (unsigned)
                    return new ArithmeticEvaluator.Int32Holder((int) (left.ToUInt32() >> (right.ToInt32() & 31)));
                // Masking with 31 keeps the count in 0..31, so a count of 33 shifts by 1.
                return new ArithmeticEvaluator.Int32Holder(left.ToInt32() >> (right.ToInt32() & 31));
            case TypeCode.Int64:
                if (unsigned)
                    return new ArithmeticEvaluator.Int64Holder((long) (left.ToUInt64() >> (right.ToInt32() & 63)));
                // For 64-bit values the mask is 63, so a count of 65 shifts by 1.
                return new ArithmeticEvaluator.Int64Holder(left.ToInt64() >> (right.ToInt32() & 63));
            default:
                throw new System.InvalidOperationException();
        }
    }

    private ArithmeticEvaluator.Operand ShiftLeft(ArithmeticEvaluator.Operand left, ArithmeticEvaluator.Operand right)
    {
        switch (left.GetTypeCode())
        {
            case TypeCode.Int32:
                // Uses the same masking as ShiftRight; bits shifted past the top are dropped.
                return new ArithmeticEvaluator.Int32Holder(left.ToInt32() << (right.ToInt32() & 31));
            case TypeCode.Int64:
                return new ArithmeticEvaluator.Int64Holder(left.ToInt64() << (right.ToInt32() & 63));
            default:
                throw new System.InvalidOperationException();
        }
    }

    /// <summary>
    /// Wraps value in the holder matching type. When value is already an Operand, that operand's
    /// own conversion methods are used; otherwise System.Convert or a cast is used. The branches
    /// are tried in order: enum, primitive type code, IntPtr, UIntPtr, other value types, arrays,
    /// pointers, then a plain object wrapper.
    /// </summary>
    private unsafe ArithmeticEvaluator.Operand ConvertValue(object value, System.Type type)
    {
        ArithmeticEvaluator.Operand operand = value as ArithmeticEvaluator.Operand;
        // Enums must be handled before the switch, because Type.GetTypeCode reports an enum's
        // underlying type code and would otherwise produce a plain integer holder.
        if (type.IsEnum)
        {
            if (operand != null)
                value = operand.GetValue();
            // A non-enum value such as a boxed int is turned into the enum type by Enum.ToObject,
            // so 2 becomes the member whose underlying value is 2.
            if (value != null && !(value is System.Enum))
                value = System.Enum.ToObject(type, value);
            // A null value yields the enum's default instance, whose underlying value is zero.
            System.Enum enumValue = value != null ? (System.Enum) value : (System.Enum) System.Activator.CreateInstance(type);
            return new ArithmeticEvaluator.EnumValue(enumValue);
        }
        switch (System.Type.GetTypeCode(type))
        {
            case TypeCode.Boolean:
                // Each case prefers the operand's own To* conversion; a raw value goes through
                // System.Convert, which turns null into the type's zero value.
                return new ArithmeticEvaluator.BoolValue(operand != null ? operand.ToBoolean() : System.Convert.ToBoolean(value));
            case TypeCode.Char:
                return new ArithmeticEvaluator.CharValue(operand != null ? operand.ToChar() : System.Convert.ToChar(value));
            case TypeCode.SByte:
                return new ArithmeticEvaluator.SByteValue(operand != null ? operand.ToSByte() : System.Convert.ToSByte(value));
            case TypeCode.Byte:
                return new ArithmeticEvaluator.ByteValue(operand != null ? operand.ToByte() : System.Convert.ToByte(value));
            case TypeCode.Int16:
                return new ArithmeticEvaluator.Int16Value(operand != null ? operand.ToInt16() : System.Convert.ToInt16(value));
            case TypeCode.UInt16:
                return new ArithmeticEvaluator.UInt16Value(operand != null ? operand.ToUInt16() : System.Convert.ToUInt16(value));
            case TypeCode.Int32:
                return new ArithmeticEvaluator.Int32Holder(operand != null ? operand.ToInt32() : System.Convert.ToInt32(value));
            case TypeCode.UInt32:
                return new ArithmeticEvaluator.UInt32Value(operand != null ? operand.ToUInt32() : System.Convert.ToUInt32(value));
            case TypeCode.Int64:
                return new ArithmeticEvaluator.Int64Holder(operand != null ? operand.ToInt64() : System.Convert.ToInt64(value));
            case TypeCode.UInt64:
                return new ArithmeticEvaluator.UInt64Value(operand != null ? operand.ToUInt64() : System.Convert.ToUInt64(value));
            case TypeCode.Single:
                return new ArithmeticEvaluator.FloatValue(operand != null ? operand.ToSingle() : System.Convert.ToSingle(value));
            case TypeCode.Double:
                return new ArithmeticEvaluator.DoubleValue(operand != null ? operand.ToDouble() : System.Convert.ToDouble(value));
            case TypeCode.String:
                // A raw value is cast, so a non-string throws InvalidCastException, and null
                // passes through as a null string.
                return new ArithmeticEvaluator.StringValue(operand != null ? operand.ToString() : (string) value);
        }
        // IntPtr and UIntPtr report TypeCode.Object and are also structs, so they must be tested
        // here, before the IsValueType branch catches them.
        if (type == typeof (System.IntPtr))
        {
            if (operand != null)
                return new ArithmeticEvaluator.IntPtrValue(operand.ToIntPtr());
            return new ArithmeticEvaluator.IntPtrValue(value != null ? (System.IntPtr) value : System.IntPtr.Zero);
        }
        if (type == typeof (System.UIntPtr))
        {
            if (operand != null)
                return new ArithmeticEvaluator.UIntPtrValue(operand.ToUIntPtr());
            return new ArithmeticEvaluator.UIntPtrValue(value != null ? (System.UIntPtr) value : System.UIntPtr.Zero);
        }
        // Catches value types that the switch leaves out, such as decimal and DateTime. A null raw
        // value becomes the type's default instance.
        if (type.IsValueType)
        {
            if (operand != null)
                return new ArithmeticEvaluator.StructValue(operand.GetValue());
            return new ArithmeticEvaluator.StructValue(value != null ? value : System.Activator.CreateInstance(type));
        }
        if (type.IsArray)
        {
            // The value is cast to Array without checking its element type against type; a null
            // value stays null.
            System.Array array = operand != null ? (System.Array) operand.GetValue() : (System.Array) value;
            return new ArithmeticEvaluator.ArrayValue(array);
        }
        if (type.IsPointer)
        {
            if (operand != null)
            {
                // The operand's pointer is unboxed and reboxed so that the boxed pointer carries
                // the requested pointer type.
                object boxed = System.Reflection.Pointer.Box(System.Reflection.Pointer.Unbox(operand.GetValue()), type);
                return new ArithmeticEvaluator.PointerValue(boxed, type);
            }
            // A null value becomes a null pointer of the requested type.
            void* pointer = value != null ? System.Reflection.Pointer.Unbox(value) : null;
            return new ArithmeticEvaluator.PointerValue(System.Reflection.Pointer.Box(pointer, type), type);
        }
        // Any remaining reference type is wrapped as is, without checking it against type.
        return new ArithmeticEvaluator.ObjectValue(operand != null ? operand.GetValue() : value);
    }
}
