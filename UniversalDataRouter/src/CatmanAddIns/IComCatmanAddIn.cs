/*
 * Declares the members catman calls on an add-in, which CatmanAddInBase implements; host objects
 * are passed by ref as plain objects, and both properties are typed object.
 */
namespace UniversalDataRouter.CatmanAddIns
{
    // interface between unmanaged code and catman
    public interface IComCatmanAddIn
    {
        void Run();
        void AddEasyInterfaces(ref object o1, ref object o2, ref object o3, ref object o4, ref object o5, ref object o6, ref object o7, ref object o8, ref object o9);
        void AutoExecute(int execStage, object param = null);
        void AddcatInterface(ref object obj);

        object CanUnload { get; }
        // version will be displayed in Catman "information" Add-In window
        object VersionString { get; }                       
    }
}
