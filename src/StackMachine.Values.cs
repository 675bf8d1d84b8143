using System;
using System.Reflection;

public partial class StackMachine {
    private sealed partial class SingleValue : PrimitiveValue {
        private float singleValue;

        public SingleValue(float value) {
            this.singleValue = value;
        }

        public override Type GetClrType() {
            return typeof(float);
        }

        public override TypeCode GetTypeCode() {
            return TypeCode.Single;
        }

        public override StackValue Clone() {
            return new SingleValue(singleValue);
        }

        public override object GetValue() {
            return singleValue;
        }

        public override void SetValue(object value) {
            // Convert.ToSingle accepts any IConvertible input, unlike the plain unbox used by
            // DoubleValue.
            singleValue = Convert.ToSingle(value);
        }

        public override bool AsBoolean() {
            // Any nonzero value, including NaN, gives true.
            return Convert.ToBoolean(singleValue);
        }

        public override sbyte AsSByte() {
            // These unchecked float-to-integer casts give an unspecified result for NaN, infinity
            // or out-of-range input. Fractions are truncated toward zero, so -1.9 becomes -1.
            return (sbyte)singleValue;
        }

        public override short AsInt16() {
            return (short)singleValue;
        }

        public override int AsInt32() {
            return (int)singleValue;
        }

        public override long AsInt64() {
            return (long)singleValue;
        }

        public override char AsChar() {
            // The value goes through ushort because char is a 16-bit unsigned code unit.
            return (char)(ushort)singleValue;
        }

        public override byte AsByte() {
            return (byte)singleValue;
        }

        public override ushort AsUInt16() {
            return (ushort)singleValue;
        }

        public override uint AsUInt32() {
            return (uint)singleValue;
        }

        public override ulong AsUInt64() {
            return (ulong)singleValue;
        }

        public override float AsSingle() {
            return singleValue;
        }

        public override double AsDouble() {
            return singleValue;
        }

        public override IntPtr AsIntPtr() {
            long value;
            if (IntPtr.Size == 4) {
                value = (int)singleValue;
            } else {
                value = (long)singleValue;
            }
            return new IntPtr(value);
        }

        public override UIntPtr AsUIntPtr() {
            ulong value;
            if (IntPtr.Size != 4) {
                value = (ulong)singleValue;
            } else {
                value = (uint)singleValue;
            }
            return new UIntPtr(value);
        }

        public override object ConvertTo(Type targetType, bool asUnsigned) {
            if (targetType == typeof(IntPtr)) {
                // The checked cast throws OverflowException for NaN, infinity or values out of
                // range, whatever asUnsigned says.
                return new IntPtr(checked((long)singleValue));
            }
            if (targetType == typeof(UIntPtr)) {
                return new UIntPtr(checked((ulong)singleValue));
            }
            switch (Type.GetTypeCode(targetType)) {
            case TypeCode.SByte:
                // Inside checked, the inner cast to uint also throws, so with asUnsigned any
                // negative value fails before the narrowing step.
                return asUnsigned ? checked((sbyte)(uint)singleValue) : checked((sbyte)singleValue);
            case TypeCode.Byte:
                return checked((byte)singleValue);
            case TypeCode.Int16:
                return asUnsigned ? checked((short)(uint)singleValue) : checked((short)singleValue);
            case TypeCode.UInt16:
                return checked((ushort)singleValue);
            case TypeCode.Int32:
                return checked((int)singleValue);
            case TypeCode.UInt32:
                return checked((uint)singleValue);
            case TypeCode.Int64:
                return checked((long)singleValue);
            case TypeCode.UInt64:
                return checked((ulong)singleValue);
            case TypeCode.Double:
                return (double)singleValue;
            default:
                // Single has no case here and is rejected along with other types.
                throw new ArgumentException();
            }
        }
    }

    private sealed partial class DoubleValue : PrimitiveValue {
        private double doubleValue;

        public DoubleValue(double value) {
            doubleValue = value;
        }

        public override Type GetClrType() {
            return typeof(double);
        }

        public override TypeCode GetTypeCode() {
            return TypeCode.Double;
        }

        public override StackValue Clone() {
            return new DoubleValue(doubleValue);
        }

        public override object GetValue() {
            return doubleValue;
        }

        public override void SetValue(object value) {
            // Only a boxed double unboxes here; a boxed int or float throws InvalidCastException.
            doubleValue = (double)value;
        }

        public override bool AsBoolean() {
            return Convert.ToBoolean(doubleValue);
        }

        public override sbyte AsSByte() {
            return (sbyte)doubleValue;
        }

        public override short AsInt16() {
            return (short)doubleValue;
        }

        public override int AsInt32() {
            return (int)doubleValue;
        }

        public override long AsInt64() {
            return (long)doubleValue;
        }

        public override char AsChar() {
            // As with SingleValue, the value is truncated to 16 unsigned bits before becoming a
            // char.
            return (char)(ushort)doubleValue;
        }

        public override byte AsByte() {
            return (byte)doubleValue;
        }

        public override ushort AsUInt16() {
            return (ushort)doubleValue;
        }

        public override uint AsUInt32() {
            return (uint)doubleValue;
        }

        public override ulong AsUInt64() {
            return (ulong)doubleValue;
        }

        public override float AsSingle() {
            // Doubles too large for a float become infinity, and the rest round to float
            // precision.
            return (float)doubleValue;
        }

        public override double AsDouble() {
            return doubleValue;
        }

        public override IntPtr AsIntPtr() {
            long value;
            if (IntPtr.Size == 4) {
                // On a 32-bit process the value must fit in int; outside that range the result is
                // unspecified.
                value = (int)doubleValue;
            } else {
                value = (long)doubleValue;
            }
            return new IntPtr(value);
        }

        public override UIntPtr AsUIntPtr() {
            ulong value;
            if (IntPtr.Size != 4) {
                value = (ulong)doubleValue;
            } else {
                value = (uint)doubleValue;
            }
            return new UIntPtr(value);
        }
    }
    private sealed partial class DoubleValue : PrimitiveValue {
        /// <summary>
        /// Every integer cast is checked, so a double outside the target range, or NaN, throws
        /// OverflowException rather than wrapping. The fractional part is dropped toward zero, so
        /// 3.9 becomes 3. Any target the switch does not list, such as float or decimal, throws
        /// ArgumentException.
        /// </summary>
        public override object ConvertTo(Type targetType, bool fromUnsigned) {
            // IntPtr and UIntPtr are tested before the TypeCode switch because Type.GetTypeCode
            // reports them as TypeCode.Object, so the switch would never reach them.
            if (targetType != typeof(IntPtr)) {
                if (targetType != typeof(UIntPtr)) {
                    switch (Type.GetTypeCode(targetType)) {
                        case TypeCode.SByte:
                            if (!fromUnsigned) {
                                return checked((sbyte)this.doubleValue);
                            }
                            // Converts through uint first, so a value at or above 2^31 that fits
                            // in uint is not rejected outright. The checked narrowing still throws
                            // unless the uint result fits in sbyte. A value of 5.0 gives 5, while
                            // 200.0 throws OverflowException.
                            return checked((sbyte)((uint)this.doubleValue));
                        
                        case TypeCode.Byte:
                            return checked((byte)this.doubleValue);
                        
                        case TypeCode.Int16:
                            if (!fromUnsigned) {
                                return checked((short)this.doubleValue);
                            }
                            return checked((short)((uint)this.doubleValue));
                        
                        case TypeCode.UInt16:
                            return checked((ushort)this.doubleValue);
                        
                        case TypeCode.Int32:
                            return checked((int)this.doubleValue);
                        
                        case TypeCode.UInt32:
                            return checked((uint)this.doubleValue);
                        
                        case TypeCode.Int64:
                            return checked((long)this.doubleValue);
                        
                        case TypeCode.UInt64:
                            return checked((ulong)this.doubleValue);
                        
                        case TypeCode.Double:
                            return this.doubleValue;
                    }
                    throw new ArgumentException();
                }
                // UIntPtr is built from a ulong. On a 32-bit process its constructor throws
                // OverflowException for values above uint.MaxValue.
                return new UIntPtr(checked((ulong)this.doubleValue));
            }
            // IntPtr is built from a long. On a 32-bit process its constructor throws
            // OverflowException for values outside the int range.
            return new IntPtr(checked((long)this.doubleValue));
        }
    }
    private sealed partial class StringValue : PrimitiveValue {
        private string text;

        public StringValue(string value) {
            this.text = value;
        }

        public override Type GetClrType() {
            return typeof(string);
        }

        public override TypeCode GetTypeCode() {
            return TypeCode.Object;
        }

        public override StackValue Clone() {
            return new StringValue(this.text);
        }

        public override object GetValue() {
            return this.text;
        }

        /// <summary>
        /// A null argument stores null, so HasValue becomes false. Any other value is stored as its
        /// Convert.ToString text.
        /// </summary>
        public override void SetValue(object value) {
            this.text = ((value == null) ? null : Convert.ToString(value));
        }

        public override bool HasValue() {
            return this.text != null;
        }

        public override string ToString() {
            return this.text;
        }
    }
    private sealed partial class Int16Value : StackValue {
        private short shortValue;

        public Int16Value(short value) {
            this.shortValue = value;
        }

        public override Type GetClrType() {
            return typeof(short);
        }

        public override StackValue Clone() {
            return new Int16Value(this.shortValue);
        }

        public override object GetValue() {
            return this.shortValue;
        }

        public override void SetValue(object value) {
            this.shortValue = Convert.ToInt16(value);
        }

        /// <summary>
        /// Returns a widened Int32Value, so later arithmetic on small integer types works on int.
        /// For the narrow types AsPrimitive always produces an Int32Value.
        /// </summary>
        public override PrimitiveValue AsPrimitive() {
            return new Int32Value(this.AsInt32());
        }

        /// <summary>
        /// Casts here are unchecked and keep only the low bits. For example, 300 gives 44 as sbyte,
        /// and -1 gives 65535 as ushort.
        /// </summary>
        public override sbyte AsSByte() {
            return (sbyte)this.shortValue;
        }

        public override byte AsByte() {
            return (byte)this.shortValue;
        }

        public override short AsInt16() {
            return this.shortValue;
        }

        public override ushort AsUInt16() {
            return (ushort)this.shortValue;
        }

        public override int AsInt32() {
            return this.shortValue;
        }

        public override uint AsUInt32() {
            return (uint)this.shortValue;
        }
    }
    private sealed partial class UInt16Value : StackValue {
        private ushort ushortValue;

        public UInt16Value(ushort value) {
            this.ushortValue = value;
        }

        public override Type GetClrType() {
            return typeof(ushort);
        }

        public override StackValue Clone() {
            return new UInt16Value(this.ushortValue);
        }

        public override object GetValue() {
            return this.ushortValue;
        }

        public override void SetValue(object value) {
            this.ushortValue = Convert.ToUInt16(value);
        }

        public override PrimitiveValue AsPrimitive() {
            return new Int32Value(this.AsInt32());
        }

        public override sbyte AsSByte() {
            return (sbyte)this.ushortValue;
        }

        public override byte AsByte() {
            return (byte)this.ushortValue;
        }

        public override short AsInt16() {
            return (short)this.ushortValue;
        }

        public override ushort AsUInt16() {
            return this.ushortValue;
        }

        public override int AsInt32() {
            return this.ushortValue;
        }

        public override uint AsUInt32() {
            return this.ushortValue;
        }
    }
    private sealed partial class BoolValue : StackValue {
        private bool boolValue;

        public BoolValue(bool value) {
            this.boolValue = value;
        }

        public override Type GetClrType() {
            return typeof(bool);
        }

        public override StackValue Clone() {
            return new BoolValue(this.boolValue);
        }

        public override object GetValue() {
            return this.boolValue;
        }

        public override void SetValue(object value) {
            this.boolValue = Convert.ToBoolean(value);
        }

        public override PrimitiveValue AsPrimitive() {
            return new Int32Value(this.AsInt32());
        }

        /// <summary>
        /// True maps to 1 and false to 0.
        /// </summary>
        public override int AsInt32() {
            if (!this.boolValue) {
                return 0;
            }
            return 1;
        }
    }
    private sealed class CharValue : StackValue {
        private char charValue;

        public CharValue(char value) {
            this.charValue = value;
        }

        public override Type GetClrType() {
            return typeof(char);
        }

        public override StackValue Clone() {
            return new CharValue(this.charValue);
        }

        public override object GetValue() {
            return this.charValue;
        }

        public override void SetValue(object value) {
            this.charValue = Convert.ToChar(value);
        }

        public override PrimitiveValue AsPrimitive() {
            return new Int32Value(this.AsInt32());
        }

        public override sbyte AsSByte() {
            return (sbyte)this.charValue;
        }

        public override byte AsByte() {
            return (byte)this.charValue;
        }

        public override short AsInt16() {
            return (short)this.charValue;
        }

        public override ushort AsUInt16() {
            return this.charValue;
        }

        public override int AsInt32() {
            return this.charValue;
        }

        public override uint AsUInt32() {
            return this.charValue;
        }
    }
    private sealed partial class ByteValue : StackValue {
        private byte byteValue;

        public ByteValue(byte value) {
            this.byteValue = value;
        }

        public override Type GetClrType() {
            return typeof(byte);
        }

        public override StackValue Clone() {
            return new ByteValue(this.byteValue);
        }

        public override object GetValue() {
            return this.byteValue;
        }

        public override void SetValue(object value) {
            this.byteValue = Convert.ToByte(value);
        }

        public override PrimitiveValue AsPrimitive() {
            return new Int32Value(this.AsInt32());
        }

        public override sbyte AsSByte() {
            return (sbyte)this.byteValue;
        }

        public override byte AsByte() {
            return this.byteValue;
        }

        public override short AsInt16() {
            return this.byteValue;
        }

        public override ushort AsUInt16() {
            return this.byteValue;
        }

        public override int AsInt32() {
            return this.byteValue;
        }

        public override uint AsUInt32() {
            return this.byteValue;
        }
    }
    private sealed partial class SByteValue : StackValue {
        private sbyte sbyteValue;

        public SByteValue(sbyte value) {
            this.sbyteValue = value;
        }

        public override Type GetClrType() {
            return typeof(sbyte);
        }

        public override StackValue Clone() {
            return new SByteValue(this.sbyteValue);
        }

        public override object GetValue() {
            return this.sbyteValue;
        }

        public override void SetValue(object value) {
            this.sbyteValue = Convert.ToSByte(value);
        }

        public override PrimitiveValue AsPrimitive() {
            return new Int32Value(this.AsInt32());
        }

        public override sbyte AsSByte() {
            return this.sbyteValue;
        }

        public override byte AsByte() {
            return (byte)this.sbyteValue;
        }

        public override short AsInt16() {
            return this.sbyteValue;
        }

        public override ushort AsUInt16() {
            return (ushort)this.sbyteValue;
        }

        public override int AsInt32() {
            return this.sbyteValue;
        }

        public override uint AsUInt32() {
            // Sign-extends before the unsigned reinterpretation, so -1 becomes 4294967295.
            return (uint)this.sbyteValue;
        }
    }
    private sealed partial class UInt32Value : StackValue {
        private uint uintValue;

        public UInt32Value(uint value) {
            this.uintValue = value;
        }

        public override Type GetClrType() {
            return typeof(uint);
        }

        public override StackValue Clone() {
            return new UInt32Value(this.uintValue);
        }

        public override object GetValue() {
            return this.uintValue;
        }

        public override void SetValue(object value) {
            this.uintValue = Convert.ToUInt32(value);
        }

        public override PrimitiveValue AsPrimitive() {
            return new Int32Value(this.AsInt32());
        }

        public override sbyte AsSByte() {
            return (sbyte)this.uintValue;
        }

        public override byte AsByte() {
            return (byte)this.uintValue;
        }

        public override short AsInt16() {
            return (short)this.uintValue;
        }

        public override ushort AsUInt16() {
            return (ushort)this.uintValue;
        }

        /// <summary>
        /// Values above int.MaxValue wrap to negative; for example, 4294967295 becomes -1.
        /// </summary>
        public override int AsInt32() {
            return (int)this.uintValue;
        }

        public override uint AsUInt32() {
            return this.uintValue;
        }
    }
    private sealed class UInt64Value : StackValue {
        private ulong ulongValue;

        public UInt64Value(ulong value) {
            this.ulongValue = value;
        }

        public override Type GetClrType() {
            return typeof(ulong);
        }

        public override StackValue Clone() {
            return new UInt64Value(this.ulongValue);
        }

        public override object GetValue() {
            return this.ulongValue;
        }

        public override void SetValue(object value) {
            this.ulongValue = Convert.ToUInt64(value);
        }

        /// <summary>
        /// A 64-bit source widens to Int64Value instead. Values above long.MaxValue wrap to
        /// negative; for example, ulong.MaxValue becomes -1.
        /// </summary>
        public override PrimitiveValue AsPrimitive() {
            return new Int64Value(this.AsInt64());
        }

        public override sbyte AsSByte() {
            return (sbyte)this.ulongValue;
        }

        public override byte AsByte() {
            return (byte)this.ulongValue;
        }

        public override short AsInt16() {
            return (short)this.ulongValue;
        }

        public override ushort AsUInt16() {
            return (ushort)this.ulongValue;
        }

        public override int AsInt32() {
            return (int)this.ulongValue;
        }

        public override uint AsUInt32() {
            return (uint)this.ulongValue;
        }

        public override long AsInt64() {
            return (long)this.ulongValue;
        }

        public override ulong AsUInt64() {
            return this.ulongValue;
        }
    }
    private sealed partial class ObjectValue : PrimitiveValue {
        private object objectValue;

        public ObjectValue(object value) {
            this.objectValue = value;
        }

        public override Type GetClrType() {
            return typeof(object);
        }

        public override TypeCode GetTypeCode() {
            return TypeCode.Object;
        }

        public override StackValue Clone() {
            return new ObjectValue(this.objectValue);
        }

        public override object GetValue() {
            return this.objectValue;
        }

        public override void SetValue(object value) {
            this.objectValue = value;
        }

        public override bool HasValue() {
            return this.objectValue != null;
        }
    }
    private sealed partial class PointerValue : PrimitiveValue {
        private object rawValue;

        private Type pointerType;

        private StackValue wrapped;

        public PointerValue(object value, Type type) {
            this.pointerType = type;
            this.SetValue(value);
        }

        /// <summary>
        /// Turns a boxed pointer into a plain integer holder whose width matches the process, so
        /// all numeric conversions can be delegated to it. A null pointer becomes zero.
        /// </summary>
        private static unsafe StackValue WrapPointer(object value) {
            IntPtr intPtr = ((value != null) ? new IntPtr(Pointer.Unbox(value)) : IntPtr.Zero);
            if (IntPtr.Size == 4) {
                return new Int32Value(intPtr.ToInt32());
            }
            return new Int64Value(intPtr.ToInt64());
        }

        public override Type GetClrType() {
            return typeof(object);
        }

        public Type GetPointerType() {
            return this.pointerType;
        }

        /// <summary>
        /// Reports an unsigned code whose width matches the pointer size, even though GetClrType
        /// reports object.
        /// </summary>
        public override TypeCode GetTypeCode() {
            if (IntPtr.Size != 4) {
                return TypeCode.UInt64;
            }
            return TypeCode.UInt32;
        }

        public override StackValue Clone() {
            return new PointerValue(this.rawValue, this.pointerType);
        }

        public override object GetValue() {
            return this.rawValue;
        }

        /// <summary>
        /// The integer view in wrapped is rebuilt on every write. The To* methods and ConvertTo
        /// depend on it, so it must never fall out of step with rawValue.
        /// </summary>
        public override void SetValue(object value) {
            this.rawValue = value;
            // On a 32-bit process the pointer is held as a signed Int32Value. Addresses at or
            // above 2^31 therefore read back as negative through AsInt32 and AsInt64.
            this.wrapped = WrapPointer(value);
        }

        public override bool HasValue() {
            return this.rawValue != null;
        }

        /// <summary>
        /// These conversions read wrapped, which only SetValue assigns here, so they rely on
        /// SetValue having run first.
        /// </summary>
        public override sbyte AsSByte() {
            return this.wrapped.AsSByte();
        }

        public override short AsInt16() {
            return this.wrapped.AsInt16();
        }

        public override int AsInt32() {
            return this.wrapped.AsInt32();
        }

        public override long AsInt64() {
            return this.wrapped.AsInt64();
        }

        public override byte AsByte() {
            return this.wrapped.AsByte();
        }

        public override ushort AsUInt16() {
            return this.wrapped.AsUInt16();
        }

        public override uint AsUInt32() {
            return this.wrapped.AsUInt32();
        }

        public override ulong AsUInt64() {
            return this.wrapped.AsUInt64();
        }

        public override float AsSingle() {
            return this.wrapped.AsSingle();
        }

        public override double AsDouble() {
            return this.wrapped.AsDouble();
        }

        public override IntPtr AsIntPtr() {
            return this.wrapped.AsIntPtr();
        }

        public override UIntPtr AsUIntPtr() {
            return this.wrapped.AsUIntPtr();
        }

        public override object ConvertTo(Type targetType, bool fromUnsigned) {
            return this.wrapped.ConvertTo(targetType, fromUnsigned);
        }
    }
    private sealed partial class StructValue : PrimitiveValue {
        private object structValue;

        public StructValue(object value) {
            this.structValue = value;
        }

        public override Type GetClrType() {
            return typeof(ValueType);
        }

        public override StackValue Clone() {
            return new StructValue(this.structValue);
        }

        public override object GetValue() {
            return this.structValue;
        }

        /// <summary>
        /// Only null or a value-type instance is accepted. A reference-type object throws
        /// ArgumentException and leaves the stored value unchanged.
        /// </summary>
        public override void SetValue(object value) {
            if (value != null) {
                if (value as ValueType == null) {
                    throw new ArgumentException();
                }
            }
            this.structValue = value;
        }
    }
    private sealed class ArrayValue : PrimitiveValue {
        private Array arrayValue;

        public ArrayValue(Array value) {
            this.arrayValue = value;
        }

        public override Type GetClrType() {
            return typeof(Array);
        }

        public override StackValue Clone() {
            return new ArrayValue(this.arrayValue);
        }

        public override object GetValue() {
            return this.arrayValue;
        }

        /// <summary>
        /// A non-array argument throws InvalidCastException. Null is allowed and makes HasValue
        /// false.
        /// </summary>
        public override void SetValue(object value) {
            this.arrayValue = (Array)value;
        }

        public override bool HasValue() {
            return this.arrayValue != null;
        }
    }
    /// <summary>
    /// IsReference is always true for these accessors, whatever they refer to. HasValue reports
    /// separately whether a target is present.
    /// </summary>
    private abstract class AccessorBase : PrimitiveValue {
        public override bool IsReference() {
            return true;
        }
    }
    private sealed partial class ForwardingHolder : AccessorBase {
        private StackValue inner;

        public ForwardingHolder(StackValue inner) {
            this.inner = inner;
        }

        public override Type GetClrType() {
            return this.inner.GetClrType();
        }

        /// <summary>
        /// The copy points at the same inner operand rather than a copy of it, so both see the same
        /// writes.
        /// </summary>
        public override StackValue Clone() {
            return new ForwardingHolder(this.inner);
        }

        public override object GetValue() {
            return this.inner.GetValue();
        }

        public override void SetValue(object value) {
            this.inner.SetValue(value);
        }

        /// <summary>
        /// Checks only that a target operand exists, not whether that target holds a value.
        /// </summary>
        public override bool HasValue() {
            return this.inner != null;
        }
    }
    private sealed partial class PairBox : AccessorBase {
        private StackValue first;

        private StackValue second;

        public PairBox(StackValue first, StackValue second) {
            this.first = first;
            this.second = second;
        }

        public override Type GetClrType() {
            return this.first.GetClrType();
        }

        /// <summary>
        /// The copy shares the same first and second operands, so writes through either copy reach
        /// the same slots.
        /// </summary>
        public override StackValue Clone() {
            return new PairBox(this.first, this.second);
        }

        public override object GetValue() {
            return this.first.GetValue();
        }

        /// <summary>
        /// Writes first, then copies first's stored value into second. Copying the result rather
        /// than the raw argument means second receives the value after first's own conversion. For
        /// example, writing 3.7 into a short slot gives second 4, not 3.7, because Convert.ToInt16
        /// rounds. If second's SetValue throws, first has already changed.
        /// </summary>
        public override void SetValue(object value) {
            this.first.SetValue(value);
            this.second.SetValue(this.first.GetValue());
        }

        public override bool HasValue() {
            return this.first != null;
        }
    }
    private sealed partial class FieldHolder : AccessorBase {
        private FieldInfo field;

        private object target;

        public FieldHolder(FieldInfo field, object target) {
            this.field = field;
            this.target = target;
        }

        public override Type GetClrType() {
            return this.field.FieldType;
        }

        public override StackValue Clone() {
            return new FieldHolder(this.field, this.target);
        }

        /// <summary>
        /// Reads the field live on each call. A null target only works for static fields.
        /// </summary>
        public override object GetValue() {
            return this.field.GetValue(this.target);
        }
    }
}
