namespace Lordario.Protocal.Entities
    {
    /// <summary>
    /// Holds one firmware check for the device named by DongleSn or HeadsetMac. CanUpgrade and
    /// BetaExist are stored flags, not worked out from the version strings.
    /// </summary>
    public class FirmVersionInfo
    {
        /// <summary>
        /// 当前版本
        /// </summary>
        public string CurrentVersion { get; set; }
        /// <summary>
        /// 最新版本
        /// </summary>
        public string LatestVersion { get; set; }
        /// <summary>
        /// 描述
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// 能否升级
        /// </summary>
        public bool CanUpgrade { get; set; }

        /// <summary>
        /// 是否有beta版本
        /// </summary>
        public bool BetaExist { get; set; }

        /// <summary>
        /// 产品名称
        /// </summary>
        public string ProductName { get; set; }

        /// <summary>
        /// dongle sn
        /// </summary>
        public string DongleSn { get; set; }

        /// <summary>
        /// 耳机mac
        /// </summary>
        public string HeadsetMac { get; set; }


    }
}
