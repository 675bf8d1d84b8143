using System;
using System.Collections.Generic;
using System.Reflection;

public partial class ArithmeticEvaluator
{
    private void PushItemAt()
    {
        // The operand is read as unsigned, so raw -1 becomes slot 65535, not a negative index.
        ushort index = (ushort)this.ReadInt16Operand();
        // The clone keeps later changes to the pushed value out of the argument slot, unlike
        // PushWrappedItem, which wraps the slot itself.
        Operand value = this.ArgumentValues[index].Clone();
        this.PushValue(value);
    }

    private void PushWrappedItem()
    {
        List<Operand> list = this.ArgumentValues;
        ushort index = (ushort)this.ReadInt16Operand();
        this.PushValue(new ForwardingHolder(list[index]));
    }

    private void ConvertAndAssign()
    {
        Operand value = this.PopValue();
        Operand target = this.ArgumentValues[(ushort)this.ReadInt16Operand()];
        // Converting to the slot's current type keeps that type when the value is assigned.
        Type type = target.GetClrType();
        Operand converted = this.ConvertValue(value, type);
        target.SetValue(converted.__n2611819fdde609f0b9191e52());
    }

    private void ReadTypeToken()
    {
        Operand operand = this.PopValue();
        this.CurrentType = this.ResolveType(operand.ToInt322());
    }

    private void PushMethodFromToken()
    {
        MethodBase method = this.ResolveMethod(this.PopValue().ToInt322());
        // A null result pushes nothing, so the stack only grows when the call yields a value.
        Operand result = this.InvokeMethod(method, false);
        if (result != null)
            this.PushValue(result);
    }

    /// <summary>
    /// A type set by ReadTypeToken applies to this call only and is cleared afterwards. A
    /// same-named method on that type with equal parameter types replaces the resolved one.
    /// </summary>
    private void ResolveOverload()
    {
        MethodBase method = this.ResolveMethod(this.PopValue().ToInt322());
        if (this.CurrentType != null)
        {
            ParameterInfo[] parameters = method.GetParameters();
            Type[] types = new Type[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
                types[i] = parameters[i].ParameterType;
            MethodInfo overload = this.CurrentType.GetMethod(method.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.InvokeMethod | BindingFlags.GetProperty | BindingFlags.SetProperty, null, types, null);
            if (overload != null)
                method = overload;
            this.CurrentType = null;
        }
        Operand result = this.InvokeMethod(method, true);
        if (result != null)
            this.PushValue(result);
    }

    private void PushMethodBase()
    {
        MethodBase method = this.PopValue().__n2611819fdde609f0b9191e52() as MethodBase;
        if (method == null)
            throw new ArgumentException();
        Operand result = this.InvokeMethod(method, false);
        if (result != null)
            this.PushValue(result);
    }

    private void PushFieldOrMethod()
    {
        Operand operand = this.PopValue();
        Operand result = this.ResolveSlot(operand.ToInt322(), false);
        if (result == null)
            return;
        this.PushValue(result);
    }

    private void PushMemberReference()
    {
        Operand result = this.ResolveSlot(this.PopValue().ToInt322(), true);
        if (result != null)
            this.PushValue(result);
    }

    private void PushMethodInfo()
    {
        Operand operand = this.PopValue();
        MethodBase method = this.ResolveMethod(operand.ToInt322());
        Operand result = this.CreateInstance(method);
        if (result != null)
            this.PushValue(result);
    }

    /// <summary>
    /// The type token is on top with the target beneath it. Nullable types and reference types
    /// reset to null; for other value types, each field is set to its type's default.
    /// </summary>
    private void InitializeValueType()
    {
        Operand operand = this.PopValue();
        Type type = this.ResolveType(operand.ToInt322());
        Operand target = this.PopValue();
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
        {
            target.SetValue(null);
            return;
        }
        if (type.IsValueType)
        {
            FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < fields.Length; i++)
            {
                FieldInfo field = fields[i];
                object defaultValue = field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null;
                field.SetValue(target.__n2611819fdde609f0b9191e52(), defaultValue);
            }
            return;
        }
        target.SetValue(null);
    }

    /// <summary>
    /// Pops kind, second and first, and pushes the comparison result. This differs from
    /// PushBoundIndex only in the flag passed to Compare.
    /// </summary>
    private void PushNewIndexedValue()
    {
        Operand operand = this.PopValue();
        int kind = operand.ToInt322();
        Operand second = this.PopValue();
        Operand first = this.PopValue();
        int result = this.Compare(first, second, false, kind);
        this.PushValue(new Int32Holder(result));
    }

    private void PushBoundIndex()
    {
        Operand operand = this.PopValue();
        int kind = operand.ToInt322();
        Operand second = this.PopValue();
        Operand first = this.PopValue();
        int result = this.Compare(first, second, true, kind);
        this.PushValue(new Int32Holder(result));
    }

    private void CreateArrayValue()
    {
        Operand operand = this.PopValue();
        Type type = this.ResolveType(operand.ToInt322());
        // The type token is popped before the length; a negative length makes Array.CreateInstance
        // throw.
        Array instance = Array.CreateInstance(type, this.PopValue().ToInt322());
        this.PushValue(new ArrayValue(instance));
    }

    /// <summary>
    /// Stack, from top: type token, value, index, array. The value is converted to the token type
    /// and then to the array's element type.
    /// </summary>
    private void StoreArrayElement()
    {
        Operand operand = this.PopValue();
        Type type = this.ResolveType(operand.ToInt322());
        Operand value = this.PopValue();
        Operand index = this.PopValue();
        Array array = this.PopValue().__n2611819fdde609f0b9191e52() as Array;
        if (array == null)
            throw new ArgumentException();
        Operand converted = this.ConvertValue(value, type);
        Operand element = this.ConvertValue(converted, array.GetType().GetElementType());
        array.SetValue(element.__n2611819fdde609f0b9191e52(), index.ToInt322());
    }

    private void LoadArrayElement()
    {
        Type type = this.ResolveType(this.PopValue().ToInt322());
        Operand index = this.PopValue();
        Array array = this.PopValue().__n2611819fdde609f0b9191e52() as Array;
        if (array == null)
            throw new ArgumentException();
        object value = array.GetValue(index.ToInt322());
        Operand result = this.ConvertValue(value, type);
        this.PushValue(result);
    }

    private void PushArrayLength()
    {
        Array array = this.PopValue().__n2611819fdde609f0b9191e52() as Array;
        if (array == null)
            throw new ArgumentException();
        this.PushValue(new Int32Holder(array.Length));
    }

    private void PushArrayRef()
    {
        Operand index = this.PopValue();
        Array array = this.PopValue().__n2611819fdde609f0b9191e52() as Array;
        if (array == null)
            throw new ArgumentException();
        this.PushValue(new ArrayElement(array, index.ToInt322()));
    }

    private void PushMethodRef()
    {
        Operand operand = this.PopValue();
        MethodBase method = this.ResolveMethod(operand.ToInt322());
        this.PushValue(new MethodHandleValue(method));
    }

    /// <summary>
    /// Finds the override that the runtime type of the instance would call. The walk goes up the
    /// base types and stops at the declaring type; if no override has this method as its base
    /// definition, the resolved method is used unchanged.
    /// </summary>
    private void ResolveCalledMethod()
    {
        MethodBase method = this.ResolveMethod(this.PopValue().ToInt322());
        object instance = this.PopValue().__n2611819fdde609f0b9191e52();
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

    private void ReadIndex()
    {
        Operand operand = this.PopValue();
        this.Index = operand.ToInt322();
    }

    private void SkipOperand()
    {
        this.PopValue();
    }

    /// <summary>
    /// Pops the destination index, then the target offset. Each control frame whose secondary
    /// offset lies below the target is left, and its kind-2 handler offsets are pushed in reverse,
    /// so the first handler is popped and run first and the destination runs last.
    /// </summary>
    private void UnwindStack()
    {
        this.IndexStack.Push(this.PopValue().ToInt322());
        int target = this.PopValue().ToInt322();
        while (this.ControlStack.Count != 0 && target > this.ControlStack.Peek().GetSecondary())
        {
            List<Frame> handlers = this.ControlStack.Pop().oq();
            for (int i = handlers.Count; i > 0; i--)
            {
                Frame handler = handlers[i - 1];
                if (handler.GetKind() == 2)
                    this.IndexStack.Push(handler.GetOffset());
            }
        }
        // Leaving by a jump drops any pending exception and pending results before resuming at the
        // top of the index stack.
        this.PendingException = null;
        this.Results.Clear();
        this.Index = this.IndexStack.Pop();
    }

    private void RethrowOrReturn()
    {
        // When a handler ends, a pending exception keeps propagating; otherwise execution resumes
        // at the next queued index, which is either another handler or the jump destination.
        if (this.PendingException != null)
        {
            this.DispatchException(this.PendingException);
            return;
        }
        this.Index = this.IndexStack.Pop();
    }

    private void HandleCatch()
    {
        // A zero filter result hands the exception on to the next handler. Any other value accepts
        // it: the frame is popped, the exception is queued as a result and execution continues at
        // the current frame's offset.
        if (this.PopValue().ToInt322() == 0)
        {
            this.DispatchException(this.PendingException);
            return;
        }
        this.ControlStack.Pop();
        this.Results.Push((EmptyValue)new ExceptionAction(this.PendingException));
        this.Index = this.CurrentFrame.GetOffset();
        this.CurrentFrame = null;
    }

    private void CastAndBox()
    {
        Type type = this.ResolveType(this.PopValue().ToInt322());
        Operand value = this.PopValue();
        object boxed = this.ConvertValue(value, type).__n2611819fdde609f0b9191e52();
        this.PushValue(new ExceptionAction(boxed));
    }

    private void ConvertOperand()
    {
        Type type = this.ResolveType(this.PopValue().ToInt322());
        object value = this.PopValue().__n2611819fdde609f0b9191e52();
        Operand converted = this.ConvertValue(value, type);
        this.PushValue(converted);
    }
}
