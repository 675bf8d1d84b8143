using System;

using System.Collections.Generic;

using System.Reflection;

using System.Reflection.Emit;


public partial class StackMachine
{
	/// <summary>
	/// Calls a reflected method or constructor with arguments popped from the value stack. When
	/// isVirtualCall is true a null target throws instead of being called.
	/// </summary>
	private StackValue InvokeMethod(MethodBase method, bool isVirtualCall)
	{
		MethodInfo methodInfo = method as MethodInfo;
		ParameterInfo[] parameters = method.GetParameters();
		Dictionary<int, StackValue> references = new Dictionary<int, StackValue>();
		object[] arguments = new object[parameters.Length];
		// Arguments are popped last-first, so the loop fills the array from the end to keep
		// declaration order.
		for (int i = parameters.Length - 1; i >= 0; i--)
		{
			StackValue argument = PopValue();
			if (argument.IsReference())
			{
				// Operands for which IsReference holds are remembered so their values can be written
				// back after the call, as by-reference arguments.
				references[i] = argument;
			}
			arguments[i] = ConvertTo(argument, parameters[i].ParameterType).GetValue();
		}
		StackValue @this;
		if (!method.IsStatic)
		{
			@this = PopValue();
		}
		else
		{
			@this = null;
		}
		object target = @this == null ? null : @this.GetValue();
		if (isVirtualCall && target == null)
		{
			throw new NullReferenceException();
		}
		object result = null;
		if (method.IsConstructor && method.DeclaringType.IsValueType)
		{
			// A value-type constructor builds a new boxed instance, and the result is stored back
			// into the target operand instead of being returned.
			target = Activator.CreateInstance(method.DeclaringType, arguments);
			if (@this != null && @this.IsReference())
			{
				@this.SetValue(ConvertTo(target, method.DeclaringType).GetValue());
			}
		}
		else if (!TryGetNullableValue(method, target, ref result, arguments))
		{
			// A virtual, non-final method reached with isVirtualCall false is called non-virtually
			// through an emitted stub, because MethodBase.Invoke always dispatches virtually.
			if (!isVirtualCall && method.IsVirtual && !method.IsFinal)
			{
				object[] stubArguments = new object[parameters.Length + 1];
				stubArguments[0] = target;
				for (int i = 0; i < parameters.Length; i++)
				{
					stubArguments[i + 1] = arguments[i];
				}
				DynamicMethod dynamicMethod;
				lock (dynamicMethods)
				{
					if (!dynamicMethods.TryGetValue(method, out dynamicMethod))
					{
						Type[] stubParameterTypes = new Type[stubArguments.Length];
						stubParameterTypes[0] = method.DeclaringType;
						for (int i = 0; i < parameters.Length; i++)
						{
							stubParameterTypes[i + 1] = parameters[i].ParameterType;
						}
						Type returnType;
						if (methodInfo != null && methodInfo.ReturnType != typeof(void))
						{
							returnType = methodInfo.ReturnType;
						}
						else
						{
							returnType = null;
						}
						dynamicMethod = new DynamicMethod("", returnType, stubParameterTypes, typeof(StackMachine).Module, true);
						ILGenerator iLGenerator = dynamicMethod.GetILGenerator();
						// The loads follow the method alone, since the stub is cached for it: a value
						// type's this goes by address, and a by-reference parameter is an address
						// already, so the callee writes through to stubArguments for write-back.
						iLGenerator.Emit(method.DeclaringType.IsValueType ? OpCodes.Ldarga : OpCodes.Ldarg, (short)0);
						for (int i = 1; i < stubParameterTypes.Length; i++)
						{
							iLGenerator.Emit(OpCodes.Ldarg, (short)i);
						}
						iLGenerator.Emit(OpCodes.Call, methodInfo);
						iLGenerator.Emit(OpCodes.Ret);
						dynamicMethods[method] = dynamicMethod;
					}
				}
				result = dynamicMethod.Invoke(null, stubArguments);
				foreach (KeyValuePair<int, StackValue> reference in references)
				{
					reference.Value.SetValue(stubArguments[reference.Key + 1]);
				}
				// Cleared so the general write-back below does not overwrite these operands with
				// the unchanged values in arguments.
				references.Clear();
			}
			else
			{
				result = method.Invoke(target, arguments);
			}
		}
		foreach (KeyValuePair<int, StackValue> reference in references)
		{
			reference.Value.SetValue(arguments[reference.Key]);
		}
		if (methodInfo == null || methodInfo.ReturnType == typeof(void))
		{
			return null;
		}
		return ConvertTo(result, methodInfo.ReturnType);
	}

	/// <summary>
	/// Runs a nested bytecode routine at offset, reading argument and return type tokens there
	/// and restoring the reader position before the call. With checkFirstArgument a null first
	/// argument throws.
	/// </summary>
	private StackValue RunRoutine(int offset, bool checkFirstArgument)
	{
		int savedOffset = ProgramCounter;
		ProgramCounter = offset;
		ushort count = (ushort)ReadInt16();
		Dictionary<int, StackValue> references = new Dictionary<int, StackValue>();
		object[] arguments = null;
		if (count > 0)
		{
			arguments = new object[count];
			for (int i = count - 1; i >= 0; i--)
			{
				StackValue argument = PopValue();
				if (argument.IsReference())
				{
					references[i] = argument;
				}
				arguments[i] = ConvertTo(argument, ResolveType(ReadInt32())).GetValue();
			}
		}
		int returnTypeToken = ReadInt32();
		offset = ProgramCounter;
		ProgramCounter = savedOffset;
		if (checkFirstArgument && (arguments == null || arguments[0] == null))
		{
			throw new NullReferenceException();
		}
		object returnValue = new StackMachine(module, baseAddress).Invoke(arguments, offset);
		foreach (KeyValuePair<int, StackValue> reference in references)
		{
			reference.Value.SetValue(arguments[reference.Key]);
		}
		if (returnTypeToken != 0)
		{
			Type type = ResolveType(returnTypeToken);
			if (type != typeof(void))
			{
				return ConvertTo(returnValue, type);
			}
		}
		return null;
	}

	private bool IsInstanceOf(object value, Type type)
	{
		if (value == null)
		{
			// A null value is treated as fitting any type.
			return true;
		}
		Type valueType = value.GetType();
		return valueType == type || type.IsAssignableFrom(valueType);
	}
}
