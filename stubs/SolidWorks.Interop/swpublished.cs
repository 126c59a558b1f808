// Stand-in for SolidWorks' interop assembly SolidWorks.Interop.swpublished: the add-in interface
// that SolidWorks calls to load and unload an add-in.
namespace SolidWorks.Interop.swpublished
{
    public interface ISwAddin
    {
        bool ConnectToSW(object ThisSW, int Cookie);
        bool DisconnectFromSW();
    }
}
