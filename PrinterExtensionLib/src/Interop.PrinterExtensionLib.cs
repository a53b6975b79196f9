/*
 * Declares the COM interfaces, event delegates, structs and enums that managed code uses to reach
 * a printer extension host, its print tickets and its streams. None of these members has a managed
 * body: each call goes through the runtime's COM interop, by vtable slot or dispatch ID. A context
 * exposes the queue, the ticket and the property bags, and event arguments extend that context
 * with a request that the handler finishes. Every interface lists its members in native slot
 * order, and the gap placeholders hold the places of slots that are not declared here. This
 * directive turns off the warning for a member that hides an inherited member of the same name
 * without `new`.
 */
#pragma warning disable CS0108

namespace PrinterExtensionLib
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security;

    [TypeIdentifier]
    [ComImport()]
    [Guid("68746729-F493-4830-A10F-69028774605D")]
    public interface IPrintSchemaPageMediaSizeOption : IPrintSchemaOption, IPrintSchemaDisplayableElement, IPrintSchemaElement
    {
        /// <summary>
        /// Reserves seven vtable slots so that the width and height getters land at their native
        /// offsets. Removing it, or reordering the members, would shift every later call onto the
        /// wrong native method.
        /// </summary>
        void _VtblGap1_7();

        /// <summary>
        /// Width in micrometres, so 210000 stands for 210 mm.
        /// </summary>
        uint WidthInMicrons
        {
            // InternalCall with the Runtime code type means the runtime supplies the call through
            // COM interop; the DispId is the number used when the property is reached by late
            // binding.
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(10301)]
            get;
        }

        uint HeightInMicrons
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(10302)]
            get;
        }
    }

    [Guid("E480B861-4708-4E6D-A5B4-A2B4EEB9BAA4")]
    [TypeIdentifier]
    [ComImport()]
    public interface IPrintSchemaTicket : IPrintSchemaElement
    {
        /// <summary>
        /// Returned as a raw IUnknown, so callers must cast it to the XML node interface they
        /// expect.
        /// </summary>
        object XmlNode
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(10001)]
            [return: MarshalAs(UnmanagedType.IUnknown)]
            get;
        }

        /// <summary>
        /// Skips two native slots between XmlNode and GetFeatureByKeyName so that the later methods
        /// keep their offsets.
        /// </summary>
        void _VtblGap1_2();

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [DispId(11001)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IPrintSchemaFeature GetFeatureByKeyName([In] [MarshalAs(UnmanagedType.BStr)] string bstrKeyName);

        /// <summary>
        /// When only a name is passed, the default second argument supplies the print schema
        /// keywords namespace, so the two-argument form is needed only for features outside that
        /// namespace.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [DispId(11002)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IPrintSchemaFeature GetFeature([In] [MarshalAs(UnmanagedType.BStr)] string bstrName, [In] [MarshalAs(UnmanagedType.BStr)] string bstrNamespaceUri = "http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords");

        /// <summary>
        /// Hands back an operation object through the out parameter rather than blocking; the
        /// result arrives through that object.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [DispId(11003)]
        void ValidateAsync([MarshalAs(UnmanagedType.Interface)][Out] out PrintSchemaAsyncOperation ppAsyncOperation);

        /// <summary>
        /// Takes the ticket to commit as an argument and returns the pending operation through the
        /// out parameter.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [DispId(11004)]
        void CommitAsync([In] [MarshalAs(UnmanagedType.Interface)] IPrintSchemaTicket pPrintTicketCommit, [MarshalAs(UnmanagedType.Interface)][Out] out PrintSchemaAsyncOperation ppAsyncOperation);

        /// <summary>
        /// Tells the native side that the XML under XmlNode was edited directly, so its cached view
        /// is refreshed.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [DispId(11005)]
        void NotifyXmlChanged();

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [DispId(11006)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IPrintSchemaCapabilities GetCapabilities();

        /// <summary>
        /// Readable and writable; the setter shares dispatch ID 11007 with the getter, as a COM
        /// property pair does.
        /// </summary>
        uint JobCopiesAllDocuments
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(11007)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(11007)]
            [param: In]
            set;
        }
    }

    [Guid("39843BF2-C4D2-41FD-B4B2-AEDBEE5E1900")]
    [ComImport()]
    [TypeIdentifier]
    public interface IPrinterExtensionContext
    {
        /// <summary>
        /// Exposes the queue, the current ticket and the driver and user property bags that
        /// describe one print context.
        /// </summary>
        PrinterQueue PrinterQueue
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(11801)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        IPrintSchemaTicket PrintSchemaTicket
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(11802)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        IPrinterPropertyBag DriverProperties
        {
            [DispId(11803)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        IPrinterPropertyBag UserProperties
        {
            [DispId(11804)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    [ComImport()]
    [TypeIdentifier]
    [Guid("FB476970-9BAB-4861-811E-3E98B0C5ADDF")]
    public interface IPrinterExtensionContextCollection : IEnumerable
    {
        /// <summary>
        /// Count and GetAt give indexed access next to the enumeration inherited from IEnumerable.
        /// </summary>
        uint Count
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(12101)]
            get;
        }

        [DispId(12102)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IPrinterExtensionContext GetAt([In] uint ulIndex);
    }

    [ComImport()]
    [Guid("39843BF4-C4D2-41FD-B4B2-AEDBEE5E1900")]
    [TypeIdentifier]
    public interface IPrinterExtensionEventArgs : IPrinterExtensionContext
    {
        /// <summary>
        /// Reserves the four slots taken by the inherited context getters (PrinterQueue,
        /// PrintSchemaTicket, DriverProperties and UserProperties), so BidiNotification sits right
        /// after them.
        /// </summary>
        void _VtblGap1_4();

        string BidiNotification
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(12001)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        Guid ReasonId
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(12002)]
            get;
        }

        /// <summary>
        /// The request object through which the handler reports that the event is complete or
        /// cancelled.
        /// </summary>
        IPrinterExtensionRequest Request
        {
            [DispId(12003)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        string SourceApplication
        {
            [DispId(12004)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        Guid DetailedReasonId
        {
            [DispId(12005)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        int WindowModal
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(12006)]
            get;
        }

        /// <summary>
        /// A native window handle, carried as IntPtr because it is an address-sized value.
        /// </summary>
        IntPtr WindowParent
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(12007)]
            get;
        }
    }

    /// <summary>
    /// Handler signature for driver events; the argument comes across as a COM interface pointer.
    /// </summary>
    [TypeIdentifier("91ce54ee-c67c-4b46-a4ff-99416f27a8bf", "PrinterExtensionLib.IPrinterExtensionEvent_OnDriverEventEventHandler")]
    public delegate void IPrinterExtensionEvent_OnDriverEventEventHandler([MarshalAs(UnmanagedType.Interface)][In] IPrinterExtensionEventArgs pEventArgs);

    /// <summary>
    /// Handler signature for the event that delivers the collection of enumerated queue contexts.
    /// </summary>
    [TypeIdentifier("91ce54ee-c67c-4b46-a4ff-99416f27a8bf", "PrinterExtensionLib.IPrinterExtensionEvent_OnPrinterQueuesEnumeratedEventHandler")]
    public delegate void IPrinterExtensionEvent_OnPrinterQueuesEnumeratedEventHandler([In] [MarshalAs(UnmanagedType.Interface)] IPrinterExtensionContextCollection pContextCollection);

    [Guid("39843BF3-C4D2-41FD-B4B2-AEDBEE5E1900")]
    [TypeIdentifier]
    [ComImport()]
    public interface IPrinterExtensionRequest
    {
        /// <summary>
        /// hrStatus is marshalled as an HRESULT error code, and bstrLogMessage goes across as a
        /// BSTR.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [DispId(11901)]
        void Cancel([MarshalAs(UnmanagedType.Error)] [In] int hrStatus, [In] [MarshalAs(UnmanagedType.BStr)] string bstrLogMessage);

        [DispId(11902)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void Complete();
    }

    [Guid("3580A828-07FE-4B94-AC1A-757D9D2D3056")]
    [ComImport()]
    [TypeIdentifier]
    public interface IPrinterQueue
    {
        /// <summary>
        /// A native handle, held as IntPtr because its size follows the process bitness.
        /// </summary>
        IntPtr Handle
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(11601)]
            get;
        }

        string Name
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(11602)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Sends a bidirectional query; the answer is delivered through the response handler
        /// declared below, not through a return value.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [DispId(11603)]
        void SendBidiQuery([In] [MarshalAs(UnmanagedType.BStr)] string bstrBidiQuery);

        [DispId(11604)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        IPrinterPropertyBag GetProperties();
    }

    /// <summary>
    /// Receives the response text together with an HRESULT that shows whether the query succeeded.
    /// </summary>
    [TypeIdentifier("91ce54ee-c67c-4b46-a4ff-99416f27a8bf", "PrinterExtensionLib.IPrinterQueueEvent_OnBidiResponseReceivedEventHandler")]
    public delegate void IPrinterQueueEvent_OnBidiResponseReceivedEventHandler([MarshalAs(UnmanagedType.BStr)][In] string bstrResponse, [MarshalAs(UnmanagedType.Error)][In] int hrStatus);

    /// <summary>
    /// InterfaceIsIUnknown makes this a plain vtable interface with no IDispatch slots, so only the
    /// declaration order decides which native method each call reaches.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeIdentifier]
    [Guid("0000000C-0000-0000-C000-000000000046")]
    [ComImport()]
    public interface IStream : ISequentialStream
    {
        /// <summary>
        /// pv is the first byte of a caller buffer passed by reference, cb is the number of bytes
        /// requested, and pcbRead reports how many were actually moved.
        /// </summary>
        void RemoteRead(out byte pv, [In] uint cb, [Out] out uint pcbRead);

        void RemoteWrite([In] ref byte pv, [In] uint cb, [Out] out uint pcbWritten);

        /// <summary>
        /// The move is signed so a seek can go backwards; dwOrigin chooses the base it is measured
        /// from, and the new position comes back unsigned.
        /// </summary>
        void RemoteSeek([In] _LARGE_INTEGER dlibMove, [In] uint dwOrigin, [Out] out _ULARGE_INTEGER plibNewPosition);

        void SetSize([In] _ULARGE_INTEGER libNewSize);

        /// <summary>
        /// Keeps the single slot between SetSize and Commit.
        /// </summary>
        void _VtblGap1_1();

        void Commit([In] uint grfCommitFlags);

        /// <summary>
        /// Keeps three slots between Commit and Stat so that Stat is called at its native offset.
        /// </summary>
        void _VtblGap2_3();

        void Stat([Out] out tagSTATSTG pstatstg, [In] uint grfStatFlag);
    }

    /// <summary>
    /// Two 32-bit halves of one 64-bit value: high 1 with low 0 gives 1 &lt;&lt; 32 = 4294967296.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=4)]
    [TypeIdentifier("91ce54ee-c67c-4b46-a4ff-99416f27a8bf", "PrinterExtensionLib._FILETIME")]
    public struct _FILETIME
    {
        public uint dwLowDateTime;
        public uint dwHighDateTime;
    }

    [StructLayout(LayoutKind.Sequential, Pack=8)]
    [TypeIdentifier("91ce54ee-c67c-4b46-a4ff-99416f27a8bf", "PrinterExtensionLib._LARGE_INTEGER")]
    public struct _LARGE_INTEGER
    {
        /// <summary>
        /// Signed 64-bit wrapper used as a seek offset, so negative moves can be expressed.
        /// </summary>
        public long QuadPart;
    }

    [StructLayout(LayoutKind.Sequential, Pack=8)]
    [TypeIdentifier("91ce54ee-c67c-4b46-a4ff-99416f27a8bf", "PrinterExtensionLib._ULARGE_INTEGER")]
    public struct _ULARGE_INTEGER
    {
        /// <summary>
        /// Unsigned 64-bit wrapper for sizes and absolute positions.
        /// </summary>
        public ulong QuadPart;
    }

    /// <summary>
    /// The numbers are passed across COM as they stand, so they must keep these values.
    /// </summary>
    [TypeIdentifier("91ce54ee-c67c-4b46-a4ff-99416f27a8bf", "PrinterExtensionLib.tagPrintSchemaConstrainedSetting")]
    public enum tagPrintSchemaConstrainedSetting
    {
        PrintSchemaConstrainedSetting_None = 0,
        PrintSchemaConstrainedSetting_PrintTicket = 1,
        PrintSchemaConstrainedSetting_Admin = 2,
        PrintSchemaConstrainedSetting_Device = 3,
    }

    /// <summary>
    /// PickOne lets a feature have one selected option; PickMany allows several.
    /// </summary>
    [TypeIdentifier("91ce54ee-c67c-4b46-a4ff-99416f27a8bf", "PrinterExtensionLib.tagPrintSchemaSelectionType")]
    public enum tagPrintSchemaSelectionType
    {
        PrintSchemaSelectionType_PickOne = 0,
        PrintSchemaSelectionType_PickMany = 1
    }

    /// <summary>
    /// Filled in by Stat. The sequential layout with 8-byte packing has to match the native
    /// structure field for field, or every field after a mismatch is read at the wrong offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=8)]
    [TypeIdentifier("91ce54ee-c67c-4b46-a4ff-99416f27a8bf", "PrinterExtensionLib.tagSTATSTG")]
    public struct tagSTATSTG
    {
        /// <summary>
        /// Marshalled as a null-terminated wide-character string.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwcsName;
        public uint type;
        /// <summary>
        /// Stream size in bytes.
        /// </summary>
        public _ULARGE_INTEGER cbSize;
        public _FILETIME mtime;
        public _FILETIME ctime;
        public _FILETIME atime;
        /// <summary>
        /// grfMode and the two following flag words are bit masks, kept as raw uint values.
        /// </summary>
        public uint grfMode;
        public uint grfLocksSupported;
        public Guid clsid;
        public uint grfStateBits;
        public uint reserved;
    }
}
