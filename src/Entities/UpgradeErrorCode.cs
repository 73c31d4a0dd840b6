/*
 * Status values for an upgrade: success, still running, a failure, a lost dongle, or a timeout at
 * one of three stages.
 */
namespace Lordario.Protocal.Entities
{
    public enum UpgradeErrorCode
    {
        SUCCESS,
        IN_PROGRESS,
        FAILED,
        DONGLE_DISCONNECTED,
        PREPARATION_TIMEOUT,
        TRANSMISSION_TIMEOUT,
        RESTART_TIMEOUT
    }
}
