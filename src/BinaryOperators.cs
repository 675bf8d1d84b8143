using System;
using System.Collections.Generic;
using System.Reflection;

public partial class BinaryOperators {
    private Type ResolveCachedType(int metadataToken) {
        lock (constantCache) {
            object result;
            if (constantCache.TryGetValue(metadataToken, out result)) {
                return (Type) result;
            }

            // Resolution happens under the lock, so each token is resolved and added only once.
            Type type = module.ResolveType(metadataToken);

            constantCache.Add(metadataToken, type);

            return type;
        }
    }

    private MethodBase ResolveCachedMethod(int metadataToken) {
        lock (constantCache) {
            object result;
            if (constantCache.TryGetValue(metadataToken, out result)) {
                return (MethodBase) result;
            }

            MethodBase method = module.ResolveMethod(metadataToken);

            constantCache.Add(metadataToken, method);

            return method;
        }
    }

    private FieldInfo ResolveCachedField(int metadataToken) {
        lock (constantCache) {
            if (!constantCache.TryGetValue(metadataToken, out var token)) {
                FieldInfo field = module.ResolveField(metadataToken);

                constantCache.Add(metadataToken, field);

                return field;
            }

            return (FieldInfo) token;
        }
    }

    private Operand ConstructWithArguments(MethodBase methodBase) {
        var parameters = methodBase.GetParameters();

        Dictionary<int, Operand> byrefrefs = new Dictionary<int, Operand>();

        object[] args = new object[parameters.Length];

        // Arguments come off the stack last-first, so the loop fills args from the highest index
        // down to keep parameter order.
        for (int len = parameters.Length - 1; len >= 0; len -= 1) {
            Operand operand = PopOperand();
            // Only operands whose IsReference() is true are recorded, and only these receive the
            // post-call value from args.
            if (operand.IsReference())
                byrefrefs[len] = operand;
            args[len] = ConvertValue(operand, parameters[len].ParameterType).GetValue();
        }

        object obj = ((ConstructorInfo) methodBase).Invoke(args);

        // Runs after Invoke so values the constructor wrote into args are copied back to their
        // operands.
        foreach (KeyValuePair<int, Operand> argsbyref in byrefrefs)
            argsbyref.Value.SetValue(args[argsbyref.Key]);

        return ConvertValue(obj, methodBase.DeclaringType);
    }

    /// <summary>
    /// Returns false when the call was emulated here, true when the method is not a
    /// Nullable&lt;T&gt; member and must be invoked normally.
    /// </summary>
    private bool TryGetNullableMember(MethodBase method, object o, ref object returnvalue, object[] args) {
        if (method.DeclaringType == null) return true;
        Type nullableType = method.DeclaringType;

        do {
            if (!nullableType.IsGenericType) return true;
            if (nullableType.GetGenericTypeDefinition() != typeof (Nullable<>)) return true;

            // A null boxed object stands for an empty nullable, so HasValue is just a null check.
            if (method.Name == "get_HasValue")
                returnvalue = (o != null);
            else if (method.Name == "get_Value") {
                if (o == null) throw new InvalidOperationException();

                returnvalue = o;
            }
            else if (method.Name.Equals("GetValueOrDefault")) {
                // An empty nullable yields the fallback argument, or else the underlying type's
                // default, e.g. 0 for int?.
                if (o == null)
                    o = args.Length > 0 ? args[0] : Activator.CreateInstance(Nullable.GetUnderlyingType(method.DeclaringType));

                returnvalue = o;
            }

            return false;
        } while (false);
    }
}
