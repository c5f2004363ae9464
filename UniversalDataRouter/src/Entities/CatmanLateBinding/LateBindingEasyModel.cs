/*
 * Forwards project opening, message boxes and the user-directory query by member name to an
 * application object passed in as a plain object, with the runtime type cached once in the
 * constructor. Defaulted arguments are always sent explicitly. The properties are local
 * auto-properties that the wrapped object never reads or updates.
 */
using System;

namespace UniversalDataRouter.Entities.CatmanLateBinding
{
	public class LateBindingEasyModel : catmanEASY.clsEasy
{
    private readonly object _easy;
    private readonly Type _type;

    public LateBindingEasyModel(object easy)
    {
        _easy = easy;
        _type = _easy.GetType();
    }

    public int OpenProject(string FileName)
    {
			return (int)_type.InvokeMember("OpenProject", System.Reflection.BindingFlags.InvokeMethod, null, _easy, new object[] { FileName });
		}

    public int MessageBox(string Msg, string Title, catmanEASY.eMsgTypes MsgType, catmanEASY.eButtonTypes ButtonStyle, short NonModal = 0, int Timeout = 0)
    {
			// NonModal and Timeout are sent as a boxed short and a boxed int, so their default of
			// 0 reaches the callee even when the caller omits them.
			return (int)_type.InvokeMember("MessageBox", System.Reflection.BindingFlags.InvokeMethod, null, _easy, new object[] { Msg, Title, MsgType, ButtonStyle, NonModal, Timeout });
		}

    public string GetUserDir()
    {
			// The reply is cast to string, so a null reply passes through as null, but a
			// non-string reply throws InvalidCastException.
			return (string)_type.InvokeMember("GetUserDir", System.Reflection.BindingFlags.InvokeMethod, null, _easy, null);
		}

    /// <summary>
    /// Get and set touch only this wrapper's field.
    /// </summary>
    public object SensorDatabase { get; set; }

    public object OperationMode { get; set; }

    public object LastError
    {
        get;
    }

    public object LastErrorText
    {
        get;
    }

    public object ProjectDir { get; set; }

    public object AppDir
    {
        get;
    }

    public object ScriptDir
    {
        get;
    }

    public object ControlsCount
    {
        get;
    }

    public object AutoExecParam
    {
        get;
    }
}
}
