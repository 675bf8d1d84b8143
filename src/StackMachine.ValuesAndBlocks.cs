/*
 * Defines the stack-value kinds that StackMachine handles, plus the records for its protected
 * regions. Accessor values read and write a live location: an array slot or raw unmanaged memory
 * through Marshal. The IntPtr, UIntPtr and enum values keep the original object next to an
 * Int32Value or Int64Value built from it. They forward integer, floating and ConvertTo requests to
 * that holder, and each setter rebuilds the holder so the two never diverge. Blocks collect
 * handler clauses in the order they are added and sort by try start, then by try end in reverse.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

public partial class StackMachine
{
    private sealed partial class FieldHolder : AccessorBase
    {
        public override void SetValue(object value)
        {
            // Writes through reflection onto the held target, so the new value lands in the real
            // field rather than in a copy.
            field.SetValue(target, value);
        }
    }

    /// <summary>
    /// Reads and writes go straight to the live array, so any other holder of the same array sees
    /// the change. The index is not checked here, and Array throws IndexOutOfRangeException for an
    /// index outside the bounds.
    /// </summary>
    private sealed class ArrayElement : AccessorBase
    {
        private Array array;
        private int index;

        public ArrayElement(Array arr, int i)
        {
            this.array = arr;
            this.index = i;
        }

        /// <summary>
        /// Reports the element type taken from the array's runtime type, so an int[] slot reports
        /// Int32 and not the array type.
        /// </summary>
        public override Type GetClrType() => array.GetType().GetElementType();

        /// <summary>
        /// The clone refers to the same array and index, so writes through the clone still change
        /// the original slot.
        /// </summary>
        public override StackValue Clone() => new ArrayElement(array, index);
        public override object GetValue() => array.GetValue(index);
        /// <summary>
        /// Array.SetValue accepts a widening primitive conversion, such as a short into an int[]
        /// slot. A value that cannot be stored raises InvalidCastException.
        /// </summary>
        public override void SetValue(object value) => array.SetValue(value, index);
    }


    private sealed class MethodHandleValue : PrimitiveValue
    {
        private MethodBase method;

        public MethodHandleValue(MethodBase method) { this.method = method; }

        /// <summary>
        /// Always reports MethodBase, whatever the runtime subtype of the held method.
        /// </summary>
        public override Type GetClrType() => typeof(MethodBase);

        public override StackValue Clone() => new MethodHandleValue(method);
        public override object GetValue() => method;
        /// <summary>
        /// The cast throws InvalidCastException for a non-method object. A null value is accepted
        /// and later makes AsBoolean return false.
        /// </summary>
        public override void SetValue(object value) => method = (MethodBase)value;
        /// <summary>
        /// A null method makes this false. AsIntPtr below needs a non-null method.
        /// </summary>
        public override bool AsBoolean() => !object.ReferenceEquals(method, null);
        public override IntPtr AsIntPtr() => method.MethodHandle.GetFunctionPointer();
    }

    /// <summary>
    /// Holds a native-sized signed integer. The wrapped holder gives it the same conversions as a
    /// plain integer of the process's pointer width.
    /// </summary>
    private sealed class IntPtrValue : PrimitiveValue
    {
        private IntPtr address;
        private StackValue wrapped;

        public IntPtrValue(IntPtr ptr)
        {
            this.address = ptr;
            // The wrapped holder must be built here, because every conversion except AsIntPtr and
            // AsBoolean reads from it.
            wrapped = WrapIntPtr(address);
        }

        private static StackValue WrapIntPtr(IntPtr ptr)
        {
            // The holder width follows the process bitness: 4 bytes gives Int32Value, 8 gives
            // Int64Value.
            if (IntPtr.Size == 4)
            {
                // ToInt32 cannot overflow on a 4-byte process, because the pointer itself is only
                // 32 bits wide.
                int value = ptr.ToInt32();
                return new Int32Value(value);
            }
            else
            {
                long value = ptr.ToInt64();
                return new Int64Value(value);
            }
        }

        public override Type GetClrType() => typeof(IntPtr);
        /// <summary>
        /// Type.GetTypeCode gives Object for IntPtr, so the type code is taken from the wrapped
        /// integer holder instead.
        /// </summary>
        public override TypeCode GetTypeCode() => wrapped.GetTypeCode();

        public override StackValue Clone() => new IntPtrValue(address);
        public override object GetValue() => address;

        public override void SetValue(object value)
        {
            address = (IntPtr)value;
            // The holder is rebuilt after each assignment. Without this, the conversions would
            // keep returning the previous address.
            wrapped = WrapIntPtr(address);
        }

        /// <summary>
        /// Zero tests false and every other address tests true, matching native pointer truthiness.
        /// </summary>
        public override bool AsBoolean() => address != IntPtr.Zero;

        public override sbyte AsSByte() => wrapped.AsSByte();
        public override short AsInt16() => wrapped.AsInt16();
        public override int AsInt32() => wrapped.AsInt32();
        public override long AsInt64() => wrapped.AsInt64();

        public override byte AsByte() => wrapped.AsByte();
        public override ushort AsUInt16() => wrapped.AsUInt16();
        public override uint AsUInt32() => wrapped.AsUInt32();
        public override ulong AsUInt64() => wrapped.AsUInt64();

        public override float AsSingle() => wrapped.AsSingle();
        public override double AsDouble() => wrapped.AsDouble();

        /// <summary>
        /// Returns the stored address directly, with no round trip through the wrapped holder.
        /// </summary>
        public override IntPtr AsIntPtr() => address;
        public override UIntPtr AsUIntPtr() => wrapped.AsUIntPtr();

        public override object ConvertTo(Type targetType, bool unsignedSource) => wrapped.ConvertTo(targetType, unsignedSource);
    }

    private sealed class UIntPtrValue : PrimitiveValue
    {
        /// <summary>
        /// The original unsigned address is kept so that GetValue, AsBoolean and AsUIntPtr return
        /// it exactly, while the rest use the reinterpreted signed holder.
        /// </summary>
        private UIntPtr address;
        private StackValue wrapped;

        public UIntPtrValue(UIntPtr ptr)
        {
            address = ptr;
            wrapped = WrapUIntPtr(address);
        }

        /// <summary>
        /// The unsigned pointer is reinterpreted as signed so it can be held by the signed holders.
        /// For example 0xFFFFFFFF on a 32-bit process becomes Int32Value(-1), and the unsigned
        /// conversions recover the original bits.
        /// </summary>
        private static StackValue WrapUIntPtr(UIntPtr ptr)
        {
            if (IntPtr.Size == 4)
            {
                uint value = ptr.ToUInt32();
                return new Int32Value((int)value);
            }
            else
            {
                ulong value = ptr.ToUInt64();
                return new Int64Value((long)value);
            }
        }

        public override Type GetClrType() => typeof(UIntPtr);
        public override TypeCode GetTypeCode() => wrapped.GetTypeCode();

        public override StackValue Clone() => new UIntPtrValue(address);
        public override object GetValue() => address;

        public override void SetValue(object value)
        {
            // The cast throws InvalidCastException for anything other than a boxed UIntPtr. The
            // holder is then rebuilt so the conversions stay in step with the address.
            address = (UIntPtr)value;
            wrapped = WrapUIntPtr(address);
        }

        public override bool AsBoolean() => address != UIntPtr.Zero;

        public override sbyte AsSByte() => wrapped.AsSByte();
        public override short AsInt16() => wrapped.AsInt16();
        public override int AsInt32() => wrapped.AsInt32();
        public override long AsInt64() => wrapped.AsInt64();

        public override byte AsByte() => wrapped.AsByte();
        public override ushort AsUInt16() => wrapped.AsUInt16();
        public override uint AsUInt32() => wrapped.AsUInt32();
        public override ulong AsUInt64() => wrapped.AsUInt64();

        public override float AsSingle() => wrapped.AsSingle();
        public override double AsDouble() => wrapped.AsDouble();

        public override IntPtr AsIntPtr() => wrapped.AsIntPtr();
        public override UIntPtr AsUIntPtr() => address;

        public override object ConvertTo(Type targetType, bool unsignedSource) => wrapped.ConvertTo(targetType, unsignedSource);
    }

    private sealed partial class EnumValue : PrimitiveValue
    {
        private Enum enumValue;
        private StackValue wrapped;

        /// <summary>
        /// The constructor routes through SetValue so that the null check and the wrapping happen
        /// in one place.
        /// </summary>
        public EnumValue(Enum value) => SetValue(value);

        private static StackValue WrapEnum(Enum value)
        {
            switch (value.GetTypeCode())
            {
                // Unsigned underlying types are widened to uint, then their bits are reinterpreted
                // as int. A byte value of 200 stays 200, while a UInt32 value of 4294967295
                // becomes Int32Value(-1).
                case TypeCode.Byte:  case TypeCode.UInt16: case TypeCode.UInt32:
                    return new Int32Value((int)System.Convert.ToUInt32(value));
                // Signed underlying types up to 32 bits are sign-extended, so an SByte value of -1
                // stays -1.
                case TypeCode.SByte: case TypeCode.Int16: case TypeCode.Int32:
                    int i32 = System.Convert.ToInt32(value);
                    return new Int32Value(i32);
                case TypeCode.Int64:
                    return new Int64Value(System.Convert.ToInt64(value));
                case TypeCode.UInt64:
                    // A UInt64 value above long.MaxValue comes out negative. The unsigned
                    // conversions forwarded to the holder work from those same bits.
                    return new Int64Value((long)System.Convert.ToUInt64(value));

                // Enum.GetTypeCode reports the underlying type's code. Any underlying type outside
                // the eight integer kinds, such as Char or Boolean, fails here.
                default: throw new InvalidOperationException();
            }
        }

        public override StackValue ToUnsignedValue() => wrapped.ToUnsignedValue();

        public override StackValue Clone() => new EnumValue(enumValue);
        public override Type GetClrType() => enumValue.GetType();

        public override TypeCode GetTypeCode() => wrapped.GetTypeCode();

        public override object GetValue() => enumValue;

        public override void SetValue(object value)
        {
            // Null is refused with ArgumentException, and the cast below throws
            // InvalidCastException for a non-enum value.
            if (value == null) throw new ArgumentException();
            enumValue = (Enum)value;
            wrapped   = WrapEnum(enumValue);
        }

        public override byte AsByte() => wrapped.AsByte();
        public override sbyte AsSByte() => wrapped.AsSByte();
        public override short AsInt16() => wrapped.AsInt16();
        public override ushort AsUInt16() => wrapped.AsUInt16();
        public override int AsInt32() => wrapped.AsInt32();
        public override uint AsUInt32() => wrapped.AsUInt32();
        public override long AsInt64() => wrapped.AsInt64();
        public override ulong AsUInt64() => wrapped.AsUInt64();
        public override float AsSingle() => wrapped.AsSingle();
        public override double AsDouble() => wrapped.AsDouble();

        public override IntPtr AsIntPtr()
        {
            // The width follows the process. On a 4-byte process the Int32 result widens to long,
            // which always fits the IntPtr(long) constructor there.
            long ptr = IntPtr.Size == 4 ? AsInt32() : AsInt64();
            return new IntPtr(ptr);
        }

        public override UIntPtr AsUIntPtr()
        {
            // Reading AsUInt32 on a 4-byte process keeps the value within range of the
            // UIntPtr(ulong) constructor, which would overflow above uint.MaxValue.
            ulong ptr = IntPtr.Size == 4 ? AsUInt32() : AsUInt64();
            return new UIntPtr(ptr);
        }

        public override object ConvertTo(Type targetType, bool unsignedSource) => wrapped.ConvertTo(targetType, unsignedSource);
    }

    private sealed partial class PointerReference : AccessorBase
    {
        /// <summary>
        /// The raw unmanaged address plus the declared element type. The type decides only between
        /// struct marshalling and the primitive paths below.
        /// </summary>
        private IntPtr address;
        private Type type;

        public PointerReference(IntPtr address, Type type)
        {
            this.address = address;
            this.type = type;
        }

        /// <summary>
        /// Reports the pointer type and TypeCode.Empty, so this value does not pass as any
        /// primitive type.
        /// </summary>
        public override Type GetClrType() => typeof(Pointer);
        public override TypeCode GetTypeCode() => TypeCode.Empty;

        public override StackValue Clone() => new PointerReference(address, type);

        public override object GetValue()
        {
            // Whole-value reads work only for value types, through Marshal.PtrToStructure. The
            // primitive As methods below read raw memory instead.
            if (!type.IsValueType)
            {
                throw new InvalidOperationException();
            }

            return Marshal.PtrToStructure(address, type);
        }

        public override void SetValue(object value)
        {
            if (value == null) throw new ArgumentException();
            // Passing false means the old contents at the address are overwritten without being
            // freed first.
            if (type.IsValueType) { Marshal.StructureToPtr(value, address, false); return; }

            // On the non-struct path, the runtime type of value chooses the write width, not the
            // declared type. A boxed long always writes 8 bytes.
            var typeCode = Type.GetTypeCode(value.GetType());
            switch (typeCode)
            {
                // The sbyte is stored as its byte bits, so -1 becomes 0xFF, and AsSByte casts it
                // back to -1.
                case TypeCode.SByte:  Marshal.WriteByte(address,  (byte)Convert.ToSByte(value)); break;
                case TypeCode.Byte:   Marshal.WriteByte(address,  Convert.ToByte(value));        break;
                // A char is written as its 16-bit code unit, matching AsChar below.
                case TypeCode.Char:   Marshal.WriteInt16(address, Convert.ToChar(value));        break;
                case TypeCode.Int16:  Marshal.WriteInt16(address, Convert.ToInt16(value));       break;
                // Unsigned values are stored as signed bits of the same width. For example, 65535
                // is written as -1, and AsUInt16 reads it back as 65535.
                case TypeCode.UInt16: Marshal.WriteInt16(address, (short)Convert.ToUInt16(value)); break;
                case TypeCode.Int32:  Marshal.WriteInt32(address, Convert.ToInt32(value));       break;
                case TypeCode.UInt32: Marshal.WriteInt32(address, (int)Convert.ToUInt32(value)); break;
                case TypeCode.Int64:  Marshal.WriteInt64(address, Convert.ToInt64(value));       break;
                case TypeCode.UInt64: Marshal.WriteInt64(address, (long)Convert.ToUInt64(value)); break;

                // Floats are stored as their raw IEEE bits. For example 1.0f is written as the int
                // 0x3F800000, and AsSingle reverses this.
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

                // Any other type code, such as Boolean, Decimal or String, cannot be written and
                // throws.
                default: throw new ArgumentException();
            }
        }

        /// <summary>
        /// Reads take whatever bytes lie at the address, and the caller's choice of method fixes
        /// the width. No check is made against the declared type.
        /// </summary>
        public override sbyte AsSByte()  => (sbyte)Marshal.ReadByte(address);
        public override short AsInt16()  => Marshal.ReadInt16(address);
        public override int AsInt32()   => Marshal.ReadInt32(address);
        public override long AsInt64()  => Marshal.ReadInt64(address);

        public override char AsChar()    => (char)Marshal.ReadInt16(address);
        public override byte AsByte()    => Marshal.ReadByte(address);
        public override ushort AsUInt16()=> (ushort)Marshal.ReadInt16(address);
        public override uint AsUInt32()  => (uint)Marshal.ReadInt32(address);
        public override ulong AsUInt64() => (ulong)Marshal.ReadInt64(address);

        public override float AsSingle()
        {
            // Reverses the write path: the 32-bit pattern at the address is reinterpreted as a
            // float, so the int 0x3F800000 gives 1.0f.
            byte[] bytes = BitConverter.GetBytes(AsInt32());
            return BitConverter.ToSingle(bytes, 0);
        }

        public override double AsDouble()
        {
            byte[] bytes = BitConverter.GetBytes(AsInt64());
            return BitConverter.ToDouble(bytes, 0);
        }

        public override IntPtr AsIntPtr()
        {
            // Reads a pointer-sized value: 8 bytes on a 64-bit process, otherwise 4 bytes.
            long ptr = IntPtr.Size == 8 ? AsInt64() : AsInt32();
            return new IntPtr(ptr);
        }

        public override UIntPtr AsUIntPtr()
        {
            ulong ptr = IntPtr.Size == 8 ? AsUInt64() : AsUInt32();
            return new UIntPtr(ptr);
        }
    }

    /// <summary>
    /// One handler clause of a Block: kind (ClauseCatch, ClauseFilter, ClauseFinally or
    /// ClauseFault), the handler offset, and for a catch its type token, for a filter the offset of
    /// the filter code.
    /// </summary>
    private sealed class HandlerClause
    {
        private byte kind;
        private int handlerOffset;
        private int typeTokenOrFilter;

        public HandlerClause(byte kind, int handlerOffset, int typeTokenOrFilter)
        {
            this.kind = kind;
            this.handlerOffset = handlerOffset;
            this.typeTokenOrFilter = typeTokenOrFilter;
        }

        public byte GetKind() => kind;
        public int GetHandlerOffset() => handlerOffset;
        public int GetTypeTokenOrFilter() => typeTokenOrFilter;
    }

    /// <summary>
    /// A protected region from offset tryStart to offset tryEnd, with its handler clauses in the order
    /// they were declared.
    /// </summary>
    private sealed partial class Block
    {
        private int tryStart;
        private int tryEnd;
        private List<HandlerClause> clauses;

        public Block(int tryStart, int tryEnd)
        {
            this.tryStart = tryStart;
            this.tryEnd = tryEnd;
            clauses = new List<HandlerClause>();
        }

        public int GetTryStart() => tryStart;
        public int GetTryEnd() => tryEnd;
        /// <summary>
        /// Returns the live list, so a caller that changes it also changes this block's clauses.
        /// </summary>
        public List<HandlerClause> GetClauses() => clauses;

        /// <summary>
        /// Clauses are appended, so their order is the order of the Add calls.
        /// </summary>
        public void Add(byte kind, int handlerOffset, int typeTokenOrFilter) => clauses.Add(new HandlerClause(kind, handlerOffset, typeTokenOrFilter));

        public int CompareTo(Block other)
        {
            // A null block counts as less than any block, so it sorts first.
            if (other == null) return 1;
            int result = tryStart.CompareTo(other.GetTryStart());
            // Try ends are compared in reverse (other against this), so within one try start
            // a later try end sorts first. For example (5,9) comes before (5,2), while
            // (4,9) still comes before (5,2).
            if (result == 0) result = other.GetTryEnd().CompareTo(tryEnd);
            return result;
        }
    }
}
