/*
 * Sends OpenMeet headset commands and handles their replies and OTA notifications. The command
 * methods wrap a command in a ProtocolData report with report id 0x14 and tag1 1, then put it in
 * Proxy's write queue; SetMicMuteAlertStatus also attaches a reply callback. The reply callbacks
 * read the first report through GetSuccessValue, which returns Value only when its status byte is
 * 0, then update the matching headset property or raise a headset event. HandleOTAMessage decodes
 * each OTA notification as a DataFrame and, based on its opcode, calls the next upgrade step or
 * finishes the upgrade through Proxy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Lordario.Protocal.Config;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Enum;
using Lordario.Protocal.Exceptions;
using Lordario.Protocal.Interface;
using Lordario.Protocal.Utils;

namespace Lordario.Protocal.Headset;

public partial class OpenMeet : IHeadset
{
    private ProtocalLogger log = ProtocalLogger.Instance;

    /// <summary>
    /// Image bytes sent in one OTA data frame, as OTAProtocolSppV3.
    /// </summary>
    private int _mtu = 837;

    /// <summary>
    /// OTA data frames sent.
    /// </summary>
    private int _sentFrameCount;

    /// <summary>
    /// The last 4 bytes of the image's MD5.
    /// </summary>
    private byte[] _fileMd5Byte = new byte[4];

    /// <summary>
    /// Returns true whether or not a Proxy exists. The property changes only when
    /// GetMicMuteAlertStatusEvent handles the reply.
    /// </summary>
    public override bool SetMicMuteAlertStatus(bool isOpen)
    {
        if (Proxy != null)
        {
            // The flag goes in byte 0 of a 4-byte payload: true sends 01 00 00 00.
            byte[] payload = new byte[4];
            payload[0] = (byte)(isOpen ? 0x01 : 0x00);
            ProtocolData pd = new ProtocolData(0x14, 0x01, (ushort)Command.MIC_ALERT_SET, payload);
            TaskProtocolData taskProtocolData = new TaskProtocolData(pd.ToBytes());
            // Of the three senders at the top of this file, only this one registers a reply
            // handler; Reset and PlayPromptSound send without one.
            taskProtocolData.ResponseReceivedEvent += GetMicMuteAlertStatusEvent;
            Proxy.writeQueue.Enqueue(taskProtocolData);
        }
        return true;
    }

    public override bool Reset()
    {
        if (Proxy != null)
        {
            // Sends an all-zero 4-byte payload. Without a Proxy nothing is sent, yet true is still
            // returned.
            ProtocolData pd = new ProtocolData(0x14, 0x01, (ushort)Command.RESET, new byte[4]);
            Proxy.writeQueue.Enqueue(new TaskProtocolData(pd.ToBytes()));
        }
        return true;
    }

    /// <summary>
    /// Plays the prompt sound at the given volume.
    /// </summary>
    public override void PlayPromptSound(EnumHeadsetSoundVolume volume)
    {
        if (Proxy != null)
        {
            byte[] payload = new byte[4];
            // The enum value is cast to a single byte in payload byte 0; the other three bytes
            // stay 0.
            payload[0] = (byte)volume;
            ProtocolData pd = new ProtocolData(0x14, 0x01, (ushort)Command.PROMPT_SOUND, payload);
            Proxy.writeQueue.Enqueue(new TaskProtocolData(pd.ToBytes()));
        }
    }

    /// <summary>
    /// The body is empty, so any ProtocolData passed here is ignored.
    /// </summary>
    public override void HandleMessage(ProtocolData protocolData)
    {

    }

    public bool OTAUpgradeDisconnect()
    {
        if (Proxy != null)
        {
            // Vendor 0x001D, command 0x0C01 and no payload. It succeeds only on a reply with
            // command 0x0D01 and status byte 0.
            DataFrame frame = new DataFrame(0xff, 0x04, 0x00, 0x00, 0x001D, 0x0C01, null);
            log.Info("OTAUpgradeDisconnect");
            DataFrame result = Proxy.SendOTAMessage(frame);
            // Returns false for no reply, another command or a non-zero status. Without a Proxy
            // the method returns true.
            return result != null && result.Command == 0x0D01 && result.Payload[0] == 0x00;
        }
        return true;
    }

    public bool OTAAbortReq()
    {
        if (Proxy != null)
        {
            byte[] payload = { 0x07, 0x00, 0x00 };
            // Sends payload 07 00 00 with its length 3 in the header. Success needs reply command
            // 0x0D02 with status 0.
            DataFrame frame = new DataFrame(0xff, 0x04, 0x00, (byte)payload.Length, 0x001D, 0x0C02, payload);
            log.Info("OTAAbortReq");
            DataFrame result = Proxy.SendOTAMessage(frame);
            return result != null && result.Command == 0x0D02 && result.Payload[0] == 0x00;
        }
        return true;
    }

    /// <summary>
    /// Handles an OTA notification: command 0x0C80 of vendor 0x1D, the opcode in payload byte 0.
    /// </summary>
    public override void HandleOTAMessage(byte[] message)
    {
        if (message == null || message.Length < 1)
            return;
        // Hex text of the whole message, kept for the log lines below.
        string hexStr = BitConverter.ToString(message).Replace("-", "");
        // The first byte is skipped, so the frame starts at message[1]. A start byte other than
        // 0xFF, or too little data, gives null and the message is dropped.
        DataFrame dataFrame = DataFrame.FromBytes(message.Skip(1).ToArray());
        if (dataFrame == null || dataFrame.VenderId != 0x1D || dataFrame.Command != 0x0C80 || dataFrame.Payload == null)
            return;
        byte[] payload = dataFrame.Payload;
        // Opcodes without a case are ignored. Each case logs the raw hex and then calls the step
        // named in its log text.
        switch (payload[0])
        {
            case 0x02:
                log.Info("UPGRADE_START_CFM：" + hexStr);
                _dataCount = 0;
                // IsOTAReStart is set at 0x0B and cleared at 0x12. While it is set, a start
                // confirm is answered with OTAUpgradeInProgressRes instead of restarting the data
                // phase.
                if (Proxy.IsOTAReStart)
                {
                    OTAUpgradeInProgressRes();
                }
                else
                {
                    _isUpgradeCompleteRes = false;
                    OTAUpgradeStartDataReq();
                }
                break;
            case 0x03:
                // The length is the 4 bytes before the 4-byte offset that ends the payload, both
                // big-endian.
                if (payload.Length < 9)
                {
                    log.Error("UPGRADE_DATA_BYTES_REQ：" + hexStr);
                    break;
                }
                int dataLength = OpenComm2HC.GetIntFromBytes(payload, payload.Length - 8);
                log.Info("UPGRADE_DATA_BYTES_REQ：" + dataLength.ToString());
                OTAUpgradeData(dataLength);
                break;
            case 0x0B:
                // Both flags are set before the reply, so a later start confirm takes the
                // in-progress path.
                _isUpgradeCompleteRes = true;
                Proxy.IsOTAReStart = true;
                log.Info("UPGRADE_TRANSFER_COMPLETE_IND：" + hexStr);
                OTATransferCompleteRes();
                break;
            case 0x0F:
                log.Info("UPGRADE_COMMIT_REQ：" + hexStr);
                OTAUpgradeCommitCfm();
                break;
            case 0x14:
                log.Info("UPGRADE_SYNC_CFM：" + hexStr);
                OTAUpgradeStartReq();
                break;
            case 0x12:
                log.Info("UPGRADE_COMPLETE_IND：" + hexStr);
                // Reports 100% in progress, then success 800 ms later. The Sleep blocks this
                // handler's thread for that time.
                Proxy.SendOTAProgress(new UpgradeProgressEventParam(UpgradeErrorCode.IN_PROGRESS, 100, Name));
                Thread.Sleep(800);
                Proxy.SendOTAProgress(new UpgradeProgressEventParam(UpgradeErrorCode.SUCCESS, 100, Name));
                // Clears both OTA flags, then disconnects, leaves OTA mode for this headset's MAC
                // and asks for the new version, whose reply updates Version.
                Proxy.IsOTAStart = false;
                Proxy.IsOTAReStart = false;
                OTAUpgradeDisconnect();
                Proxy.ExitOTAMode(MacByte);
                GetVersion();
                break;
            case 0x11:
                log.Error("UPGRADE_ERROR：" + hexStr);
                // An error ends the upgrade through StopUpgrade with FAILED at 100.
                StopUpgrade(new UpgradeProgressEventParam(UpgradeErrorCode.FAILED, 100, Name));
                break;
        }
    }

    #region 响应回调

    /// <summary>
    /// The reply's Value when its status byte (Value[0]) is 0 and it holds at least minLength
    /// bytes, otherwise null.
    /// </summary>
    private static byte[] GetSuccessValue(List<byte[]> readData, int minLength = 2)
    {
        if (readData == null || readData.Count == 0)
            return null;
        // Only the first report is parsed. If FromBytes fails, Value is null and so is the result.
        byte[] value = ProtocolData.FromBytes(readData[0])?.Value;
        // The default of 2 covers the status byte plus one data byte. Replies that carry only a
        // status pass 1, and multi-byte fields pass 5.
        return value != null && value.Length >= minLength && value[0] == 0x00 ? value : null;
    }

    /// <summary>
    /// Value[1] is the battery percentage. At 20 or below, REFRESH then LOW_BATTERY are raised
    /// once.
    /// </summary>
    private void GetBatteryEvent(object sender, List<byte[]> readData)
    {
        byte[] value = GetSuccessValue(readData);
        if (value != null)
        {
            // When the reply fails, Battery keeps its old value and the low-battery check below
            // still runs on it.
            Battery = value[1];
        }
        // isRemindLowBat stops the alert from repeating on later replies once it has fired.
        if (Battery <= 20 && !isRemindLowBat)
        {
            log.Warn("低电量提醒 :" + Battery.ToString());
            isRemindLowBat = true;
            // One event object is raised twice, with EventEnum changed between the calls. A
            // handler that keeps the object will see LOW_BATTERY afterwards.
            HeadsetEventData headsetEventData = new HeadsetEventData();
            headsetEventData.EventEnum = HeadsetEventEnum.REFRESH;
            OnHeadsetEvent(headsetEventData);
            headsetEventData.EventEnum = HeadsetEventEnum.LOW_BATTERY;
            OnHeadsetEvent(headsetEventData);
        }
    }

    private void GetChargingStatusEvent(object sender, List<byte[]> readData)
    {
        byte[] value = GetSuccessValue(readData);
        if (value != null)
        {
            HeadsetEventData headsetEventData = new HeadsetEventData();
            // Only a byte equal to 1 means charging; every other value, not just 0, gives
            // NOT_CHARGING.
            headsetEventData.EventEnum = value[1] == 1 ? HeadsetEventEnum.CHARGING : HeadsetEventEnum.NOT_CHARGING;
            OnHeadsetEvent(headsetEventData);
        }
    }

    /// <summary>
    /// OriginalVersionName keeps the whole text, Version the part after the first underscore.
    /// </summary>
    private void GetVersionEvent(object sender, List<byte[]> readData)
    {
        byte[] value = GetSuccessValue(readData);
        if (value != null)
        {
            // Drops the status byte, then trims trailing zero bytes: 00 'V' '1' '_' '2' 00 00
            // becomes "V1_2", so Version becomes "2".
            byte[] content = value.Skip(1).ToArray();
            Array.Resize(ref content, Array.FindLastIndex(content, x => x != 0) + 1);
            string versionName = Encoding.UTF8.GetString(content);
            OriginalVersionName = versionName;
            Version = versionName.Contains("_") ? versionName.Substring(versionName.IndexOf("_") + 1) : versionName;
        }
    }

    private void GetHistoryPairDeviceEvent(object sender, List<byte[]> readData)
    {
        try
        {
            if (readData != null && readData.Count > 0)
            {
                // The whole first report goes to the parser. Any exception is swallowed, and the
                // list keeps its previous value.
                HistoryPairHeadsets = OpenComm2HC.ParseHistoryPairDevices(readData[0]);
            }
        }
        catch (Exception)
        {
        }
    }

    private void DeleteHistoryPairDeviceEvent(object sender, List<byte[]> readData)
    {
        if (GetSuccessValue(readData, 1) != null)
        {
            // Removes the entry whose MAC bytes equal _deleteDeviceByte. If none matches, Find
            // returns null, Remove returns false, and REFRESH is raised anyway.
            HistoryPairHeadsets.Remove(HistoryPairHeadsets.Find(item => item.MacByte.SequenceEqual(_deleteDeviceByte)));
            HeadsetEventData headsetEventData = new HeadsetEventData();
            headsetEventData.EventEnum = HeadsetEventEnum.REFRESH;
            OnHeadsetEvent(headsetEventData);
        }
    }

    /// <summary>
    /// The body is empty, so a pair-status reply has no effect.
    /// </summary>
    private void SetPairStatusEvent(object sender, List<byte[]> readData)
    {
    }

    /// <summary>
    /// On success the pairing list is asked for again, so it shows the new link.
    /// </summary>
    private void ConnectDeviceEvent(object sender, List<byte[]> readData)
    {
        // Only the status byte is required.
        if (GetSuccessValue(readData, 1) != null)
        {
            GetHistoryPairDevice();
        }
    }

    private void DisConnectDeviceEvent(object sender, List<byte[]> readData)
    {
        // Disconnect replies are handled like connect replies, refreshing the pairing list on
        // success.
        ConnectDeviceEvent(sender, readData);
    }

    private void GetDualConnectionStatusEvent(object sender, List<byte[]> readData)
    {
        byte[] value = GetSuccessValue(readData);
        if (value != null)
        {
            // Any non-zero byte counts as on.
            IsDualConnection = value[1] != 0x00;
        }
    }

    /// <summary>
    /// The reply does not echo the new state, so the requested one is applied on success.
    /// </summary>
    private void SetDualConnectionStatusEvent(object sender, List<byte[]> readData)
    {
        if (GetSuccessValue(readData, 1) != null)
        {
            IsDualConnection = _setDualStatus;
        }
    }

    /// <summary>
    /// Value[1..4] are the flags SetSoundType writes: the first set is OFF, the third TONE, none
    /// VOICE.
    /// </summary>
    private void GetSoundTypeEvent(object sender, List<byte[]> readData)
    {
        byte[] value = GetSuccessValue(readData, 5);
        if (value != null)
        {
            // The checks run in order, so byte 1 wins over byte 3: 01 00 01 00 gives OFF.
            if (value[1] == 0x01)
                Soundtype = EnumHeadsetSoundType.OFF;
            else if (value[3] == 0x01)
                Soundtype = EnumHeadsetSoundType.TONE;
            else
                Soundtype = EnumHeadsetSoundType.VOICE;
        }
    }

    private void SetSoundTypeEvent(object sender, List<byte[]> readData)
    {
        // The set reply is parsed as a get reply, so the property takes the state that the reply
        // reports.
        GetSoundTypeEvent(sender, readData);
    }

    private void GetSoundVolumeEvent(object sender, List<byte[]> readData)
    {
        byte[] value = GetSuccessValue(readData);
        if (value != null)
        {
            // The byte is cast without a check, so a number with no named member is stored as is.
            Soundvolume = (EnumHeadsetSoundVolume)value[1];
        }
    }

    private void SetSoundVolumeEvent(object sender, List<byte[]> readData)
    {
        GetSoundVolumeEvent(sender, readData);
    }

    private void GetLanguageEvent(object sender, List<byte[]> readData)
    {
        byte[] value = GetSuccessValue(readData);
        // Parsing the byte's decimal text succeeds for any number, named or not, so only a failed
        // status stops the update.
        if (value != null && System.Enum.TryParse(value[1].ToString(), out EnumHeadsetLanguage language))
        {
            Language = language;
        }
    }

    private void SetLanguageEvent(object sender, List<byte[]> readData)
    {
        GetLanguageEvent(sender, readData);
    }

    private void GetKeyToneStatusEvent(object sender, List<byte[]> readData)
    {
        byte[] value = GetSuccessValue(readData);
        if (value != null)
        {
            // Only exactly 1 means on; any other byte, such as 2, reads as off. The busy-light,
            // rejection and PC-priority callbacks below follow the same rule.
            IsKeyTone = value[1] == 0x01;
        }
    }

    private void SetKeyToneStatusEvent(object sender, List<byte[]> readData)
    {
        GetKeyToneStatusEvent(sender, readData);
    }

    private void GetBusyLightStatusEvent(object sender, List<byte[]> readData)
    {
        byte[] value = GetSuccessValue(readData);
        if (value != null)
        {
            IsBusyLight = value[1] == 0x01;
        }
    }

    private void SetBusyLightStatusEvent(object sender, List<byte[]> readData)
    {
        GetBusyLightStatusEvent(sender, readData);
    }

    private void GetAutomaticRejectionStatusEvent(object sender, List<byte[]> readData)
    {
        byte[] value = GetSuccessValue(readData);
        if (value != null)
        {
            IsAutomaticRejection = value[1] == 0x01;
        }
    }

    private void SetAutomaticRejectionStatusEvent(object sender, List<byte[]> readData)
    {
        GetAutomaticRejectionStatusEvent(sender, readData);
    }

    private void GetPCAudioPriorityStatusEvent(object sender, List<byte[]> readData)
    {
        byte[] value = GetSuccessValue(readData);
        if (value != null)
        {
            IsPCAudioPriority = value[1] == 0x01;
        }
    }

    private void SetPCAudioPriorityStatusEvent(object sender, List<byte[]> readData)
    {
        GetPCAudioPriorityStatusEvent(sender, readData);
    }

    /// <summary>
    /// The sleep time is a little-endian Int32 from Value[1].
    /// </summary>
    private void GetSleepTimeEvent(object sender, List<byte[]> readData)
    {
        byte[] value = GetSuccessValue(readData, 5);
        if (value != null)
        {
            // Bytes 1 to 4 are little-endian: 2C 01 00 00 gives 300.
            SleepTime = value[1] | value[2] << 8 | value[3] << 16 | value[4] << 24;
        }
    }

    private void SetSleepTimeEvent(object sender, List<byte[]> readData)
    {
        GetSleepTimeEvent(sender, readData);
    }

    private void GetEQEvent(object sender, List<byte[]> readData)
    {
        byte[] value = GetSuccessValue(readData);
        // As with Language, TryParse accepts any numeric byte, so EQ takes whatever value the
        // reply holds.
        if (value != null && System.Enum.TryParse(value[1].ToString(), out EnumHeadsetEQ eq))
        {
            EQ = eq;
        }
    }

    /// <summary>
    /// The reply carries only the status, so the requested EQ is applied on success.
    /// </summary>
    private void SetEQEvent(object sender, List<byte[]> readData)
    {
        if (GetSuccessValue(readData, 1) != null)
        {
            EQ = _setEQ;
        }
    }

    private void GetMicMuteAlertStatusEvent(object sender, List<byte[]> readData)
    {
        byte[] value = GetSuccessValue(readData);
        if (value != null)
        {
            // Runs on the reply to SetMicMuteAlertStatus and stores the flag that the reply
            // reports, with 1 meaning on.
            MicMuteAlertStatus = value[1] == 0x01;
        }
    }

    #endregion
}
