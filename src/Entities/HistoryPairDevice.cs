namespace Lordario.Protocal.Entities;

/// <summary>
/// Mac and MacByte are stored separately. Status is true when online and false when offline.
/// </summary>
public class HistoryPairDevice
    {
        /// <summary>
        /// MAC值（byte)
        /// </summary>
        public byte[] MacByte { get; set; }

        /// <summary>
        /// MAC值
        /// </summary>
        public string Mac { get; set; }
        /// <summary>
        /// 设备名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 设备状态 true:在线 false：离线
        /// </summary>
        public bool Status { get; set; }
    }
