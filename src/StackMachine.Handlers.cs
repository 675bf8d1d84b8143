using System;
using System.Collections.Generic;
using System.Reflection;

public partial class StackMachine
{
    private void LoadSlot()
    {
        // The operand is read as unsigned, so raw -1 becomes slot 65535, not a negative index.
        ushort index = (ushort)this.ReadInt16();
        // The clone keeps later changes to the pushed value out of the slot, unlike
        // LoadSlotAddress, which wraps the slot itself.
        StackValue value = this.VariableSlots[index].Clone();
        this.PushValue(value);
    }

    private void LoadSlotAddress()
    {
        ushort index = (ushort)this.ReadInt16();
        this.PushValue(new ForwardingHolder(this.VariableSlots[index]));
    }

    private void StoreSlot()
    {
        StackValue value = this.PopValue();
        StackValue target = this.VariableSlots[(ushort)this.ReadInt16()];
        // Converting to the slot's current type keeps that type when the value is assigned.
        Type type = target.GetClrType();
        StackValue converted = this.ConvertTo(value, type);
        target.SetValue(converted.GetValue());
    }

    private void SetConstrainedType()
    {
        StackValue operand = this.PopValue();
        this.ConstrainedType = this.ResolveType(operand.AsInt32());
    }

    private void Call()
    {
        MethodBase method = this.ResolveMethod(this.PopValue().AsInt32());
        // A null result pushes nothing, so the stack only grows when the call yields a value.
        StackValue result = this.InvokeMethod(method, false);
        if (result != null)
            this.PushValue(result);
    }

    /// <summary>
    /// A type set by SetConstrainedType applies to this call only and is cleared afterwards. A
    /// same-named method on that type with equal parameter types replaces the resolved one.
    /// </summary>
    private void CallVirtual()
    {
        MethodBase method = this.ResolveMethod(this.PopValue().AsInt32());
        if (this.ConstrainedType != null)
        {
            ParameterInfo[] parameters = method.GetParameters();
            Type[] types = new Type[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
                types[i] = parameters[i].ParameterType;
            MethodInfo overload = this.ConstrainedType.GetMethod(method.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.InvokeMethod | BindingFlags.GetProperty | BindingFlags.SetProperty, null, types, null);
            if (overload != null)
                method = overload;
            this.ConstrainedType = null;
        }
        StackValue result = this.InvokeMethod(method, true);
        if (result != null)
            this.PushValue(result);
    }

    private void CallMethod()
    {
        MethodBase method = this.PopValue().GetValue() as MethodBase;
        if (method == null)
            throw new ArgumentException();
        StackValue result = this.InvokeMethod(method, false);
        if (result != null)
            this.PushValue(result);
    }

    private void CallRoutine()
    {
        StackValue operand = this.PopValue();
        StackValue result = this.RunRoutine(operand.AsInt32(), false);
        if (result == null)
            return;
        this.PushValue(result);
    }

    private void CallRoutineChecked()
    {
        StackValue result = this.RunRoutine(this.PopValue().AsInt32(), true);
        if (result != null)
            this.PushValue(result);
    }

    private void NewObject()
    {
        StackValue operand = this.PopValue();
        MethodBase method = this.ResolveMethod(operand.AsInt32());
        StackValue result = this.Construct(method);
        if (result != null)
            this.PushValue(result);
    }

    /// <summary>
    /// The type token is on top with the target beneath it. Nullable types and reference types
    /// reset to null; for other value types, each instance field is set to its type's default.
    /// </summary>
    private void InitializeValueType()
    {
        StackValue operand = this.PopValue();
        Type type = this.ResolveType(operand.AsInt32());
        StackValue target = this.PopValue();
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
        {
            target.SetValue(null);
            return;
        }
        if (type.IsValueType)
        {
            FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            object value = target.GetValue();
            for (int i = 0; i < fields.Length; i++)
            {
                FieldInfo field = fields[i];
                object defaultValue = field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null;
                field.SetValue(value, defaultValue);
            }
            target.SetValue(value);
            return;
        }
        target.SetValue(null);
    }

    /// <summary>
    /// Pops the default result, second and first, and pushes the comparison result. This differs
    /// from CompareUnsigned only in the flag passed to CompareValues.
    /// </summary>
    private void Compare()
    {
        StackValue operand = this.PopValue();
        int defaultResult = operand.AsInt32();
        StackValue second = this.PopValue();
        StackValue first = this.PopValue();
        int result = this.CompareValues(first, second, false, defaultResult);
        this.PushValue(new Int32Value(result));
    }

    private void CompareUnsigned()
    {
        StackValue operand = this.PopValue();
        int defaultResult = operand.AsInt32();
        StackValue second = this.PopValue();
        StackValue first = this.PopValue();
        int result = this.CompareValues(first, second, true, defaultResult);
        this.PushValue(new Int32Value(result));
    }

    private void CreateArrayValue()
    {
        StackValue operand = this.PopValue();
        Type type = this.ResolveType(operand.AsInt32());
        // The type token is popped before the length; a negative length makes Array.CreateInstance
        // throw.
        Array instance = Array.CreateInstance(type, this.PopValue().AsInt32());
        this.PushValue(new ArrayValue(instance));
    }

    /// <summary>
    /// Stack, from top: type token, value, index, array. The value is converted to the token type
    /// and then to the array's element type.
    /// </summary>
    private void StoreArrayElement()
    {
        StackValue operand = this.PopValue();
        Type type = this.ResolveType(operand.AsInt32());
        StackValue value = this.PopValue();
        StackValue index = this.PopValue();
        Array array = this.PopValue().GetValue() as Array;
        if (array == null)
            throw new ArgumentException();
        StackValue converted = this.ConvertTo(value, type);
        StackValue element = this.ConvertTo(converted, array.GetType().GetElementType());
        array.SetValue(element.GetValue(), index.AsInt32());
    }

    private void LoadArrayElement()
    {
        Type type = this.ResolveType(this.PopValue().AsInt32());
        StackValue index = this.PopValue();
        Array array = this.PopValue().GetValue() as Array;
        if (array == null)
            throw new ArgumentException();
        object value = array.GetValue(index.AsInt32());
        StackValue result = this.ConvertTo(value, type);
        this.PushValue(result);
    }

    private void PushArrayLength()
    {
        Array array = this.PopValue().GetValue() as Array;
        if (array == null)
            throw new ArgumentException();
        this.PushValue(new Int32Value(array.Length));
    }

    private void PushArrayRef()
    {
        StackValue index = this.PopValue();
        Array array = this.PopValue().GetValue() as Array;
        if (array == null)
            throw new ArgumentException();
        this.PushValue(new ArrayElement(array, index.AsInt32()));
    }

    private void LoadFunction()
    {
        StackValue operand = this.PopValue();
        MethodBase method = this.ResolveMethod(operand.AsInt32());
        this.PushValue(new MethodHandleValue(method));
    }

    /// <summary>
    /// Finds the override that the runtime type of the instance would call. The walk goes up the
    /// base types and stops at the declaring type; if no override has this method as its base
    /// definition, the resolved method is used unchanged.
    /// </summary>
    private void LoadVirtualFunction()
    {
        MethodBase method = this.ResolveMethod(this.PopValue().AsInt32());
        object instance = this.PopValue().GetValue();
        Type type = instance.GetType();
        Type declaringType = method.DeclaringType;
        ParameterInfo[] parameters = method.GetParameters();
        Type[] types = new Type[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
            types[i] = parameters[i].ParameterType;
        while (type != null && type != declaringType)
        {
            MethodInfo candidate = type.GetMethod(method.Name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetProperty | BindingFlags.SetProperty | BindingFlags.ExactBinding, null, CallingConventions.Any, types, null);
            if (candidate != null && candidate.GetBaseDefinition() == method)
            {
                method = candidate;
                break;
            }
            type = type.BaseType;
        }
        this.PushValue(new MethodHandleValue(method));
    }

    private void Jump()
    {
        StackValue operand = this.PopValue();
        this.ProgramCounter = operand.AsInt32();
    }

    private void DiscardValue()
    {
        this.PopValue();
    }

    /// <summary>
    /// Pops the destination offset, then the target offset. Each entered block whose try end lies
    /// below the target is left, and its finally handler offsets are pushed in reverse, outermost
    /// block first, so the innermost block's first handler is popped and run first and
    /// the destination runs last.
    /// </summary>
    private void Leave()
    {
        this.JumpStack.Push(this.PopValue().AsInt32());
        int target = this.PopValue().AsInt32();
        List<Block> leftBlocks = new List<Block>();
        while (this.EnteredBlocks.Count != 0 && target > this.EnteredBlocks.Peek().GetTryEnd())
            leftBlocks.Insert(0, this.EnteredBlocks.Pop());
        foreach (Block block in leftBlocks)
        {
            List<HandlerClause> clauses = block.GetClauses();
            for (int i = clauses.Count; i > 0; i--)
            {
                HandlerClause clause = clauses[i - 1];
                if (clause.GetKind() == ClauseFinally)
                    this.JumpStack.Push(clause.GetHandlerOffset());
            }
        }
        // Leaving by a jump drops any pending exception and the value stack before resuming at the
        // top of the jump stack.
        this.pendingException = null;
        this.ValueStack.Clear();
        this.ProgramCounter = this.JumpStack.Pop();
    }

    private void EndFinally()
    {
        // When a handler ends, a pending exception keeps propagating; otherwise execution resumes
        // at the next queued offset, which is either another handler or the jump destination.
        if (this.pendingException != null)
        {
            this.Unwind(this.pendingException);
            return;
        }
        this.ProgramCounter = this.JumpStack.Pop();
    }

    private void EndFilter()
    {
        // A zero filter result hands the exception on to the next handler. Any other value accepts
        // it: the block is popped, the exception is pushed and execution continues at the filter
        // clause's handler offset.
        if (this.PopValue().AsInt32() == 0)
        {
            this.Unwind(this.pendingException);
            return;
        }
        this.EnteredBlocks.Pop();
        this.ValueStack.Push(new ObjectValue(this.pendingException));
        this.ProgramCounter = this.CurrentFilter.GetHandlerOffset();
        this.CurrentFilter = null;
    }

    private void Box()
    {
        Type type = this.ResolveType(this.PopValue().AsInt32());
        StackValue value = this.PopValue();
        object boxed = this.ConvertTo(value, type).GetValue();
        this.PushValue(new ObjectValue(boxed));
    }

    private void ConvertOperand()
    {
        Type type = this.ResolveType(this.PopValue().AsInt32());
        object value = this.PopValue().GetValue();
        StackValue converted = this.ConvertTo(value, type);
        this.PushValue(converted);
    }

    /// <summary>
    /// Pops the argument array that Invoke pushed and gives each argument a slot of its own type.
    /// </summary>
    private void LoadArguments()
    {
        foreach (object argument in (Array)this.PopValue().GetValue())
            this.VariableSlots.Add(this.ConvertTo(argument, argument == null ? typeof(object) : argument.GetType()));
    }

    /// <summary>
    /// Pops a type token and adds a slot holding that type's default value.
    /// </summary>
    private void DeclareLocal()
    {
        this.VariableSlots.Add(this.ConvertTo(null, this.ResolveType(this.PopValue().AsInt32())));
    }

    /// <summary>
    /// Pops a try start offset and enters every declared block that starts there. Declared blocks
    /// keep the outer block first, so the innermost one ends on top of EnteredBlocks.
    /// </summary>
    private void EnterTry()
    {
        int start = this.PopValue().AsInt32();
        foreach (Block block in this.declaredBlocks)
        {
            if (block.GetTryStart() == start)
                this.EnteredBlocks.Push(block);
        }
    }

    /// <summary>
    /// Pops a field token and, for an instance field, the object; pushes a reference to the field.
    /// </summary>
    private void PushFieldReference()
    {
        FieldInfo field = this.ResolveField(this.PopValue().AsInt32());
        object target = field.IsStatic ? null : this.PopValue().GetValue();
        this.PushValue(new FieldHolder(field, target));
    }

    /// <summary>
    /// Pops a type token and a pointer; pushes a reference to the value of that type it points at.
    /// </summary>
    private unsafe void PushPointerReference()
    {
        Type type = this.ResolveType(this.PopValue().AsInt32());
        this.PushValue(new PointerReference(new IntPtr(Pointer.Unbox(this.PopValue().GetValue())), type));
    }

    /// <summary>
    /// Pops a value and a reference, and writes the value, converted to the reference's type,
    /// through it.
    /// </summary>
    private void StoreIndirect()
    {
        StackValue value = this.PopValue();
        StackValue reference = this.PopValue();
        reference.SetValue(this.ConvertTo(value, reference.GetClrType()).GetValue());
    }

    private void Binary(Func<StackValue, StackValue, StackValue> operation)
    {
        StackValue right = this.PopValue();
        StackValue left = this.PopValue();
        this.PushValue(operation(left, right));
    }

    /// <summary>
    /// Pops a type token and a value, and pushes the value converted with an overflow check.
    /// </summary>
    private void ConvertChecked(bool isUnsigned)
    {
        Type type = this.ResolveType(this.PopValue().AsInt32());
        StackValue value = this.PopValue();
        this.PushValue(this.ConvertTo(value.ConvertTo(type, isUnsigned), type));
    }
}
