/*
 * Holds dongle settings for data binding. The three switch properties raise PropertyChanged with
 * their own name on every set, even when the value is unchanged. sn, SnService and
 * ProductComplianceUrl are plain properties and raise nothing.
 */
using System.ComponentModel;

namespace Lordario.Protocal.Entities
    {
    public class DongleConfigAttributes
        : INotifyPropertyChanged
    {
        //产品sn
        public string sn { get; set; }
        //产品SnService
        public string SnService { get; set; }

        //PC回连开关
        private bool _autoSearchAndConnectStatus;
        public bool AutoSearchAndConnectStatus
        {
            get
            {
                return this._autoSearchAndConnectStatus;
            }
            set
            {
                this._autoSearchAndConnectStatus = value;
                // The string must match the property name exactly, or bound listeners will not
                // refresh for this switch.
                OnPropertyChanged("AutoSearchAndConnectStatus");
            }
        }

        //是否支持远程控制
        private bool _remoteControlStatus;
        public bool RemoteControlStatus
        {

            get { return _remoteControlStatus; }

            set
            {
                _remoteControlStatus = value;
                OnPropertyChanged("RemoteControlStatus");
            }
        }


        //是否支持提示音
        private bool _ringtonStatus;
        public bool RingtonStatus
        {

            get { return _ringtonStatus; }

            set
            {
                _ringtonStatus = value;
                OnPropertyChanged("RingtonStatus");
            }
        }

        //合规检查链接
        public string ProductComplianceUrl { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Passes this object as sender. When no handler is attached, the null-conditional call
        /// does nothing.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
