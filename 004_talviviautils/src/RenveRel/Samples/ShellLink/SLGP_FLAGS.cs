/*
 * Bit flags that can be combined with | to shape how a shell link's path is returned.
 */
using System;

namespace RenveRel.Samples.ShellLink
{
    #region Restrictions Enumeration

    [Flags]
    public enum SLGP_FLAGS
    {
        SLGP_SHORTPATH = 0x00000001,
        SLGP_UNCPRIORITY = 0x00000002,
        SLGP_RAWPATH = 0x00000004
    }

    #endregion
}
