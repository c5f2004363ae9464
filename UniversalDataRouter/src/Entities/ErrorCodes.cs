/*
 * Return codes of the RPC add-in's flag channel calls. Zero means success; each failure has its
 * own negative value, apart from the -6 that SetFlagChannelValue and GetFlagChannelInfo return
 * for an index out of range.
 */
namespace UniversalDataRouter.Entities
{
    public static class ErrorCodes
    {
        public const int CATEASY_NO_ERROR = 0;
        public const int CATEASY_CHANNELNAME_NOT_FOUND = -1;
        public const int CATEASY_PROPERTY_NOT_SUPPORTED = -2;
        public const int RPCPROC_JOB_NOT_STOPPED = -3;
    }
}
