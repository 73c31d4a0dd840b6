/*
 * Drives an over-the-air firmware upgrade of the headset through the shared Proxy, reporting
 * progress and failures as UpgradeProgressEventParam events rather than return values.
 * StartUpgrade and StopUpgrade do their work on background tasks. The upgrade path runs the
 * transport setup in StartUpgradePre, sends the file hash, then issues the sync request.
 * UpgradeFail is the common failure exit: it clears the Proxy's upgrade flags and tears the OTA
 * session down. ReStartUpgrade resumes the sequence at 99% progress with an MD5 supplied by the
 * caller.
 */
namespace Lordario.Protocal.Headset
{
    using Lordario;
    using System;
    using Lordario.Protocal;
    using Lordario.Protocal.Config;
    using Lordario.Protocal.Entities;
    using Lordario.Protocal.Interface;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Threading.Tasks;

    public partial class OpenMeet : IHeadset
    {
        /// <summary>
        /// Returns true when an OTA connection cannot be opened. It polls the SPP link up to 10
        /// times, 500 ms apart, and reconnects after each miss, so the wait can exceed 5 s. It then
        /// goes on whether or not the link came up.
        /// </summary>
        public override bool IsUpgrade()
        {
            int attempt = 0;
            while (attempt < 10)
            {
                Thread.Sleep(500);
                if (Proxy.GetHeadsetSppStaus(0x1101))
                {
                    break;
                }
                attempt++;
                Proxy.ConnectHeadsetSsp(MacByte, 0x1101);
            }
            // A successful probe connection is closed again at once, so the check leaves no OTA
            // session open.
            bool connected = this.OTAUpgradeConnect();
            if (connected)
            {
                OTAUpgradeDisconnect();
            }
            return !connected;

        }


        private bool StartUpgradePre()
        {
            OTASetTransportVersion();
            OTAGetTransportLength();
            OTARegistrationNotice();
            OTAUpgradeConnect();
            return true;
        }

        public void StopUpgrade(UpgradeProgressEventParam param)
        {
            // Runs in the background so the caller is not blocked by teardown. It acts only while
            // Proxy still marks an upgrade as running.
            Task.Run(delegate
            {
                if (Proxy.IsOTAStart)
                {
                    UpgradeFail(param);
                }
            });
        }

        private void UpgradeFail(UpgradeProgressEventParam param)
        {
            // Timeout codes are only logged. Every other code is forwarded to listeners as a
            // progress event.
            if (param != null)
            {
                UpgradeErrorCode errorCode = param.ErrorCode;
                if (errorCode == UpgradeErrorCode.PREPARATION_TIMEOUT)
                {
                    log.Error("准备超时");
                }
                else if (errorCode == UpgradeErrorCode.TRANSMISSION_TIMEOUT)
                {
                    log.Error("传输超时");
                }
                else if (errorCode == UpgradeErrorCode.RESTART_TIMEOUT)
                {
                    log.Error("重启超时");
                }
                else
                {
                    Proxy.SendOTAProgress(param);
                }
            }
            // Shared Proxy state is cleared before teardown, so the upgrade no longer reads as
            // running even if one of the calls below throws.
            Proxy.FileMd5 = null;
            Proxy.IsOTAStart = false;
            Proxy.IsOTAReStart = false;
            log.Error("upgrade failed");
            try
            {
                OTAAbortReq();
                OTAUpgradeDisconnect();
                Proxy.ExitOTAMode(MacByte);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Returns true at once. The real outcome arrives later through progress events or
        /// UpgradeFail.
        /// </summary>
        public bool StartUpgrade(byte[] fileByte)
        {
            Task.Run(delegate
            {
                try
                {
                    base.OTAProgress = 0;
                    // This check and the one after hashing catch a concurrent StopUpgrade or
                    // failure that cleared IsOTAStart.
                    if (!Proxy.IsOTAStart)
                    {
                        UpgradeProgressEventParam upgradeEvtParam = new UpgradeProgressEventParam(UpgradeErrorCode.FAILED, 0, Name);
                        UpgradeFail(upgradeEvtParam);
                        return;
                    }
                    _fileByte = fileByte;
                    if (!StartUpgradePre())
                    {
                        UpgradeProgressEventParam param = new UpgradeProgressEventParam(UpgradeErrorCode.DONGLE_DISCONNECTED, 100, Name);
                        UpgradeFail(param);
                        return;
                    }
                    using (MD5 md = MD5.Create())
                    {
                        // Copies the MD5 bytes from offset 12 into _fileMd5Byte, filling its full
                        // length. A 16-byte hash therefore leaves room for at most four bytes. A
                        // longer buffer makes Array.Copy throw, which the catch below turns into
                        // DONGLE_DISCONNECTED.
                        Array.Copy(md.ComputeHash(_fileByte), 12, _fileMd5Byte, 0, _fileMd5Byte.Length);
                        Proxy.FileMd5 = _fileMd5Byte;
                    }
                    base.OTAProgress = 2;
                    UpgradeProgressEventParam eventParam = new UpgradeProgressEventParam(UpgradeErrorCode.IN_PROGRESS, 2, Name);
                    base.Proxy.SendOTAProgress(eventParam);
                    if (!Proxy.IsOTAStart)
                    {
                        UpgradeProgressEventParam param2 = new UpgradeProgressEventParam(UpgradeErrorCode.FAILED, 0, Name);
                        UpgradeFail(param2);
                        return;
                    }
                    if (!OTAUpgradeSyncReq())
                    {
                        log.Error("UPGRADE_SYNC_REQ失败");
                        // The failure event is skipped when UpgradeConnectError is set.
                        if (!UpgradeConnectError)
                        {
                            UpgradeProgressEventParam upgradeEvtParam = new UpgradeProgressEventParam(UpgradeErrorCode.DONGLE_DISCONNECTED, 100, Name);
                            UpgradeFail(upgradeEvtParam);
                        }
                    }
                }
                catch (Exception)
                {
                    UpgradeProgressEventParam param3 = new UpgradeProgressEventParam(UpgradeErrorCode.DONGLE_DISCONNECTED, 100, Name);
                    UpgradeFail(param3);
                }
            });
            return true;
        }

        /// <summary>
        /// Because the method is async void, callers cannot await it or observe its exceptions. The
        /// try/catch routes every exception to UpgradeFail instead.
        /// </summary>
        public override async void ReStartUpgrade(byte[] fileMd5)
        {
            try
            {
                base.OTAProgress = 99;
                UpgradeProgressEventParam eventParam = new UpgradeProgressEventParam(UpgradeErrorCode.IN_PROGRESS, 99, Name);
                base.Proxy.SendOTAProgress(eventParam);
                // A 1 s pause follows the 99% report before the transport setup is repeated.
                await Task.Delay(1000);
                // Takes the caller's MD5 as given instead of hashing the file again.
                _fileMd5Byte = fileMd5;
                log.Info("重启升级");
                if (StartUpgradePre())
                {
                    if (!OTAUpgradeSyncReq())
                    {
                        UpgradeProgressEventParam param3 = new UpgradeProgressEventParam(UpgradeErrorCode.DONGLE_DISCONNECTED, 100, Name);
                        UpgradeFail(param3);
                    }
                }
                else
                {
                    UpgradeProgressEventParam param2 = new UpgradeProgressEventParam(UpgradeErrorCode.DONGLE_DISCONNECTED, 100, Name);
                    UpgradeFail(param2);
                }
            }
            catch (Exception)
            {
                UpgradeProgressEventParam param = new UpgradeProgressEventParam(UpgradeErrorCode.DONGLE_DISCONNECTED, 100, Name);
                UpgradeFail(param);
            }
        }
    }
}
