using System;

namespace MiVisa
{
    /// <summary>
    /// Session handles are plain integers, where zero means no session.
    /// </summary>
    public enum ViSession
    {
        VI_NULL = 0
    }

    public enum ViJobId
    {
        VI_NULL = 0
    }

    // Access modes as defined in specs
    [Flags]
    public enum ViAccessMode : short
    {
        VI_NO_LOCK = 0,
        VI_EXCLUSIVE_LOCK = 1,
        VI_SHARED_LOCK = 2,
        VI_LOAD_CONFIG = 4
    }
}
