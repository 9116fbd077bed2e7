/*
 * Enumerates five update failure codes; CONNECTION has the zero value.
 */
namespace Velverix.MediaSync.WpfClient40.Code
{
    enum UpdateExceptionCode
    {
        CONNECTION,
        AUTHORIZATION,
        NOT_ACTIVE,
        NO_CREDENTIALS,
        TIME_BACKWARDS
    }
}
