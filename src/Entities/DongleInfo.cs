using System.Collections.Generic;

namespace Lordario.Protocal.Entities;

/// <summary>
/// HistoryPairDevices stays null until it is assigned, so check it before iterating.
/// </summary>
public class DongleInfo
    {
        /// <summary>
        /// sn
        /// </summary>
        public string Sn { get; set; }
        /// <summary>
        /// 产品名称
        /// </summary>
        public string ProductName { get; set; }

        /// <summary>
        /// 支持历史配对的设备
        /// </summary>
        public List<HistoryPairDevice> HistoryPairDevices { get; set; }
        /// <summary>
        /// 是否支持pc优先
        /// </summary>
        public bool AutoSearchAndConnectStatus { get; set; }
    }
