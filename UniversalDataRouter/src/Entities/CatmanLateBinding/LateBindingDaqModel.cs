/*
 * Forwards the block calls of the add-in by member name to a DAQ object passed in as a plain
 * object, unboxing each reply to int. Both calls have a by-ref argument: its slot is flagged in a
 * single ParameterModifier and copied back after the call, because InvokeMember updates only the
 * argument array.
 */
using System;
using System.Reflection;

namespace UniversalDataRouter.Entities.CatmanLateBinding
{
	public class LateBindingDaqModel : catmanEASY.clsDAQ
{
    private readonly object _daq;
    private readonly Type _type;

    public LateBindingDaqModel(object daq)
    {
        _daq = daq;
        _type = _daq.GetType();
    }

    public int CurrentBlockSize(object channel, ref short size)
    {
			var paramArray = new object[] { channel, size };

			ParameterModifier[] modifiers = new ParameterModifier[1]
			{
			new ParameterModifier(paramArray.Length)
			{
				[0] = false,
				[1] = true, //by ref
			} //ref
			};

			var result = (int)_type.InvokeMember(
				"CurrentBlockSize", System.Reflection.BindingFlags.InvokeMethod, null,
				_daq, paramArray, modifiers, null, null);

			size = (short)paramArray[1];

			return result;
		}

    public int SetCurrentBlock(object channel, int start, int count, ref Array data)
    {
			var paramArray = new object[] { channel, start, count, data };

			ParameterModifier[] modifiers = new ParameterModifier[1]
			{
			new ParameterModifier(paramArray.Length)
			{
				[0] = false,
				[1] = false,
				[2] = false,
				[3] = true, //by ref
			} //ref
			};

			var result = (int)_type.InvokeMember(
				"SetCurrentBlock", System.Reflection.BindingFlags.InvokeMethod, null,
				_daq, paramArray, modifiers, null, null);

			data = (Array)paramArray[3];

			return result;
		}
}
}
