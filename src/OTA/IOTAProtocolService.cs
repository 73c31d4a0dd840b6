/*
 * Declares the steps of one headset OTA protocol version: set up the proxy and transport, register
 * and connect, sync on the file MD5, start, send data, validate, then commit or abort and
 * disconnect.
 */
using System;
using Lordario.Protocal.Entities;

namespace Lordario.Protocal.OTA
{
    /// <summary>
    /// One version of the headset OTA protocol, as DeviceUpgradeController drives it.
    /// </summary>
    public interface IOTAProtocolService
    {
        void SetProxy(dynamic proxy);

        void SetTransportVersion();

        void GetTransportLength();

        void RegistrationNotice();

        void UpgradeConnect();

        void UpgradeSyncReq(byte[] fileMd5);

        void UpgradeStartReq();

        void UpgradeStartDataReq();

        /// <summary>
        /// Sends length image bytes from offset and reports progress through the given handler; the
        /// bool carries the send's outcome.
        /// </summary>
        bool UpgradeData(byte[] upgradeFileData, int length, int offset, EventHandler<UpgradeProgressEventParam> upgradeProgressEvent);

        void UpgradeIsCsrValidDoneReq(byte[] fileMd5);

        void UpgradeTransferCompleteRes();

        void UpgradeInProgressRes();

        void UpgradeCommitCfm();

        void Unregister();

        void UpgradeDisconnect();

        void Abort();
    }
}
