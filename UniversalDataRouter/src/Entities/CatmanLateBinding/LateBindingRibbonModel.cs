/*
 * Forwards ribbon calls to a ribbon object passed in as a plain object, calling each member by
 * name with the arguments in their declared order and unboxing the reply to int. Optional
 * parameters are always sent explicitly with their default values, so the callee receives every
 * argument position. Icon IDs are plain ints passed through unchanged. Refresh sends no arguments
 * and discards the reply. Visible and Minimized are local auto-properties and are not forwarded.
 */
using System;

namespace UniversalDataRouter.Entities.CatmanLateBinding
{
	public class LateBindingRibbonModel : catmanEASY.clsRibbon
{
    private readonly object _ribbon;
    private readonly Type _type;

    public LateBindingRibbonModel(object ribbon)
    {
        _ribbon = ribbon;
        _type = _ribbon.GetType();
    }

    public int LoadIcon(string FileName, int IconID, catmanEASY.eIconContainer Container = catmanEASY.eIconContainer.creICContext1)
    {
			// Container is boxed as its enum value, so if the caller omits it, the default enum
			// member is still sent.
			return (int)_type.InvokeMember("LoadIcon", System.Reflection.BindingFlags.InvokeMethod, null, _ribbon, new object[] { FileName, IconID, Container });
		}

    public int SetIcon(string ControlName, int NewIconID)
    {
			return (int)_type.InvokeMember("SetIcon", System.Reflection.BindingFlags.InvokeMethod, null, _ribbon, new object[] { ControlName, NewIconID });
		}

    public void Refresh()
    {
        // A null argument array calls the member with no parameters; whatever it returns is
        // ignored.
        _type.InvokeMember("Refresh", System.Reflection.BindingFlags.InvokeMethod, null, _ribbon, null);
    }

    public int AddControl(string ParentGroupName, string ControlName, string Caption, catmanEASY.eCallerTypes CallerType, string MethodName, short IsDropdown = 0, string ParentControlName = null, string IconFile = null, catmanEASY.eControlTypes ControlType = catmanEASY.eControlTypes.ctButton, catmanEASY.eControlStyles ControlStyle = catmanEASY.eControlStyles.cstText, string ToolTip = null)
    {
			// All eleven arguments are sent positionally, so their order here must match the
			// callee's parameter order. Null strings travel as null entries, and IsDropdown stays
			// a boxed short.
			return (int)_type.InvokeMember("AddControl", System.Reflection.BindingFlags.InvokeMethod, null, _ribbon, new object[] { ParentGroupName, ControlName, Caption, CallerType, MethodName, IsDropdown, ParentControlName, IconFile, ControlType, ControlStyle, ToolTip });
		}

    public int AddGroupToSystemTab(catmanEASY.eSysTabs ParentTab, string GroupName, string Caption)
    {
			return (int)_type.InvokeMember("AddGroupToSystemTab", System.Reflection.BindingFlags.InvokeMethod, null, _ribbon, new object[] { ParentTab, GroupName, Caption });
		}

    public int AddMessageBarMessage(string MsgBold, string MsgPlain, int IconID)
    {
			// The reply is unboxed to int, so the callee must return a boxed Int32 or the cast
			// throws.
			return (int)_type.InvokeMember("AddMessageBarMessage", System.Reflection.BindingFlags.InvokeMethod, null, _ribbon, new object[] { MsgBold, MsgPlain, IconID });
		}

    public object Visible { get; set; }

    public object Minimized { get; set; }
}
}
