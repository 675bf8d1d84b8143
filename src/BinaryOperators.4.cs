using System;
using System.Reflection;

public partial class BinaryOperators {
#region Classes
    private sealed partial class DoubleValue : ValueBase {
        /// <summary>
        /// Every integer cast is checked, so a double outside the target range, or NaN, throws
        /// OverflowException rather than wrapping. The fractional part is dropped toward zero, so
        /// 3.9 becomes 3. Any target the switch does not list, such as float or decimal, throws
        /// ArgumentException.
        /// </summary>
        public override object ConvertTo(Type targetType, bool fromUnsigned) {
            Type type = targetType;
            // IntPtr and UIntPtr are tested before the TypeCode switch because Type.GetTypeCode
            // reports them as TypeCode.Object, so the switch would never reach them.
            if (type != typeof(IntPtr)) {
                Type type2 = targetType;
                if (type2 != typeof(UIntPtr)) {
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
    private sealed partial class StringBox : ValueBase {
        private string text;

        public override Type GetValueType() {
            return typeof(string);
        }

        public override TypeCode GetTypeCode() {
            return TypeCode.Object;
        }

        public override Operand Clone() {
            return new StringBox(this.text);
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
    private sealed partial class Int16Value : Operand {
        private short shortValue;

        public override Type GetValueType() {
            return typeof(short);
        }

        public override Operand Clone() {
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
        /// For the narrow types AsNull always produces an Int32Value.
        /// </summary>
        public override ValueBase AsNull() {
            int num = this.ToInt322();
            return new Int32Value(num);
        }

        /// <summary>
        /// Casts here are unchecked and keep only the low bits. For example, 300 gives 44 as sbyte,
        /// and -1 gives 65535 as ushort.
        /// </summary>
        public override sbyte ToSByte() {
            short num = this.shortValue;
            return (sbyte)num;
        }

        public override byte ToByte() {
            short num = this.shortValue;
            return (byte)num;
        }

        public override short ToInt16() {
            return this.shortValue;
        }

        public override ushort ToUInt16() {
            return (ushort)this.shortValue;
        }

        public override int ToInt322() {
            return this.shortValue;
        }

        public override uint ToUInt32() {
            return (uint)this.shortValue;
        }
    }
    private sealed partial class UInt16Value : Operand {
        private ushort ushortValue;

        public override Type GetValueType() {
            return typeof(ushort);
        }

        public override Operand Clone() {
            ushort num = this.ushortValue;
            return new UInt16Value(num);
        }

        public override object GetValue() {
            ushort num = this.ushortValue;
            return num;
        }

        public override void SetValue(object value) {
            this.ushortValue = Convert.ToUInt16(value);
        }

        public override ValueBase AsNull() {
            int num = this.ToInt322();
            return new Int32Value(num);
        }

        public override sbyte ToSByte() {
            ushort num = this.ushortValue;
            return (sbyte)num;
        }

        public override byte ToByte() {
            ushort num = this.ushortValue;
            return (byte)num;
        }

        public override short ToInt16() {
            ushort num = this.ushortValue;
            return (short)num;
        }

        public override ushort ToUInt16() {
            return this.ushortValue;
        }

        public override int ToInt322() {
            return this.ushortValue;
        }

        public override uint ToUInt32() {
            return this.ushortValue;
        }
    }
    private sealed partial class BoolBox : Operand {
        private bool boolValue;

        public override Type GetValueType() {
            return typeof(bool);
        }

        public override Operand Clone() {
            return new BoolBox(this.boolValue);
        }

        public override object GetValue() {
            return this.boolValue;
        }

        public override void SetValue(object value) {
            this.boolValue = Convert.ToBoolean(value);
        }

        public override ValueBase AsNull() {
            int num = this.ToInt322();
            return new Int32Value(num);
        }

        /// <summary>
        /// True maps to 1 and false to 0.
        /// </summary>
        public override int ToInt322() {
            if (!this.boolValue) {
                return 0;
            }
            return 1;
        }
    }
    private sealed class CharValue : Operand {
        private char charValue;

        public CharValue(char value) {
            this.charValue = value;
        }

        public override Type GetValueType() {
            return typeof(char);
        }

        public override Operand Clone() {
            char c = this.charValue;
            return new CharValue(c);
        }

        public override object GetValue() {
            return this.charValue;
        }

        public override void SetValue(object value) {
            this.charValue = Convert.ToChar(value);
        }

        public override ValueBase AsNull() {
            int num = this.ToInt322();
            return new Int32Value(num);
        }

        public override sbyte ToSByte() {
            char c = this.charValue;
            return (sbyte)c;
        }

        public override byte ToByte() {
            char c = this.charValue;
            return (byte)c;
        }

        public override short ToInt16() {
            return (short)this.charValue;
        }

        public override ushort ToUInt16() {
            return this.charValue;
        }

        public override int ToInt322() {
            return this.charValue;
        }

        public override uint ToUInt32() {
            return this.charValue;
        }
    }
    private sealed partial class ByteValue : Operand {
        private byte byteValue;

        public override Type GetValueType() {
            return typeof(byte);
        }

        public override Operand Clone() {
            return new ByteValue(this.byteValue);
        }

        public override object GetValue() {
            return this.byteValue;
        }

        public override void SetValue(object value) {
            this.byteValue = Convert.ToByte(value);
        }

        public override ValueBase AsNull() {
            int num = this.ToInt322();
            return new Int32Value(num);
        }

        public override sbyte ToSByte() {
            byte b = this.byteValue;
            return (sbyte)b;
        }

        public override byte ToByte() {
            return this.byteValue;
        }

        public override short ToInt16() {
            return this.byteValue;
        }

        public override ushort ToUInt16() {
            return this.byteValue;
        }

        public override int ToInt322() {
            return this.byteValue;
        }

        public override uint ToUInt32() {
            return this.byteValue;
        }
    }
    private sealed partial class SByteValue : Operand {
        private sbyte sbyteValue;

        public override Type GetValueType() {
            return typeof(sbyte);
        }

        public override Operand Clone() {
            return new SByteValue(this.sbyteValue);
        }

        public override object GetValue() {
            sbyte b = this.sbyteValue;
            return b;
        }

        public override void SetValue(object value) {
            this.sbyteValue = Convert.ToSByte(value);
        }

        public override ValueBase AsNull() {
            int num = this.ToInt322();
            return new Int32Value(num);
        }

        public override sbyte ToSByte() {
            return this.sbyteValue;
        }

        public override byte ToByte() {
            sbyte b = this.sbyteValue;
            return (byte)b;
        }

        public override short ToInt16() {
            return this.sbyteValue;
        }

        public override ushort ToUInt16() {
            sbyte b = this.sbyteValue;
            return (ushort)b;
        }

        public override int ToInt322() {
            return this.sbyteValue;
        }

        public override uint ToUInt32() {
            // Sign-extends before the unsigned reinterpretation, so -1 becomes 4294967295.
            return (uint)this.sbyteValue;
        }
    }
    private sealed partial class UInt32Value : Operand {
        private uint uintValue;

        public override Type GetValueType() {
            return typeof(uint);
        }

        public override Operand Clone() {
            return new UInt32Value(this.uintValue);
        }

        public override object GetValue() {
            uint num = this.uintValue;
            return num;
        }

        public override void SetValue(object value) {
            this.uintValue = Convert.ToUInt32(value);
        }

        public override ValueBase AsNull() {
            int num = this.ToInt322();
            return new Int32Value(num);
        }

        public override sbyte ToSByte() {
            uint num = this.uintValue;
            return (sbyte)num;
        }

        public override byte ToByte() {
            uint num = this.uintValue;
            return (byte)num;
        }

        public override short ToInt16() {
            uint num = this.uintValue;
            return (short)num;
        }

        public override ushort ToUInt16() {
            uint num = this.uintValue;
            return (ushort)num;
        }

        /// <summary>
        /// Values above int.MaxValue wrap to negative; for example, 4294967295 becomes -1.
        /// </summary>
        public override int ToInt322() {
            uint num = this.uintValue;
            return (int)num;
        }

        public override uint ToUInt32() {
            return this.uintValue;
        }
    }
    private sealed class UInt64Value : Operand {
        private ulong ulongValue;

        public UInt64Value(ulong value) {
            this.ulongValue = value;
        }

        public override Type GetValueType() {
            return typeof(ulong);
        }

        public override Operand Clone() {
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
        public override ValueBase AsNull() {
            return new Int64Value(this.ToInt64());
        }

        public override sbyte ToSByte() {
            ulong num = this.ulongValue;
            return (sbyte)num;
        }

        public override byte ToByte() {
            return (byte)this.ulongValue;
        }

        public override short ToInt16() {
            ulong num = this.ulongValue;
            return (short)num;
        }

        public override ushort ToUInt16() {
            return (ushort)this.ulongValue;
        }

        public override int ToInt322() {
            ulong num = this.ulongValue;
            return (int)num;
        }

        public override uint ToUInt32() {
            return (uint)this.ulongValue;
        }

        public override long ToInt64() {
            return (long)this.ulongValue;
        }

        public override ulong ToUInt64() {
            return this.ulongValue;
        }
    }
    private sealed partial class ObjectBox : ValueBase {
        private object objectValue;

        public override Type GetValueType() {
            return typeof(object);
        }

        public override TypeCode GetTypeCode() {
            return TypeCode.Object;
        }

        public override Operand Clone() {
            object obj = this.objectValue;
            return new ObjectBox(obj);
        }

        public override object GetValue() {
            return this.objectValue;
        }

        public override void SetValue(object value) {
            this.objectValue = value;
        }

        public override bool HasValue() {
            object obj = this.objectValue;
            return obj != null;
        }
    }
    private sealed partial class PointerValue : ValueBase {
        private object rawValue;

        private Type valueType;

        private Operand boxed;

        /// <summary>
        /// Turns a boxed pointer into a plain integer holder whose width matches the process, so
        /// all numeric conversions can be delegated to it. A null pointer becomes zero.
        /// </summary>
        private static unsafe Operand FromPointer(object value) {
            IntPtr intPtr = ((value != null) ? new IntPtr(Pointer.Unbox(value)) : IntPtr.Zero);
            if (IntPtr.Size == 4) {
                int num = intPtr.ToInt32();
                return new Int32Value(num);
            }
            long num2 = intPtr.ToInt64();
            return new Int64Value(num2);
        }

        public override Type GetValueType() {
            return typeof(object);
        }

        public Type GetStoredType() {
            return this.valueType;
        }

        /// <summary>
        /// Reports an unsigned code whose width matches the pointer size, even though GetValueType
        /// reports object.
        /// </summary>
        public override TypeCode GetTypeCode() {
            if (IntPtr.Size != 4) {
                return TypeCode.UInt64;
            }
            return TypeCode.UInt32;
        }

        public override Operand Clone() {
            object obj = this.rawValue;
            return new PointerValue(obj, this.valueType);
        }

        public override object GetValue() {
            return this.rawValue;
        }

        /// <summary>
        /// The integer view in boxed is rebuilt on every write. The To* methods and ConvertTo
        /// depend on it, so it must never fall out of step with rawValue.
        /// </summary>
        public override void SetValue(object value) {
            this.rawValue = value;
            // On a 32-bit process the pointer is held as a signed Int32Value. Addresses at or
            // above 2^31 therefore read back as negative through ToInt322 and ToInt64.
            this.boxed = BinaryOperators.PointerValue.FromPointer(value);
        }

        public override bool HasValue() {
            object obj = this.rawValue;
            return obj != null;
        }

        /// <summary>
        /// These conversions read boxed, which only SetValue assigns here, so they rely on SetValue
        /// having run first.
        /// </summary>
        public override sbyte ToSByte() {
            return this.boxed.ToSByte();
        }

        public override short ToInt16() {
            return this.boxed.ToInt16();
        }

        public override int ToInt322() {
            return this.boxed.ToInt322();
        }

        public override long ToInt64() {
            return this.boxed.ToInt64();
        }

        public override byte ToByte() {
            return this.boxed.ToByte();
        }

        public override ushort ToUInt16() {
            return this.boxed.ToUInt16();
        }

        public override uint ToUInt32() {
            return this.boxed.ToUInt32();
        }

        public override ulong ToUInt64() {
            return this.boxed.ToUInt64();
        }

        public override float ToSingle() {
            return this.boxed.ToSingle();
        }

        public override double ToDouble() {
            return this.boxed.ToDouble();
        }

        public override IntPtr ToIntPtr() {
            return this.boxed.ToIntPtr();
        }

        public override UIntPtr ToUIntPtr() {
            return this.boxed.ToUIntPtr();
        }

        public override object ConvertTo(Type targetType, bool fromUnsigned) {
            return this.boxed.ConvertTo(targetType, fromUnsigned);
        }
    }
    private sealed partial class BoxedValue : ValueBase {
        private object referenceValue;

        public override Type GetValueType() {
            return typeof(ValueType);
        }

        public override Operand Clone() {
            object obj = this.referenceValue;
            return new BoxedValue(obj);
        }

        public override object GetValue() {
            return this.referenceValue;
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
            this.referenceValue = value;
        }
    }
    private sealed class ArgumentsValue : ValueBase {
        private Array arrayValue;

        public ArgumentsValue(Array value) {
            this.arrayValue = value;
        }

        public override Type GetValueType() {
            return typeof(Array);
        }

        public override Operand Clone() {
            Array array = this.arrayValue;
            return new ArgumentsValue(array);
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
    /// IsNull is always true for these accessors, whatever they refer to. HasValue reports
    /// separately whether a target is present.
    /// </summary>
    private abstract class AccessorBase : ValueBase {
        public override bool IsNull() {
            return true;
        }
    }
    private sealed partial class ElementReference : AccessorBase {
        private Operand inner;

        public override Type GetValueType() {
            return this.inner.GetValueType();
        }

        /// <summary>
        /// The copy points at the same inner operand rather than a copy of it, so both see the same
        /// writes.
        /// </summary>
        public override Operand Clone() {
            return new ElementReference(this.inner);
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
        private Operand first;

        private Operand second;

        public override Type GetValueType() {
            return this.first.GetValueType();
        }

        /// <summary>
        /// The copy shares the same first and second operands, so writes through either copy reach
        /// the same slots.
        /// </summary>
        public override Operand Clone() {
            Operand operand = this.first;
            return new PairBox(operand, this.second);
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
            Operand operand = this.first;
            return operand != null;
        }
    }
    private sealed partial class FieldAccessor : AccessorBase {
        private FieldInfo field;

        private object target;

        public FieldAccessor(FieldInfo field, object target) {
            this.field = field;
            this.target = target;
        }

        public override Type GetValueType() {
            return this.field.FieldType;
        }

        public override Operand Clone() {
            FieldInfo fieldInfo = this.field;
            return new FieldAccessor(fieldInfo, this.target);
        }

        /// <summary>
        /// Reads the field live on each call. A null target only works for static fields.
        /// </summary>
        public override object GetValue() {
            return this.field.GetValue(this.target);
        }

    #endregion
    }
}
