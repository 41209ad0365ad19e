/*
 * Declares the shared types of the utilities namespace: a logging contract with plain and
 * format-string variants, enumerations for Outlook and Windows versions, task state, error
 * behaviour and file size categories, and a COM import of the shell's IAsyncOperation interface.
 * The enums carry no behaviour; callers compare or store their values.
 */
using System;
using System.Resources;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace talvivia.utils
{
    /// <summary>
    /// Each message kind has a plain overload and a composite-format overload that takes arguments;
    /// Enabled can be both read and set.
    /// </summary>
    public interface ILogger
    {
        Boolean Enabled { set; get; }
        void Log(String pString);
        void Log(String pFormat, params object[] args);
        void LogError(String pString);
        void LogError(String pFormat, params object[] args);
    }

    public enum OutlookVersion
    {
        /// <summary>
        /// The members carry explicit values 14 and 15 rather than starting at zero.
        /// </summary>
        Outlook2010 = 14,
        Outlook2013 = 15
    }

    public enum OSVersion
    {
        Unsupported = 0,
        Windows95 = 1,
        Windows98 = 2,
        WindowsME = 3,
        WindowsNT3 = 4,
        WindowsNT4 = 5,
        Windows2000 = 6,
        WindowsXP = 7,
        WindowsXP64 = 8,
        Windows2003 = 9,
        WindowsVista = 10,
        Windows2008 = 11,
        Windows2008R2 = 12,
        Windows7 = 13,
        Windows2012 = 14,
        Windows8 = 15,
        /// <summary>
        /// FUTURE takes the value after the last named release.
        /// </summary>
        FUTURE = 16,
    }

    public enum TaskState
    {
        Running,
        Cancelling,
        Cancelled,
        Finished
    }

    public enum TaskErrorBehavior
    {
        Cancel,
        Continue
    }

    public enum FileSizeValue
    {
        Small,
        Medium,
        Large,
        VeryLarge,
        Huge,
        /// <summary>
        /// NoFile is set to -1 so it sorts below every size category, which count up from 0.
        /// </summary>
        NoFile = -1
    }

    /// <summary>
    /// The GUID and IUnknown base must match the native interface so the runtime can cast a COM
    /// object to it.
    /// </summary>
    [ComImport, Guid("3D8B0590-F691-11d2-8EA9-006097DF5BD4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAsyncOperation
    {
        void SetAsyncMode([In] Int32 fDoOpAsync);
        void GetAsyncMode(out Int32 pfIsOpAsync);
        void StartOperation([In] System.Runtime.InteropServices.ComTypes.IBindCtx pbcReserved);
        void InOperation(out Int32 pfInAsyncOp);
        void EndOperation([In] Int32 hResult, [In] System.Runtime.InteropServices.ComTypes.IBindCtx pbcReserved, [In] UInt32 dwEffects);
    };
}
