using System;

using System.Collections.Generic;

using System.Reflection;

using System.Reflection.Emit;


public partial class StackMachine
{
	/// <summary>
	/// Calls a reflected method or constructor with arguments popped from the operand stack. When b
	/// is true a null target throws instead of being called.
	/// </summary>
	private StackValue InvokeMethod(MethodBase a, bool b)
	{
		MethodInfo mi = a as MethodInfo;
		ParameterInfo[] parameters = a.GetParameters();
		Dictionary<int, StackValue> dictionary = new Dictionary<int, StackValue>();
		object[] array = new object[parameters.Length];
		// Arguments are popped last-first, so the loop fills the array from the end to keep
		// declaration order.
		for (int num = parameters.Length - 1; num >= 0; num--)
		{
			StackValue am2 = PopValue();
			if (am2.IsReference())
			{
				// Operands for which IsReference holds are remembered so their values can be written
				// back after the call, as by-reference arguments.
				dictionary[num] = am2;
			}
			array[num] = ConvertTo(am2, parameters[num].ParameterType).GetValue();
		}
		StackValue @this;
		if (!a.IsStatic)
		{
			@this = PopValue();
		}
		else
		{
			@this = null;
		}
		object obj2 = @this == null ? null : @this.GetValue();
		if (b && obj2 == null)
		{
			throw new NullReferenceException();
		}
		object result = null;
		if (a.IsConstructor && a.DeclaringType.IsValueType)
		{
			// A value-type constructor builds a new boxed instance, and the result is stored back
			// into the target operand instead of being returned.
			obj2 = Activator.CreateInstance(a.DeclaringType, array);
			if (@this != null && @this.IsReference())
			{
				@this.SetValue(ConvertTo(obj2, a.DeclaringType).GetValue());
			}
		}
		else if (!TryGetNullableValue(a, obj2, ref result, array))
		{
			// A virtual, non-final method reached with b false is called non-virtually through an
			// emitted stub, because MethodBase.Invoke always dispatches virtually.
			if (!b && a.IsVirtual && !a.IsFinal)
			{
				object[] array2 = new object[parameters.Length + 1];
				array2[0] = obj2;
				for (int i = 0; i < parameters.Length; i++)
				{
					array2[i + 1] = array[i];
				}
				DynamicMethod dynamicMethod;
				lock (dynamicMethods)
				{
					if (!dynamicMethods.TryGetValue(a, out dynamicMethod))
					{
						Type[] array3 = new Type[array2.Length];
						array3[0] = a.DeclaringType;
						for (int num3 = 0; num3 < parameters.Length; num3++)
						{
							array3[num3 + 1] = parameters[num3].ParameterType;
						}
						string text = "";
						Type returnType;
						if (mi != null && mi.ReturnType != typeof(void))
						{
							returnType = mi.ReturnType;
						}
						else
						{
							returnType = null;
						}
						dynamicMethod = new DynamicMethod(text, returnType, array3, typeof(StackMachine).Module, true);
						ILGenerator iLGenerator = dynamicMethod.GetILGenerator();
						// The loads follow the method alone, since the stub is cached for it: a value
						// type's this goes by address, and a by-reference parameter is an address
						// already, so the callee writes through to array2 for write-back.
						iLGenerator.Emit(a.DeclaringType.IsValueType ? OpCodes.Ldarga : OpCodes.Ldarg, (short)0);
						for (int num3 = 1; num3 < array3.Length; num3++)
						{
							iLGenerator.Emit(OpCodes.Ldarg, (short)num3);
						}
						iLGenerator.Emit(OpCodes.Call, mi);
						iLGenerator.Emit(OpCodes.Ret);
						dynamicMethods[a] = dynamicMethod;
					}
				}
				result = dynamicMethod.Invoke(null, array2);
				foreach (KeyValuePair<int, StackValue> keyValuePair in dictionary)
				{
					keyValuePair.Value.SetValue(array2[keyValuePair.Key + 1]);
				}
				// Cleared so the general write-back below does not overwrite these operands with
				// the unchanged values in array.
				dictionary.Clear();
			}
			else
			{
				result = a.Invoke(obj2, array);
			}
		}
		foreach (KeyValuePair<int, StackValue> current in dictionary)
		{
			current.Value.SetValue(array[current.Key]);
		}
		if (mi == null || mi.ReturnType == typeof(void))
		{
			return null;
		}
		object result3 = result;
		return ConvertTo(result3, mi.ReturnType);
	}

	/// <summary>
	/// Runs a nested bytecode routine at offset a, reading argument and return type tokens there
	/// and restoring the reader position before the call.
	/// </summary>
	private StackValue RunRoutine(int a, bool b)
	{
		int savedOffset = ProgramCounter;
		ProgramCounter = a;
		short num = ReadInt16();
		ushort num2 = (ushort)num;
		Dictionary<int, StackValue> dictionary = new Dictionary<int, StackValue>();
		object[] result = null;
		if (num2 > 0)
		{
			result = new object[(int)num2];
			for (int num5 = num2 - 1; num5 >= 0; num5--)
			{
				StackValue am = PopValue();
				if (am.IsReference())
				{
					dictionary[num5] = am;
				}
				result[num5] = ConvertTo(am, ResolveType(ReadInt32())).GetValue();
			}
		}
		int returnTypeToken = ReadInt32();
		a = ProgramCounter;
		ProgramCounter = savedOffset;
		if (b && (result == null || result[0] == null))
		{
			throw new NullReferenceException();
		}
		object valueType = new StackMachine(module, baseAddress).Invoke(result, a);
		foreach (KeyValuePair<int, StackValue> pair in dictionary)
		{
			pair.Value.SetValue(result[pair.Key]);
		}
		if (returnTypeToken != 0)
		{
			Type type = ResolveType(returnTypeToken);
			if (type != typeof(void))
			{
				return ConvertTo(valueType, type);
			}
		}
		return null;
	}

	private bool IsInstanceOf(object a, Type b)
	{
		if (a == null)
		{
			// A null value is treated as fitting any type.
			return true;
		}
		Type type = a.GetType();
		return type == b || b.IsAssignableFrom(type);
	}
}
