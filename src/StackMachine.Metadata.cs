using System;
using System.Collections.Generic;
using System.Reflection;

public partial class StackMachine
{
    private string ResolveString(int e)
    {
        object value;
        // The lookup and the add happen under one lock, so two threads cannot both add the same
        // token.
        lock (StackMachine.tokenCache)
        {
            string result;
            if (StackMachine.tokenCache.TryGetValue(e, out value))
            {
                result = (string)value;
            }
            else
            {
                string text = this.module.ResolveString(e);
                StackMachine.tokenCache.Add(e, text);
                result = text;
            }
            return result;
        }
    }

    private Type ResolveType(int e)
    {
        object obj;
        Type result;
        lock (StackMachine.tokenCache)
        {
            bool flag = StackMachine.tokenCache.TryGetValue(e, out obj);
            if (flag)
            {
                result = (Type)obj;
            }
            else
            {
                Type type = this.module.ResolveType(e);
                StackMachine.tokenCache.Add(e, type);
                result = type;
            }
        }
        return result;
    }

    private MethodBase ResolveMethod(int e)
    {
        object obj;
        MethodBase methodBase;
        lock (StackMachine.tokenCache)
        {
            if (StackMachine.tokenCache.TryGetValue(e, out obj))
            {
                methodBase = (MethodBase)obj;
            }
            else
            {
                MethodBase methodBase2 = this.module.ResolveMethod(e);
                StackMachine.tokenCache.Add(e, methodBase2);
                methodBase = methodBase2;
            }
        }
        return methodBase;
    }

    private FieldInfo ResolveField(int e)
    {
        object obj;
        FieldInfo fieldInfo;
        lock (StackMachine.tokenCache)
        {
            if (StackMachine.tokenCache.TryGetValue(e, out obj))
            {
                fieldInfo = (FieldInfo)obj;
            }
            else
            {
                FieldInfo fieldInfo2 = this.module.ResolveField(e);
                StackMachine.tokenCache.Add(e, fieldInfo2);
                fieldInfo = fieldInfo2;
            }
        }
        return fieldInfo;
    }

    private StackValue Construct(MethodBase e)
    {
        ParameterInfo[] parameters = e.GetParameters();
        Dictionary<int, StackValue> dictionary = new Dictionary<int, StackValue>();
        object[] array = new object[parameters.Length];
        // Arguments are popped last to first because the final argument sits on top of the stack,
        // so index i always receives the parameter it was pushed for.
        for (int i = parameters.Length - 1; i >= 0; i--)
        {
            StackValue value = PopValue();
            // Reference values stand for by-reference slots; their indices are kept so the
            // values Invoke leaves in the array can be copied back to them.
            if (value.IsReference())
            {
                dictionary[i] = value;
            }
            array[i] = this.ConvertTo(value, parameters[i].ParameterType).GetValue();
        }
        ConstructorInfo constructorInfo = (ConstructorInfo)e;
        object obj = constructorInfo.Invoke(array);
        // This runs only after Invoke, because the constructor writes by-reference results into
        // the same argument array.
        foreach (KeyValuePair<int, StackValue> keyValuePair in dictionary)
        {
            keyValuePair.Value.SetValue(array[keyValuePair.Key]);
        }
        return this.ConvertTo(obj, e.DeclaringType);
    }

    /// <summary>
    /// Returns true only when e is HasValue, Value or GetValueOrDefault on a Nullable&lt;T&gt;; p
    /// then holds the result. A boxed Nullable with no value arrives as a null reference in m.
    /// </summary>
    private bool TryGetNullableValue(MethodBase e, object m, ref object p, object[] s)
    {
        Type declaringType = e.DeclaringType;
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
        if (string.Equals(e.Name, "get_HasValue", StringComparison.Ordinal))
        {
            p = m != null;
            return true;
        }
        if (string.Equals(e.Name, "get_Value", StringComparison.Ordinal))
        {
            if (m == null)
            {
                // Matches Nullable.Value, which throws when there is no value.
                throw new InvalidOperationException();
            }
            p = m;
            return true;
        }
        if (!e.Name.Equals("GetValueOrDefault", StringComparison.Ordinal))
        {
            return false;
        }
        if (m == null)
        {
            // For a null receiver, the overload's fallback argument, or else a new instance of the
            // underlying type, stands in for its default, for example 0 for int.
            m = s.Length > 0 ? s[0] : Activator.CreateInstance(Nullable.GetUnderlyingType(e.DeclaringType));
        }
        p = m;
        return true;
    }
}
