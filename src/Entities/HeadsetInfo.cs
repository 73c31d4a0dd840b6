using System.Collections.Generic;

namespace Lordario.Protocal.Entities;

/// <summary>
/// Mac and MacByte are set separately, and nothing here keeps them in agreement. Battery is a plain
/// int with no range enforced.
/// </summary>
public class HeadsetInfo
    {
        /// <summary>
        /// Mac值(byte)
        /// </summary>
        public byte[] MacByte { get; set; }

        /// <summary>
        /// Mac值
        /// </summary>
        public string Mac { get; set; }
        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 型号
        /// </summary>
        public string Model { get; set; }
        /// <summary>
        /// 电量
        /// </summary>
        public int Battery { get; set; }

        /// <summary>
        /// 历史配对设备
        /// </summary>
        public List<HistoryPairDevice> HistoryPairDevices { get; set; }
        /// <summary>
        /// 是否支持双设备
        /// </summary>
        public bool IsDualConnection { get; set; }
    }
