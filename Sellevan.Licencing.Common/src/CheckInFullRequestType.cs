/*
 * Records how a full check-in came about: by key, by server request, or by failure.
 */
namespace Sellevan.Licencing.Common;

public enum CheckInFullRequestType
{
    MagicKey = 0,
    ServerRequest = 1,
    Failed = 2
}
