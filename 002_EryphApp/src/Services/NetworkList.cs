/*
 * Declares the COM interface and coclass of the Windows Network List Manager so managed code can
 * ask whether the machine is connected and can reach the Internet. Creating
 * NetworkListManagerClass activates the COM class named by its Guid, and calls through it go to
 * the vtable slots that INetworkListManager declares.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NETWORKLIST;

/// <summary>
/// COM interop for the Windows Network List Manager (netlistmgr.h). The members keep the vtable
/// order of INetworkListManager.
/// </summary>
[ComImport]
[Guid("DCB00000-570F-4A9B-8D69-199FDBA5723B")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
public interface INetworkListManager
{
    /// <summary>
    /// As a dual interface, the IDispatch slots come before these members; adding or moving a
    /// member shifts every slot after it.
    /// </summary>
    [return: MarshalAs(UnmanagedType.Interface)]
    object GetNetworks(int flags);

    [return: MarshalAs(UnmanagedType.Interface)]
    object GetNetwork(Guid networkId);

    [return: MarshalAs(UnmanagedType.Interface)]
    object GetNetworkConnections();

    [return: MarshalAs(UnmanagedType.Interface)]
    object GetNetworkConnection(Guid networkConnectionId);

    /// <summary>
    /// VariantBool marshals the COM VARIANT_BOOL to a plain bool.
    /// </summary>
    bool IsConnectedToInternet { [return: MarshalAs(UnmanagedType.VariantBool)] get; }

    bool IsConnected { [return: MarshalAs(UnmanagedType.VariantBool)] get; }

    /// <summary>
    /// Returns the connectivity flags as a raw int.
    /// </summary>
    int GetConnectivity();
}

[ComImport]
[Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B")]
[ClassInterface(ClassInterfaceType.None)]
public class NetworkListManagerClass : INetworkListManager
{
    /// <summary>
    /// Runtime-implemented externs: the runtime forwards each call to the COM object, so the class
    /// body holds no code.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
    [return: MarshalAs(UnmanagedType.Interface)]
    public virtual extern object GetNetworks(int flags);

    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
    [return: MarshalAs(UnmanagedType.Interface)]
    public virtual extern object GetNetwork(Guid networkId);

    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
    [return: MarshalAs(UnmanagedType.Interface)]
    public virtual extern object GetNetworkConnections();

    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
    [return: MarshalAs(UnmanagedType.Interface)]
    public virtual extern object GetNetworkConnection(Guid networkConnectionId);

    public virtual extern bool IsConnectedToInternet
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        get;
    }

    public virtual extern bool IsConnected
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        get;
    }

    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
    public virtual extern int GetConnectivity();
}
