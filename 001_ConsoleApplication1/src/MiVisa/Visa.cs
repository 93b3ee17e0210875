using System;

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

    #endregion
}
