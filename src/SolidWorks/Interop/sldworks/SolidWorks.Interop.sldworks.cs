using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>
    /// A local interop type, compiled into the add-in assembly. The host names it through this
    /// assembly; it is not matched with another copy by type identity.
    /// </summary>
    public delegate int DSldWorksEvents_ActiveDocChangeNotifyEventHandler();

    public delegate int DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler();

    public delegate int DSldWorksEvents_FileOpenPostNotifyEventHandler([MarshalAs(UnmanagedType.BStr)] string FileName);

    /// <summary>
    /// Only the members declared here can be called on this local copy. Calls go through IDispatch by
    /// DispId, so the host's members left out don't shift them, and the DispIds must match the
    /// host's interface.
    /// </summary>
    [ComImport]
    [Guid("F61069CF-2E42-4AC4-A517-6A95B79E45EE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ICommandManager
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(2)]
        bool RemoveCommandGroup([In] int UserID);

        /// <summary>
        /// Errors is passed by ref, so the host can report the creation result through it.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(14)]
        CommandGroup CreateCommandGroup2([In] int UserID, [In][MarshalAs(UnmanagedType.BStr)] string Title, [In][MarshalAs(UnmanagedType.BStr)] string ToolTip, [In][MarshalAs(UnmanagedType.BStr)] string Hint, [In] int Position, [In] bool IgnorePreviousVersion, [In][Out] ref int Errors);
    }
}
