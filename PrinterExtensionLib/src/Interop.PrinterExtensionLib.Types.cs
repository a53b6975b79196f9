// The COM types that Interop.PrinterExtensionLib.cs names, with the IIDs of printerextension.h
// and objidl.h; members are declared only where that file needs them.

namespace PrinterExtensionLib
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport()]
    [TypeIdentifier]
    [Guid("724C1646-E64B-4BBF-8EB4-D45E4FD580DA")]
    public interface IPrintSchemaElement
    {
    }

    [ComImport()]
    [TypeIdentifier]
    [Guid("AF45AF49-D6AA-407D-BF87-3912236E9D94")]
    public interface IPrintSchemaDisplayableElement : IPrintSchemaElement
    {
    }

    [ComImport()]
    [TypeIdentifier]
    [Guid("66BB2F51-5844-4997-8D70-4B7CC221CF92")]
    public interface IPrintSchemaOption : IPrintSchemaDisplayableElement, IPrintSchemaElement
    {
    }

    [ComImport()]
    [TypeIdentifier]
    [Guid("EF189461-5D62-4626-8E57-FF83583C4826")]
    public interface IPrintSchemaFeature : IPrintSchemaDisplayableElement, IPrintSchemaElement
    {
    }

    [ComImport()]
    [TypeIdentifier]
    [Guid("5A577640-501D-4927-BCD0-5EF57A7ED175")]
    public interface IPrintSchemaCapabilities : IPrintSchemaElement
    {
    }

    /// <summary>
    /// The coclass, by the IID of its default interface IPrintSchemaAsyncOperation.
    /// </summary>
    [ComImport()]
    [TypeIdentifier]
    [Guid("143C8DCB-D37F-47F7-88E8-6B1D21F2C5F7")]
    public interface PrintSchemaAsyncOperation
    {
    }

    [ComImport()]
    [TypeIdentifier]
    [Guid("FEA77364-DF95-4A23-A905-019B79A8E481")]
    public interface IPrinterPropertyBag
    {
    }

    /// <summary>
    /// The coclass, by the IID of its default interface IPrinterQueue.
    /// </summary>
    [ComImport()]
    [TypeIdentifier]
    [Guid("3580A828-07FE-4B94-AC1A-757D9D2D3056")]
    public interface PrinterQueue : IPrinterQueue
    {
    }

    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComImport()]
    [TypeIdentifier]
    [Guid("0C733A30-2A1C-11CE-ADE5-00AA0044773D")]
    public interface ISequentialStream
    {
    }
}
