/*
 * Forwards job-control and test-parameter calls by member name to a job object passed in as a
 * plain object, and returns each reply unboxed to int. Calls that take ref parameters follow one
 * pattern: build the argument array, flag the by-ref slots in a single ParameterModifier, invoke,
 * then copy the slots back out. The copy-back is needed because InvokeMember updates only the
 * array. Status, JobCount, CurrentJob and TimeLeft are read from the wrapped object on every
 * access, while the remaining properties are local auto-properties.
 */
using System;
using System.Reflection;

namespace UniversalDataRouter.Entities.CatmanLateBinding
{
	public class LateBindingJobModel : catmanEASY.clsJob
{
    private readonly object _job;
    private readonly Type _type;

    public LateBindingJobModel(object job)
    {
        _job = job;
        _type = job.GetType();
    }

    public int AddTestParameter(object job, string paramName, string paramVal)
    {
			// The job argument is sent as the first COM argument, while _job is the object the
			// call is made on; the two are separate values.
			return (int)_type.InvokeMember("AddTestParameter", System.Reflection.BindingFlags.InvokeMethod, null, _job, new object[] { job, paramName, paramVal });
		}

    public int DeleteTestParameter(object job, object param)
    {
			return (int)_type.InvokeMember("DeleteTestParameter", System.Reflection.BindingFlags.InvokeMethod, null, _job, new object[] { job, param });
		}

    public int ModifyTestParameter(object job, object param, string paramVal)
    {
			return (int)_type.InvokeMember("ModifyTestParameter", System.Reflection.BindingFlags.InvokeMethod, null, _job, new object[] { job, param, paramVal });
		}

    public int Start(object job, short mode = 0, short noInit = 0)
    {
			return (int)_type.InvokeMember("Start", System.Reflection.BindingFlags.InvokeMethod, null, _job, new object[] { job, mode, noInit });
		}

    public int Terminate(short mode = 0)
    {
			return (int)_type.InvokeMember("Terminate", System.Reflection.BindingFlags.InvokeMethod, null, _job, new object[] { mode });
		}

    public int SamplesAcquired(ref int standard, ref int slow, ref int fast)
    {
			// All three counters are sent with their incoming values and flagged by-ref, so the
			// callee can overwrite each one.
			var paramArray = new object[] { standard, slow, fast };

			ParameterModifier[] modifiers = new ParameterModifier[1]
			{
			new ParameterModifier(paramArray.Length)
			{
				[0] = true, //by ref
				[1] = true, //by ref
				[2] = true,
			} //ref
			};

			var result =  (int)_type.InvokeMember(
				"SamplesAcquired", System.Reflection.BindingFlags.InvokeMethod, null,
				_job, paramArray, modifiers, null, null);

			// These unboxing casts need the callee to put boxed Int32 values back in the array;
			// any other boxed type, such as a short, throws InvalidCastException before the
			// caller's variables change.
			standard = (int)paramArray[0];
			slow = (int)paramArray[1];
			fast = (int)paramArray[2];

			return result;
		}

    public int GetTestParameterCount(object job, ref short count)
    {
			// Only count is by-ref; job goes by value, which matches the modifier flags below.
			var paramArray = new object[] { job, count };

			ParameterModifier[] modifiers = new ParameterModifier[1]
			{
			new ParameterModifier(paramArray.Length)
			{
				[0] = false,
				[1] = true, //by ref
			} //ref
			};

			var result = (int)_type.InvokeMember(
				"GetTestParameterCount", System.Reflection.BindingFlags.InvokeMethod, null,
				_job, paramArray, modifiers, null, null);

			// This unboxes as short, so the slot must come back as a boxed Int16.
			count = (short)paramArray[1];

			return result;
		}

    public int GetTestParameter(object job, object index, ref string name, ref string value)
    {
			// The incoming name and value are sent too, since they are by-ref slots, and their
			// replacements are read back from positions 2 and 3.
			var paramArray = new object[] { job, index, name, value };

			ParameterModifier[] modifiers = new ParameterModifier[1]
			{
			new ParameterModifier(paramArray.Length)
			{
				[0] = false,
				[1] = false,
				[2] = true, //by ref
				[3] = true, //by ref
				} //ref
			};

			var result =  (int)_type.InvokeMember(
				"GetTestParameter", System.Reflection.BindingFlags.InvokeMethod, null,
				_job, paramArray, modifiers, null, null);

			// A null slot casts to a null string without error, so the caller can receive null
			// names or values.
			name = (string)paramArray[2];
			value = (string)paramArray[3];

			return result;
		}

    public int GlobalTestCounter { get; set; }

    public object Status
    {
			get
			{
				// Passing null arguments with GetProperty reads the property fresh each time, and
				// the raw boxed value is returned without conversion.
				return _type.InvokeMember("Status", System.Reflection.BindingFlags.GetProperty, null, _job, null);
			}
    }
    public short JobCount
    {
			get
			{
				// The reply must be a boxed Int16 for this cast to succeed.
				return (short)_type.InvokeMember("JobCount", System.Reflection.BindingFlags.GetProperty, null, _job, null);
			}
		}

    public short CurrentJob
    {
			get
			{
				return (short)_type.InvokeMember("CurrentJob", System.Reflection.BindingFlags.GetProperty, null, _job, null);
			}
		}

    public object CurrentJobRepetition
    {
        get;
    }

    public object TimeLeft
    {
			get
			{
				return _type.InvokeMember("TimeLeft", System.Reflection.BindingFlags.GetProperty, null, _job, null);
			}
		}

    public object RTLag
    {
        get;
    }
}
}
