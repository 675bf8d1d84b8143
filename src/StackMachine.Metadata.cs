using System;
using System.Collections.Generic;
using System.Reflection;

public partial class StackMachine
{
    private string ResolveString(int token)
    {
        object value;
        // The lookup and the add happen under one lock, so two threads cannot both add the same
        // token.
        lock (StackMachine.tokenCache)
        {
            string result;
            if (StackMachine.tokenCache.TryGetValue(token, out value))
            {
                result = (string)value;
            }
            else
            {
                string text = this.module.ResolveString(token);
                StackMachine.tokenCache.Add(token, text);
                result = text;
            }
            return result;
        }
    }

    private Type ResolveType(int token)
    {
        object value;
        Type result;
        lock (StackMachine.tokenCache)
        {
            if (StackMachine.tokenCache.TryGetValue(token, out value))
            {
                result = (Type)value;
            }
            else
            {
                Type type = this.module.ResolveType(token);
                StackMachine.tokenCache.Add(token, type);
                result = type;
            }
        }
        return result;
    }

    private MethodBase ResolveMethod(int token)
    {
        object value;
        MethodBase result;
        lock (StackMachine.tokenCache)
        {
            if (StackMachine.tokenCache.TryGetValue(token, out value))
            {
                result = (MethodBase)value;
            }
            else
            {
                MethodBase method = this.module.ResolveMethod(token);
                StackMachine.tokenCache.Add(token, method);
                result = method;
            }
        }
        return result;
    }

    private FieldInfo ResolveField(int token)
    {
        object value;
        FieldInfo result;
        lock (StackMachine.tokenCache)
        {
            if (StackMachine.tokenCache.TryGetValue(token, out value))
            {
                result = (FieldInfo)value;
            }
            else
            {
                FieldInfo field = this.module.ResolveField(token);
                StackMachine.tokenCache.Add(token, field);
                result = field;
            }
        }
        return result;
    }

    private StackValue Construct(MethodBase constructor)
    {
        ParameterInfo[] parameters = constructor.GetParameters();
        Dictionary<int, StackValue> references = new Dictionary<int, StackValue>();
        object[] arguments = new object[parameters.Length];
        // Arguments are popped last to first because the final argument sits on top of the stack,
        // so index i always receives the parameter it was pushed for.
        for (int i = parameters.Length - 1; i >= 0; i--)
        {
            StackValue value = PopValue();
            // Reference values stand for by-reference slots; their indices are kept so the
            // values Invoke leaves in the array can be copied back to them.
            if (value.IsReference())
            {
                references[i] = value;
            }
            arguments[i] = this.ConvertTo(value, parameters[i].ParameterType).GetValue();
        }
        object instance = ((ConstructorInfo)constructor).Invoke(arguments);
        // This runs only after Invoke, because the constructor writes by-reference results into
        // the same argument array.
        foreach (KeyValuePair<int, StackValue> reference in references)
        {
            reference.Value.SetValue(arguments[reference.Key]);
        }
        return this.ConvertTo(instance, constructor.DeclaringType);
    }

    /// <summary>
    /// Returns true only when method is HasValue, Value or GetValueOrDefault on a
    /// Nullable&lt;T&gt;; result then holds its result. A boxed Nullable with no value arrives as a
    /// null reference in instance.
    /// </summary>
    private bool TryGetNullableValue(MethodBase method, object instance, ref object result, object[] arguments)
    {
        Type declaringType = method.DeclaringType;
        if (declaringType == null)
        {
            return false;
        }
        if (!declaringType.IsGenericType)
        {
            return false;
        }
        if (declaringType.GetGenericTypeDefinition() != typeof(Nullable<>))
        {
            return false;
        }
        if (string.Equals(method.Name, "get_HasValue", StringComparison.Ordinal))
        {
            result = instance != null;
            return true;
        }
        if (string.Equals(method.Name, "get_Value", StringComparison.Ordinal))
        {
            if (instance == null)
            {
                // Matches Nullable.Value, which throws when there is no value.
                throw new InvalidOperationException();
            }
            result = instance;
            return true;
        }
        if (!method.Name.Equals("GetValueOrDefault", StringComparison.Ordinal))
        {
            return false;
        }
        if (instance == null)
        {
            // For a null receiver, the overload's fallback argument, or else a new instance of the
            // underlying type, stands in for its default, for example 0 for int.
            instance = arguments.Length > 0 ? arguments[0] : Activator.CreateInstance(Nullable.GetUnderlyingType(method.DeclaringType));
        }
        result = instance;
        return true;
    }
}
