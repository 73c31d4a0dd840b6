/*
 * Stops a headset's over-the-air upgrade. StopUpgrade reports why, clears the proxy's OTA flags
 * and tears down the session, while ExitStopUpgrade only sends the abort, unregister and
 * disconnect requests in the same order.
 */
using HidSharp;
using Lordario.Protocal.Config;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Interface;
using Lordario.Protocal.Utils;
using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Lordario.Protocal.Headset
{
    public partial class OpenComm2HSD : IHeadset
    {
        private ProtocalLogger log = ProtocalLogger.Instance;

        /// <summary>
        /// 停止升级
        /// </summary>
        /// <param name="param"></param>
        public void StopUpgrade(UpgradeProgressEventParam param)
        {
            // The work runs on the thread pool, so the caller returns before teardown finishes and
            // never sees its exceptions.
            Task.Run(() =>
            {
                // Once a stop has cleared this flag, any later call does nothing.
                if (Proxy.IsOTAStart)
                {
                    if (param != null)
                    {

                        // Only the three timeout codes are logged, but every non-null param is
                        // still forwarded below.
                        switch (param.ErrorCode)
                        {
                            case UpgradeErrorCode.PREPARATION_TIMEOUT:
                                log.Error("准备超时");
                                break;
                            case UpgradeErrorCode.TRANSMISSION_TIMEOUT:
                                log.Error("传输超时");
                                break;
                            case UpgradeErrorCode.RESTART_TIMEOUT:
                                log.Error("重启超时");
                                break;
                        }
                        Proxy.SendOTAProgress(param);
                    }
                    // The flags are cleared before the device requests, so the state is reset even
                    // when teardown throws.
                    Proxy.FileMd5 = null;
                    Proxy.IsOTAReStart = false;
                    Proxy.IsOTAStart = false;
                    Proxy.IsOTATransportReadError = false;
                    // If one step throws, the steps after it are skipped and only the exception
                    // message is logged.
                    try
                    {
                        OTAAbortReq();
                        OTAUnregister();
                        OTAUpgradeDisconnect();
                        Proxy.ExitOTAMode(MacByte);
                    }
                    catch (Exception e)
                    {
                        log.Error(e.Message);
                    }
                }
            });
        }
        private byte[] _md5Byte = new byte[4];
        public override void HandleMessage(ProtocolData protocolData)
        {

        }

        /// <summary>
        /// Unlike StopUpgrade, this leaves the OTA flags and OTA mode untouched and lets exceptions
        /// reach the caller.
        /// </summary>
        public void ExitStopUpgrade()//退出升级时调用
        {
            OTAAbortReq();
            OTAUnregister();
            OTAUpgradeDisconnect();
        }
        private int maxTranportDataSize = 230;//一个数据块最大230个字节

        /// <summary>
        /// Starts unsignaled, and each Set releases a single waiter before resetting.
        /// </summary>
        private AutoResetEvent transportDataEvent = new AutoResetEvent(false);
    }
}
