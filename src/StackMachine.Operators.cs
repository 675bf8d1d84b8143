/*
 * Implements the stack machine's arithmetic, bitwise, shift and comparison operators on StackValue
 * operands, plus conversion of a raw object or StackValue into the StackValue subclass that
 * matches a target Type. Binary bitwise operators choose their result width from
 * GetPromotedTypeCode, while unary and shift operators go only by the first operand's type code.
 * Any type code an operator does not handle throws InvalidOperationException. ConvertTo checks
 * enums, then primitive type codes, then pointer-sized integers, structs, arrays and pointers, and
 * falls back to ObjectValue.
 */
using System;
using System.Reflection;

public partial class StackMachine
{
    private StackValue BitwiseOr(StackValue left, StackValue right)
    {
        switch (GetPromotedTypeCode(left, right))
        {
            case TypeCode.Int32:
                return new Int32Value(left.AsInt32() | right.AsInt32());
            case TypeCode.Int64:
                return new Int64Value(left.AsInt64() | right.AsInt64());
            // Floating operands are not read here: the result is NaN when IntPtr.Size is 4 (a
            // 32-bit process) and zero otherwise.
            case TypeCode.Single:
                return new SingleValue(IntPtr.Size == 4 ? float.NaN : 0f);
            case TypeCode.Double:
                return new DoubleValue(IntPtr.Size == 4 ? double.NaN : 0d);
            default:
                throw new InvalidOperationException();
        }
    }

    private StackValue BitwiseAnd(StackValue left, StackValue right)
    {
        switch (GetPromotedTypeCode(left, right))
        {
            case TypeCode.Int32:
                return new Int32Value(left.AsInt32() & right.AsInt32());
            case TypeCode.Int64:
                return new Int64Value(left.AsInt64() & right.AsInt64());
            case TypeCode.Single:
                return new SingleValue(IntPtr.Size == 4 ? float.NaN : 0f);
            case TypeCode.Double:
                return new DoubleValue(IntPtr.Size == 4 ? double.NaN : 0d);
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Returns -1, 0 or 1. Branches are tried in order Double, Single, Int64, Int32, so a mixed
    /// Int32/Int64 pair is compared as 64-bit and any pair holding a Double is compared as double.
    /// If no branch sets a result, defaultResult is used.
    /// </summary>
    private int CompareValues(StackValue left, StackValue right, bool isUnsigned, int defaultResult)
    {
        int result = defaultResult;
        TypeCode leftType = left.GetTypeCode();
        TypeCode rightType = right.GetTypeCode();

        // Object operands are compared by reference with ==, and null sorts lowest. Two different
        // non-null objects fall through to defaultResult.
        if (leftType == TypeCode.Object || rightType == TypeCode.Object)
        {
            object leftValue = left.GetValue();
            object rightValue = right.GetValue();
            if (leftValue == rightValue)
            {
                return 0;
            }
            if (rightValue == null)
            {
                return 1;
            }
            if (leftValue == null)
            {
                return -1;
            }
        }
        else if (leftType == TypeCode.Double || rightType == TypeCode.Double)
        {
            // double.CompareTo orders NaN below every other value and treats NaN as equal to NaN.
            result = left.AsDouble().CompareTo(right.AsDouble());
        }
        else if (leftType == TypeCode.Single || rightType == TypeCode.Single)
        {
            result = left.AsSingle().CompareTo(right.AsSingle());
        }
        else if (leftType == TypeCode.Int64 || rightType == TypeCode.Int64)
        {
            // isUnsigned only changes the integer branches; the floating branches ignore it.
            if (!isUnsigned)
            {
                result = left.AsInt64().CompareTo(right.AsInt64());
            }
            else
            {
                result = left.AsUInt64().CompareTo(right.AsUInt64());
            }
        }
        else if (leftType == TypeCode.Int32 || rightType == TypeCode.Int32)
        {
            if (!isUnsigned)
            {
                result = left.AsInt32().CompareTo(right.AsInt32());
            }
            else
            {
                result = left.AsUInt32().CompareTo(right.AsUInt32());
            }
        }

        // CompareTo may return any sign-bearing int, and defaultResult is unrestricted. Both are
        // squashed here, so a defaultResult of 5 comes out as 1.
        if (result < 0)
        {
            result = -1;
        }
        else if (result > 0)
        {
            result = 1;
        }
        return result;
    }

    private StackValue BitwiseNot(StackValue value)
    {
        switch (value.GetTypeCode())
        {
            case TypeCode.Int32:
                return new Int32Value(~value.AsInt32());
            case TypeCode.Int64:
                return new Int64Value(~value.AsInt64());
            default:
                throw new InvalidOperationException();
        }
    }

    private StackValue Negate(StackValue value)
    {
        switch (value.GetTypeCode())
        {
            case TypeCode.Int32:
                return new Int32Value(-value.AsInt32());
            case TypeCode.Int64:
                return new Int64Value(-value.AsInt64());
            case TypeCode.Single:
                return new SingleValue(-value.AsSingle());
            case TypeCode.Double:
                return new DoubleValue(-value.AsDouble());
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// The shift count is always read as Int32 and masked to the operand width. For example, a
    /// count of 33 on an Int32 shifts by 33 &amp; 31 = 1, and a count of 64 on an Int64 shifts by
    /// 0.
    /// </summary>
    private StackValue ShiftRight(StackValue value, StackValue shift, bool isUnsigned)
    {
        switch (value.GetTypeCode())
        {
            case TypeCode.Int32:
                // Shifting the unsigned view fills with zeros. The signed path below fills with
                // the sign bit, so -8 >> 1 gives -4.
                if (isUnsigned)
                {
                    return new Int32Value((int)(value.AsUInt32() >> (shift.AsInt32() & 31)));
                }
                return new Int32Value(value.AsInt32() >> (shift.AsInt32() & 31));
            case TypeCode.Int64:
                if (isUnsigned)
                {
                    return new Int64Value((long)(value.AsUInt64() >> (shift.AsInt32() & 63)));
                }
                return new Int64Value(value.AsInt64() >> (shift.AsInt32() & 63));
            default:
                throw new InvalidOperationException();
        }
    }

    private StackValue ShiftLeft(StackValue value, StackValue shift)
    {
        switch (value.GetTypeCode())
        {
            case TypeCode.Int32:
                return new Int32Value(value.AsInt32() << (shift.AsInt32() & 31));
            case TypeCode.Int64:
                return new Int64Value(value.AsInt64() << (shift.AsInt32() & 63));
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Accepts either a StackValue, which is read through its As* accessors or GetValue, or a plain
    /// object, which goes through Convert or a cast. A null plain value yields the type's default
    /// in most branches.
    /// </summary>
    private unsafe StackValue ConvertTo(object value, Type type)
    {
        StackValue stackValue = value as StackValue;

        // This must come before the TypeCode switch, because Type.GetTypeCode on an enum returns
        // its underlying integer code and the enum would otherwise become a plain integer value.
        if (type.IsEnum)
        {
            if (stackValue != null)
            {
                value = stackValue.GetValue();
            }
            // Raw integers are wrapped as the target enum by Enum.ToObject. A null value becomes
            // the enum's zero value through Activator.CreateInstance.
            if (value != null && !(value is Enum))
            {
                value = Enum.ToObject(type, value);
            }
            Enum enumValue = value != null ? (Enum)value : (Enum)Activator.CreateInstance(type);
            return new EnumValue(enumValue);
        }

        // Type codes not listed here, such as Decimal, DateTime or Object, fall through to the
        // checks below. Decimal and DateTime then end up as StructValue.
        switch (Type.GetTypeCode(type))
        {
            case TypeCode.Boolean:
                // Convert.ToXxx of null returns the type's zero value, so a null plain value
                // converts to false, 0 or '\0'.
                return new BoolValue(stackValue == null ? Convert.ToBoolean(value) : stackValue.AsBoolean());
            case TypeCode.Char:
                return new CharValue(stackValue == null ? Convert.ToChar(value) : stackValue.AsChar());
            case TypeCode.SByte:
                return new SByteValue(stackValue == null ? Convert.ToSByte(value) : stackValue.AsSByte());
            case TypeCode.Byte:
                return new ByteValue(stackValue == null ? Convert.ToByte(value) : stackValue.AsByte());
            case TypeCode.Int16:
                return new Int16Value(stackValue == null ? Convert.ToInt16(value) : stackValue.AsInt16());
            case TypeCode.UInt16:
                return new UInt16Value(stackValue == null ? Convert.ToUInt16(value) : stackValue.AsUInt16());
            case TypeCode.Int32:
                return new Int32Value(stackValue == null ? Convert.ToInt32(value) : stackValue.AsInt32());
            case TypeCode.UInt32:
                return new UInt32Value(stackValue == null ? Convert.ToUInt32(value) : stackValue.AsUInt32());
            case TypeCode.Int64:
                return new Int64Value(stackValue == null ? Convert.ToInt64(value) : stackValue.AsInt64());
            case TypeCode.UInt64:
                return new UInt64Value(stackValue == null ? Convert.ToUInt64(value) : stackValue.AsUInt64());
            case TypeCode.Single:
                return new SingleValue(stackValue == null ? Convert.ToSingle(value) : stackValue.AsSingle());
            case TypeCode.Double:
                return new DoubleValue(stackValue == null ? Convert.ToDouble(value) : stackValue.AsDouble());
            case TypeCode.String:
                // A StackValue is turned into text with ToString. A plain value is cast directly
                // and throws InvalidCastException if it is not a string.
                return new StringValue(stackValue == null ? (string)value : stackValue.ToString());
        }

        // IntPtr and UIntPtr report TypeCode.Object, which is why they are handled after the
        // switch.
        if (type == typeof(IntPtr))
        {
            if (stackValue != null)
            {
                return new IntPtrValue(stackValue.AsIntPtr());
            }
            return new IntPtrValue(value == null ? IntPtr.Zero : (IntPtr)value);
        }

        if (type == typeof(UIntPtr))
        {
            if (stackValue != null)
            {
                return new UIntPtrValue(stackValue.AsUIntPtr());
            }
            return new UIntPtrValue(value == null ? UIntPtr.Zero : (UIntPtr)value);
        }

        // Tested after the enum, primitive and pointer-sized cases, so it only catches the
        // remaining structs.
        if (type.IsValueType)
        {
            if (stackValue != null)
            {
                return new StructValue(stackValue.GetValue());
            }
            return new StructValue(value != null ? value : Activator.CreateInstance(type));
        }

        if (type.IsArray)
        {
            // A non-array value makes this cast throw InvalidCastException.
            Array array = stackValue == null ? (Array)value : (Array)stackValue.GetValue();
            return new ArrayValue(array);
        }

        // Pointers travel boxed as System.Reflection.Pointer. Unboxing and re-boxing with the
        // target type re-labels the same address, so a null value becomes a null pointer of that
        // type.
        if (type.IsPointer)
        {
            if (stackValue != null)
            {
                void* unboxed = Pointer.Unbox(stackValue.GetValue());
                return new PointerValue(Pointer.Box(unboxed, type), type);
            }
            void* pointer;
            if (value == null)
            {
                pointer = null;
            }
            else
            {
                pointer = Pointer.Unbox(value);
            }
            return new PointerValue(Pointer.Box(pointer, type), type);
        }

        // Reference types and anything else fall back to ObjectValue, which holds the underlying
        // object unchanged.
        return new ObjectValue(stackValue == null ? value : stackValue.GetValue());
    }
}
