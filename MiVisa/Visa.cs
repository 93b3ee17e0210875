using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MiVisa
{
    #region Constants and Macros

    public enum ViJobId : int
    {
        VI_NULL = 0
    }
    /// <summary>
    /// Opaque handle returned by the VISA calls; zero means no session.
    /// </summary>
    public enum ViSession : int
    {
        VI_NULL = 0
    }

    /// <summary>
    /// Values are single bits so modes can be combined with bitwise OR.
    /// </summary>
    [Flags]
    public enum ViAccessMode : short
    {
        /// <summary>No Lock</summary>
        VI_NO_LOCK = 0,
        /// <summary>Exclusive Lock</summary>
        VI_EXCLUSIVE_LOCK = 1,
        /// <summary>Shared Lock</summary>
        VI_SHARED_LOCK = 2,
        /// <summary>Load Configuration</summary>
        VI_LOAD_CONFIG = 4
    }

    /// <summary>
    /// Completion and error codes of the VISA calls; errors are negative.
    /// </summary>
    public enum ViStatus : int
    {
        VI_SUCCESS = 0,
        /// <summary>Timeout expired before the operation completed</summary>
        VI_ERROR_TMO = unchecked((int)0xBFFF0015)
    }

    /// <summary>
    /// Session attributes set with SetAttribute.
    /// </summary>
    public enum ViAttr
    {
        /// <summary>Timeout of reads and writes, in milliseconds</summary>
        VI_ATTR_TMO_VALUE = 0x3FFF001A
    }

    #endregion

    /// <summary>
    /// Calls of the VISA C library (visa32.dll on Windows, libvisa32.so on Linux).
    /// </summary>
    public static class Visa
    {
        [DllImport("visa32", EntryPoint = "viOpenDefaultRM")]
        public static extern ViStatus GetDefaultRM(out ViSession sesn);

        [DllImport("visa32", EntryPoint = "viOpen")]
        public static extern ViStatus Open(ViSession sesn, string rsrcName, ViAccessMode accessMode, int openTimeout, out ViSession vi);

        [DllImport("visa32", EntryPoint = "viClose")]
        public static extern ViStatus Close(ViSession vi);

        [DllImport("visa32", EntryPoint = "viSetAttribute")]
        public static extern ViStatus SetAttribute(ViSession vi, ViAttr attrName, int attrValue);

        [DllImport("visa32", EntryPoint = "viStatusDesc")]
        public static extern ViStatus StatusDesc(ViSession vi, ViStatus status, StringBuilder desc);

        [DllImport("visa32", EntryPoint = "viPrintf")]
        public static extern ViStatus Printf(ViSession vi, string writeFmt);

        [DllImport("visa32", EntryPoint = "viScanf")]
        public static extern ViStatus Scanf(ViSession vi, string readFmt, StringBuilder arg);

        [DllImport("visa32", EntryPoint = "viQueryf")]
        public static extern ViStatus Queryf(ViSession vi, string writeFmt, string readFmt, StringBuilder arg);

        [DllImport("visa32", EntryPoint = "viRead")]
        public static extern ViStatus Read(ViSession vi, byte[] buf, uint count, out uint retCount);
    }
}
