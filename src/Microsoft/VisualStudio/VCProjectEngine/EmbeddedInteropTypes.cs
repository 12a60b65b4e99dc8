/*
 * Local declarations of Visual Studio C++ project engine COM interfaces, cut down to the members
 * this program reads. TypeIdentifier with a matching Guid lets the runtime treat each one as
 * equivalent to the interface of the same GUID. As a result, COM objects from the IDE can be cast
 * to these types.
 */
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Microsoft.VisualStudio.VCProjectEngine
{
    [ComImport]
    [TypeIdentifier]
    [Guid("0168EA0D-6DB0-457E-BDDD-27FD7A3EDFBB")]
    public interface VCConfiguration
    {
        /// <summary>
        /// DispId 781 has to match the dispatch id of this property on the real interface for the
        /// getter to reach it.
        /// </summary>
        IVCCollection Rules { [DispId(781)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }
    
    [ComImport]
    [Guid("E6D70D5A-3095-4F66-A574-22DBD4DEAD77")]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVCRulePropertyStorage
    {
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetEvaluatedPropertyValue([In] [MarshalAs(UnmanagedType.BStr)] string bstrPropertyName);
    }
    
    [ComImport]
    [TypeIdentifier]
    [Guid("CE4191C3-0F46-4F66-ACF2-BBFECE3B8B7B")]
    [DefaultMember("Item")]
    public interface IVCCollection : IEnumerable
    {
        /// <summary>
        /// Dispatch id 0 is the default member, matching DefaultMember("Item"), so the collection
        /// can be indexed through Item.
        /// </summary>
        [DispId(0)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object Item([MarshalAs(UnmanagedType.Struct)] object Index);
    }
    
    [ComImport]
    [TypeIdentifier]
    [Guid("60DDDAB8-1862-477F-8995-BB83FB33FCDA")]
    public interface VCProjectItem
    {
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("885C172E-5B7A-43B9-8AD0-697F48233772")]
    public interface VCProject : VCProjectItem
    {
        object Configurations { [DispId(808)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }
    }
}
