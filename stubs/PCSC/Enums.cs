// Stand-in for the PCSC NuGet package (not served here): the enumerations that the code uses,
// with pcsc-lite's values.
namespace PCSC
{
    public enum SCardScope
    {
        User = 0,
        Terminal = 1,
        System = 2
    }

    public enum SCardShareMode
    {
        Exclusive = 1,
        Shared = 2,
        Direct = 3
    }

    public enum SCardProtocol
    {
        Unset = 0,
        T0 = 1,
        T1 = 2,
        Raw = 4,
        Any = T0 | T1
    }

    public enum SCardError : uint
    {
        Success = 0x00000000,
        InternalError = 0x80100001,
        Cancelled = 0x80100002,
        InvalidHandle = 0x80100003,
        InvalidParameter = 0x80100004,
        InvalidTarget = 0x80100005,
        NoMemory = 0x80100006,
        InsufficientBuffer = 0x80100008,
        UnknownReader = 0x80100009,
        Timeout = 0x8010000A,
        SharingViolation = 0x8010000B,
        NoSmartcard = 0x8010000C,
        UnknownCard = 0x8010000D,
        ProtocolMismatch = 0x8010000F,
        NotReady = 0x80100010,
        InvalidValue = 0x80100011,
        SystemCancelled = 0x80100012,
        CommunicationError = 0x80100013,
        UnknownError = 0x80100014,
        NoService = 0x8010001D,
        ServiceStopped = 0x8010001E,
        NoReadersAvailable = 0x8010002E,
        UnsupportedCard = 0x80100065,
        UnresponsiveCard = 0x80100066,
        UnpoweredCard = 0x80100067,
        ResetCard = 0x80100068,
        RemovedCard = 0x80100069
    }
}
