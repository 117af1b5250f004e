/*
 * Declares local COM interface and delegate definitions for the Outlook and Office type library
 * members this add-in calls. Each is marked with TypeIdentifier so the runtime treats it as
 * equivalent to the matching library type, matched by its GUID or scope and name. Members carry
 * dispatch IDs and marshaling attributes so that calls go directly to the underlying COM objects.
 * No logic is implemented here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// Implements IEnumerable so callers can foreach over the selected items without indexing.
    /// </summary>
    [ComImport]
    [TypeIdentifier]
    [Guid("00063087-0000-0000-C000-000000000046")]
    public interface Selection : IEnumerable
    {
        [DispId(80)]
        int Count
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(80)]
            get;
        }

        /// <summary>
        /// DispId 0 makes this the default member. The index travels as a VARIANT and the item
        /// comes back as IDispatch, so callers must cast the returned object.
        /// </summary>
        [DispId(0)]
        object this[[In][MarshalAs(UnmanagedType.Struct)] object Index]
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.IDispatch)]
            get;
        }
    }

    /// <summary>
    /// Exposes only the attachment members this add-in uses: name, size and saving to disk.
    /// </summary>
    [ComImport]
    [TypeIdentifier]
    [Guid("00063007-0000-0000-C000-000000000046")]
    public interface Attachment
    {
        [DispId(14084)]
        string FileName
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(14084)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Writes the attachment to the given path, which is passed as a BSTR.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(104)]
        void SaveAsFile([In][MarshalAs(UnmanagedType.BStr)] string Path);

        [DispId(64489)]
        int Size
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(64489)]
            get;
        }
    }

    /// <summary>
    /// Signature for the explorer's selection-change event, which passes no arguments.
    /// </summary>
    [TypeIdentifier("00062fff-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Outlook.ExplorerEvents_10_SelectionChangeEventHandler")]
    public delegate void ExplorerEvents_10_SelectionChangeEventHandler();

    /// <summary>
    /// Receives the Inspector of each newly opened item window.
    /// </summary>
    [TypeIdentifier("00062fff-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Outlook.InspectorsEvents_NewInspectorEventHandler")]
    public delegate void InspectorsEvents_NewInspectorEventHandler([In][MarshalAs(UnmanagedType.Interface)] Inspector Inspector);
}

namespace Microsoft.Office.Core
{
    [ComImport]
    [TypeIdentifier]
    [Guid("000C0396-0000-0000-C000-000000000046")]
    public interface IRibbonExtensibility
    {
        /// <summary>
        /// Office calls this with a ribbon ID and expects the ribbon XML back as a BSTR.
        /// </summary>
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetCustomUI([In][MarshalAs(UnmanagedType.BStr)] string RibbonID);
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("000C03A7-0000-0000-C000-000000000046")]
    public interface IRibbonUI
    {
        /// <summary>
        /// Invalidate makes Office re-query every callback of the ribbon, while InvalidateControl
        /// re-queries only the named control.
        /// </summary>
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Invalidate();

        [DispId(2)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void InvalidateControl([In][MarshalAs(UnmanagedType.BStr)] string ControlID);
    }
}
