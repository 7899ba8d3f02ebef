// Stand-in for the PCSC NuGet package (not served here): the enumerations that the code uses,
// with pcsc-lite's values.
namespace PCSC
{
    public enum SCardScope
    {
        System = 2
    }

    public enum SCardShareMode
    {
        Shared = 2
    }

    public enum SCardProtocol
    {
        T0 = 1,
        T1 = 2,
        Raw = 4,
        Any = T0 | T1
    }

    /// <summary>
    /// pcsc-lite's return codes; SCardHelper.StringifyError names any of them.
    /// </summary>
    public enum SCardError : uint
    {
        Success = 0x00000000,
        Timeout = 0x8010000A,
        NoReadersAvailable = 0x8010002E
    }
}
