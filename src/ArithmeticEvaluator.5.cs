using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

public partial class ArithmeticEvaluator
{
    private sealed partial class FieldHolder : TypedHolderBase
    {
        public override void SetValue(object value)
        {
            fieldInfo.SetValue(target, value);
        }
    }

    /// <summary>
    /// This aliases one slot of a live array. Clones share the same array, so a write through
    /// either one is seen by both.
    /// </summary>
    private sealed class ArrayElement : TypedHolderBase
    {
        private Array array;
        private int index;

        public ArrayElement(Array arr, int i)
        {
            this.array = arr;
            this.index = i;
        }

        public override Type GetClrType() => array.GetType().GetElementType();

        public override Operand Clone() => new ArrayElement(array, index);
        public override object GetValue() => array.GetValue(index);
        public override void SetValue(object value) => array.SetValue(value, index);
    }


    private sealed class MethodHandleValue : EmptyValue
    {
        private MethodBase method;

        public MethodHandleValue(MethodBase method) { this.method = method; }

        public override Type GetClrType() => typeof(MethodBase);

        public override Operand Clone() => new MethodHandleValue(method);
        public override object GetValue() => method;
        public override void SetValue(object value) => method = (MethodBase)value;
        /// <summary>
        /// A null method makes this false. ToIntPtr below needs a non-null method.
        /// </summary>
        public override bool ToBoolean() => !object.ReferenceEquals(method, null);
        public override IntPtr ToIntPtr() => method.MethodHandle.GetFunctionPointer();
    }

    private sealed class IntPtrValue : EmptyValue
    {
        private IntPtr address;
        private Operand wrapped;

        public IntPtrValue(IntPtr ptr)
        {
            this.address = ptr;
            // The holder must be rebuilt whenever address changes, or the numeric conversions
            // would report the old value.
            wrapped = WrapIntPtr(address);
        }

        private static Operand WrapIntPtr(IntPtr ptr)
        {
            // The holder width follows the process bitness: 4 bytes gives Int32Holder, 8 gives
            // Int64Holder.
            if (IntPtr.Size == 4)
            {
                int value = ptr.ToInt32();
                return new Int32Holder(value);
            }
            else
            {
                long value = ptr.ToInt64();
                return new Int64Holder(value);
            }
        }

        public override Type GetClrType() => typeof(IntPtr);
        public override TypeCode GetTypeCode() => wrapped.GetTypeCode();

        public override Operand Clone() => new IntPtrValue(address);
        public override object GetValue() => address;

        public override void SetValue(object value)
        {
            address = (IntPtr)value;
            wrapped = WrapIntPtr(address);
        }

        public override bool ToBoolean() => address != IntPtr.Zero;

        public override sbyte ToSByte() => wrapped.ToSByte();
        public override short ToInt16() => wrapped.ToInt16();
        public override int ToInt322() => wrapped.ToInt322();
        public override long ToInt642() => wrapped.ToInt642();

        public override byte ToByte() => wrapped.ToByte();
        public override ushort ToUInt16() => wrapped.ToUInt16();
        public override uint ToUInt32() => wrapped.ToUInt32();
        public override ulong ToUInt64() => wrapped.ToUInt64();

        public override float ToSingle() => wrapped.ToSingle();
        public override double ToDouble() => wrapped.ToDouble();

        /// <summary>
        /// This returns the stored pointer directly instead of going through the holder.
        /// </summary>
        public override IntPtr ToIntPtr() => address;
        public override UIntPtr ToUIntPtr() => wrapped.ToUIntPtr();

        public override object ConvertTo(Type targetType, bool mustCastAll) => wrapped.ConvertTo(targetType, mustCastAll);
    }

    private sealed class NUIntValue : EmptyValue
    {
        private UIntPtr address;
        private Operand wrapped;

        public NUIntValue(UIntPtr ptr)
        {
            address = ptr;
            wrapped = WrapUIntPtr(address);
        }

        /// <summary>
        /// The unsigned pointer is reinterpreted as signed so it can be held by the signed holders.
        /// For example 0xFFFFFFFF on a 32-bit process becomes Int32Holder(-1), and the unsigned
        /// conversions recover the original bits.
        /// </summary>
        private static Operand WrapUIntPtr(UIntPtr ptr)
        {
            if (IntPtr.Size == 4)
            {
                uint value = ptr.ToUInt32();
                return new Int32Holder((int)value);
            }
            else
            {
                ulong value = ptr.ToUInt64();
                return new Int64Holder((long)value);
            }
        }

        public override Type GetClrType() => typeof(UIntPtr);
        public override TypeCode GetTypeCode() => wrapped.GetTypeCode();

        public override Operand Clone() => new NUIntValue(address);
        public override object GetValue() => address;

        public override void SetValue(object value)
        {
            address = (UIntPtr)value;
            wrapped = WrapUIntPtr(address);
        }

        public override bool ToBoolean() => address != UIntPtr.Zero;

        public override sbyte ToSByte() => wrapped.ToSByte();
        public override short ToInt16() => wrapped.ToInt16();
        public override int ToInt322() => wrapped.ToInt322();
        public override long ToInt642() => wrapped.ToInt642();

        public override byte ToByte() => wrapped.ToByte();
        public override ushort ToUInt16() => wrapped.ToUInt16();
        public override uint ToUInt32() => wrapped.ToUInt32();
        public override ulong ToUInt64() => wrapped.ToUInt64();

        public override float ToSingle() => wrapped.ToSingle();
        public override double ToDouble() => wrapped.ToDouble();

        public override IntPtr ToIntPtr() => wrapped.ToIntPtr();
        /// <summary>
        /// This returns the stored pointer directly instead of going through the holder.
        /// </summary>
        public override UIntPtr ToUIntPtr() => address;

        public override object ConvertTo(Type targetType, bool mustCastAll) => wrapped.ConvertTo(targetType, mustCastAll);
    }

    private sealed partial class EnumValue : EmptyValue
    {
        private Enum enumValue;
        private Operand wrapped;

        /// <summary>
        /// Every enum is reduced to a 32- or 64-bit signed holder by the size of its underlying
        /// type. Underlying types other than the eight integer ones throw.
        /// </summary>
        private static Operand WrapEnum(Enum value)
        {
            switch (value.GetTypeCode())
            {
                // Byte and UInt16 always fit in an int. A UInt32 value above int.MaxValue keeps
                // its bits but reads as negative, so 4000000000 becomes -294967296.
                case TypeCode.Byte:  case TypeCode.UInt16: case TypeCode.UInt32:
                    return new Int32Holder((int)System.Convert.ToUInt32(value));
                case TypeCode.SByte: case TypeCode.Int16: case TypeCode.Int32:
                    int i32 = System.Convert.ToInt32(value);
                    return new Int32Holder(i32);
                case TypeCode.Int64:
                    return new Int64Holder(System.Convert.ToInt64(value));
                case TypeCode.UInt64:
                    // A UInt64 value keeps its bit pattern as a long, so ulong.MaxValue is stored
                    // as -1.
                    return new Int64Holder((long)System.Convert.ToUInt64(value));

                default: throw new InvalidOperationException();
            }
        }

        public override Operand Normalize() => wrapped.Normalize();

        public override Operand Clone() => new EnumValue(enumValue);
        public override Type GetClrType() => enumValue.GetType();

        public override TypeCode GetTypeCode() => wrapped.GetTypeCode();

        public override object GetValue() => enumValue;

        public override void SetValue(object value)
        {
            // Null is rejected up front because the cast and WrapEnum below need a real enum
            // value.
            if (value == null) throw new ArgumentException();
            enumValue = (Enum)value;
            wrapped   = WrapEnum(enumValue);
        }

        public override byte ToByte() => wrapped.ToByte();
        public override sbyte ToSByte() => wrapped.ToSByte();
        public override short ToInt16() => wrapped.ToInt16();
        public override ushort ToUInt16() => wrapped.ToUInt16();
        public override int ToInt322() => wrapped.ToInt322();
        public override uint ToUInt32() => wrapped.ToUInt32();
        public override long ToInt642() => wrapped.ToInt642();
        public override ulong ToUInt64() => wrapped.ToUInt64();
        public override float ToSingle() => wrapped.ToSingle();
        public override double ToDouble() => wrapped.ToDouble();

        public override IntPtr ToIntPtr()
        {
            // On a 32-bit process the int is sign-extended into the long, so it always fits in the
            // 32-bit IntPtr constructor.
            long ptr = IntPtr.Size == 4 ? ToInt322() : ToInt642();
            return new IntPtr(ptr);
        }

        public override UIntPtr ToUIntPtr()
        {
            ulong ptr = IntPtr.Size == 4 ? ToUInt32() : ToUInt64();
            return new UIntPtr(ptr);
        }

        public override object ConvertTo(Type targetType, bool mustCastAll) => wrapped.ConvertTo(targetType, mustCastAll);
    }

    private sealed partial class PointerOperand : TypedHolderBase
    {
        private IntPtr address;
        private Type type;

        public override Type GetClrType() => typeof(Pointer);
        public override TypeCode GetTypeCode() => TypeCode.Empty;

        public override Operand Clone() => new PointerOperand(address, type);

        public override object GetValue()
        {
            // Only value-type pointees can be rebuilt from memory. Other pointee types throw here.
            if (!type.IsValueType)
            {
                throw new InvalidOperationException();
            }

            return Marshal.PtrToStructure(address, type);
        }

        /// <summary>
        /// Value-type pointees are copied in whole by marshalling. Passing false means the old
        /// contents at the address are not released first.
        /// </summary>
        public override void SetValue(object value)
        {
            if (value == null) throw new ArgumentException();
            if (type.IsValueType) { Marshal.StructureToPtr(value, address, false); return; }

            // This switch is reached only when the pointee type is not a value type. The number of
            // bytes written then follows the runtime type of value, not the pointee, so an Int64
            // value writes 8 bytes.
            var typeCode = Type.GetTypeCode(value.GetType());
            switch (typeCode)
            {
                case TypeCode.SByte:  Marshal.WriteByte(address,  (byte)Convert.ToSByte(value)); break;
                case TypeCode.Byte:   Marshal.WriteByte(address,  Convert.ToByte(value));        break;
                // A char is written as its 16-bit code unit, matching ToChar below.
                case TypeCode.Char:   Marshal.WriteInt16(address, Convert.ToChar(value));        break;
                case TypeCode.Int16:  Marshal.WriteInt16(address, Convert.ToInt16(value));       break;
                case TypeCode.UInt16: Marshal.WriteInt16(address, (short)Convert.ToUInt16(value)); break;
                case TypeCode.Int32:  Marshal.WriteInt32(address, Convert.ToInt32(value));       break;
                case TypeCode.UInt32: Marshal.WriteInt32(address, (int)Convert.ToUInt32(value)); break;
                case TypeCode.Int64:  Marshal.WriteInt64(address, Convert.ToInt64(value));       break;
                case TypeCode.UInt64: Marshal.WriteInt64(address, (long)Convert.ToUInt64(value)); break;

                // Floats are stored as their raw IEEE bits. For example 1.0f is written as the int
                // 0x3F800000, and ToSingle reverses this.
                case TypeCode.Single:
                {
                    var v = Convert.ToSingle(value);
                    byte[] bytes = BitConverter.GetBytes(v);
                    int i32 = BitConverter.ToInt32(bytes, 0);
                    Marshal.WriteInt32(address, i32);
                    break;
                }

                case TypeCode.Double:
                {
                    var v = Convert.ToDouble(value);
                    long i64 = BitConverter.ToInt64(BitConverter.GetBytes(v), 0);
                    Marshal.WriteInt64(address, i64);
                    break;
                }

                default: throw new ArgumentException();
            }
        }

        public override sbyte ToSByte()  => (sbyte)Marshal.ReadByte(address);
        public override short ToInt16()  => Marshal.ReadInt16(address);
        public override int ToInt322()   => Marshal.ReadInt32(address);
        public override long ToInt642()  => Marshal.ReadInt64(address);

        public override char ToChar()    => (char)Marshal.ReadInt16(address);
        public override byte ToByte()    => Marshal.ReadByte(address);
        /// <summary>
        /// Unsigned reads reuse the signed reads and cast the result. For example a stored 0xFFFF
        /// reads as -1 and becomes 65535.
        /// </summary>
        public override ushort ToUInt16()=> (ushort)Marshal.ReadInt16(address);
        public override uint ToUInt32()  => (uint)Marshal.ReadInt32(address);
        public override ulong ToUInt64() => (ulong)Marshal.ReadInt64(address);

        public override float ToSingle()
        {
            byte[] bytes = BitConverter.GetBytes(ToInt322());
            return BitConverter.ToSingle(bytes, 0);
        }

        public override double ToDouble()
        {
            byte[] bytes = BitConverter.GetBytes(ToInt642());
            return BitConverter.ToDouble(bytes, 0);
        }

        public override IntPtr ToIntPtr()
        {
            // This reads a pointer-sized integer from the address, so it dereferences once instead
            // of returning the address itself.
            long ptr = IntPtr.Size == 8 ? ToInt642() : ToInt322();
            return new IntPtr(ptr);
        }

        public override UIntPtr ToUIntPtr()
        {
            ulong ptr = IntPtr.Size == 8 ? ToUInt64() : ToUInt32();
            return new UIntPtr(ptr);
        }
    }

    private sealed class Frame
    {
        private byte kind;
        private int offset;
        private int length;

        public byte GetKind() => kind;
        public int GetOffset() => offset;
        public int GetLength() => length;
    }

    private sealed partial class Frame2
    {
        private int primary;
        private int secondary;
        private List<Frame> items;

        public int GetPrimary() => primary;
        public int GetSecondary() => secondary;

        public int CompareTo(Frame2 other)
        {
            // A null argument sorts before any instance.
            if (other == null) return 1;
            int result = primary.CompareTo(other.GetPrimary());
            // Secondary keys are compared in reverse (other against this), so within one primary
            // value a larger secondary sorts first. For example (5,9) comes before (5,2), while
            // (4,9) still comes before (5,2).
            if (result == 0) result = other.GetSecondary().CompareTo(secondary);
            return result;
        }
    }
}
