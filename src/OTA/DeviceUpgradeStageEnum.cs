namespace Lordario.Protocal.OTA
{
    /// <summary>
    /// The steps of a headset upgrade, in the order DeviceUpgradeController goes through them.
    /// </summary>
    public enum DeviceUpgradeStageEnum
    {
        SYNC_REQ,
        SYNC_CFM,
        START_REQ,
        START_CFM,
        START_DATA_REQ,
        DATA_BYTES_REQ,
        UPGRADE_DATA,
        COMMIT_IND,
        TRANSFER_COMPLETE_RES,
        WAIT_RE_START,
        RE_START,
        IN_PROGRESS_RES,
        COMMIT_REQ,
        COMMIT_CFM,
        ERROR
    }

    /// <summary>
    /// What DeviceUpgradeController upgrades: VA is OpenMeet, HC OpenComm2HC, HSD OpenComm2HSD.
    /// </summary>
    public enum DeviceTypeEnum
    {
        UNKNOWN,
        LOOP110,
        LOOP120,
        VA,
        HC,
        HSD
    }
}
