/*
 * Wraps an I/O object handed in as a plain object and forwards each method call to it by member
 * name through reflection, unboxing the reply to int. The constructor reads the runtime type once,
 * and every later call reuses it, so the wrapped object must be non-null when the wrapper is
 * built. ChannelAttribute is the one call with an in/out argument: it marks that slot by-ref and
 * copies the updated value back after the call. The properties are local auto-properties and are
 * not forwarded.
 */
using System;
using System.Reflection;

namespace UniversalDataRouter.Entities.CatmanLateBinding
{
	public class LateBindingInOutModel : catmanEASY.clsIO
{
    private readonly object _io;
    private readonly Type _type;

    public LateBindingInOutModel(object io)
    {
        _io = io;
        _type = _io.GetType();
    }

    public int AssignToSampleRateGroup(object channel, short srGroup)
    {
        // The short srGroup stays boxed as a 16-bit value in the argument array, and the (int)
        // cast on the reply throws InvalidCastException unless the callee returns a boxed Int32.
        return (int)_type.InvokeMember("AssignToSampleRateGroup", System.Reflection.BindingFlags.InvokeMethod, null, _io, new object[] { channel, srGroup });
    }

    public int ChanPos(string channelName)
    {
			return (int)_type.InvokeMember("ChanPos", System.Reflection.BindingFlags.InvokeMethod, null, _io, new object[] { channelName });
    }

    public int ChannelAttribute(object channel, catmanEASY.eIOChannelAttributes attribType, ref object attrib)
    {
            // The caller's current attrib value is sent in as well, so the callee can read it
            // before overwriting it.
            var paramArray = new object[] { channel, attribType, attrib };

            // One modifier covers the whole argument list, and only position 2 is flagged, so only
            // attrib is marshalled by reference.
            ParameterModifier[] modifiers = new ParameterModifier[1]
            {
                new ParameterModifier(paramArray.Length)
                {
                    [0] = false,
                    [1] = false,
                    [2] = true
                } //ref
            };

            var result = (int)_type.InvokeMember(
                "ChannelAttribute", System.Reflection.BindingFlags.InvokeMethod, null,
                _io, paramArray, modifiers, null, null);

            // InvokeMember writes by-ref results into paramArray rather than into the attrib
            // variable, so without this copy the caller would never see the new value.
            attrib = paramArray[2];

            return result;
    }

    public int CreateAuxChannel(string name = null, string unit = null, short tsMode = 0, float dt = 0)
    {
			return (int)_type.InvokeMember("CreateAuxChannel", System.Reflection.BindingFlags.InvokeMethod, null, _io, new object[] { name, unit, tsMode, dt });
		}

    public object IsCX22
    {
        get;
    }

    public object CX22DAQLedOptions
    {
        get;
    }

    public object ChanCount
    {
        get;
    }

    public catmanEASY.eZeroBalanceMethods ZeroBalanceMethod { get; set; }

    public object ZeroBalanceAvgTime { get; set; }

    public object MaxTempStoreChannels
    {
        get;
    }

    public catmanEASY.eZeroBalanceSampleRate ZeroBalanceSampleRate { get; set; }

    public object DeviceCount
    {
        get;
    }
}
}
