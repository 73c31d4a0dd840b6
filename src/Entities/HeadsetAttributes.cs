/*
 * Holds one headset's settings for data binding. Each setting with a backing field raises
 * PropertyChanged with its own property name on every set, without checking whether the value
 * changed. Mac, Sn and ProductComplianceUrl are plain properties and raise nothing. The class is
 * marked Serializable, so its fields take part in binary serialization.
 */
using System;
using Lordario.Protocal.Enum;
using Lordario.Protocal.Exceptions;
using System.ComponentModel;

namespace Lordario.Protocal.Entities
{
    /// <summary>
    /// Listeners subscribe to PropertyChanged and receive each setting change by the name string
    /// each setter passes.
    /// </summary>
    [Serializable]
    public class HeadsetAttributes : INotifyPropertyChanged
    {
        public string Mac { get; set; }

        public string Sn { get; set; }

        private string _vaLanguageName;//语音语种区域英文

        public string VaLanguageName
        {
            get { return _vaLanguageName; }
            set
            {
                _vaLanguageName = value;
                // Each setter passes its name as a literal. Renaming a property without changing
                // this string makes bound views miss the update.
                OnPropertyChanged("VaLanguageName");
            }
        }

        private string _vaLanguageNameCode;//语音语种区域code

        public string VaLanguageNameCode
        {
            get { return _vaLanguageNameCode; }
            set
            {
                _vaLanguageNameCode = value;
                OnPropertyChanged("VaLanguageNameCode");
            }
        }
        //提示音类型
        private EnumHeadsetSoundType _soundType;
        /// <summary>
        /// Enum setters store any value given, including numbers with no named member, because no
        /// check is made here.
        /// </summary>
        public EnumHeadsetSoundType SoundType
        {
            get { return _soundType; }
            set
            {
                _soundType = value;
                OnPropertyChanged("SoundType");
            }
        }

        //音量
        private EnumHeadsetSoundVolume _soundVolumn;
        public EnumHeadsetSoundVolume SoundVolumn
        {
            get { return _soundVolumn; }
            set
            {
                _soundVolumn = value;
                OnPropertyChanged("SoundVolumn");
            }
        }

        //语言
        private EnumHeadsetLanguage _language;
        public EnumHeadsetLanguage Language
        {
            get { return _language; }
            set
            {
                _language = value;
                OnPropertyChanged("Language");
            }
        }

        //按键音
        private bool _keyToneStatus;
        public bool KeyToneStatus
        {
            get { return _keyToneStatus; }
            set
            {
                _keyToneStatus = value;
                OnPropertyChanged("KeyToneStatus");
            }
        }


        //忙灯
        private bool _busyLightStatus;
        public bool BusyLightStatus
        {
            get { return _busyLightStatus; }
            set
            {
                _busyLightStatus = value;
                OnPropertyChanged("BusyLightStatus");
            }
        }


        //会话保持
        private bool _autoRejectNewCallStatus;
        public bool AutoRejectNewCallStatus
        {
            get { return _autoRejectNewCallStatus; }
            set
            {
                _autoRejectNewCallStatus = value;
                OnPropertyChanged("AutoRejectNewCallStatus");
            }
        }

        //PC设备优先
        private bool _pcPriorityStatus;
        public bool PcPriorityStatus
        {
            get { return _pcPriorityStatus; }
            set
            {
                _pcPriorityStatus = value;
                OnPropertyChanged("PcPriorityStatus");
            }
        }

        //睡眠间隔
        private int _sleepInterval;
        /// <summary>
        /// Any int is accepted and stored; no range is enforced in this class.
        /// </summary>
        public int SleepInterval
        {
            get { return _sleepInterval; }
            set
            {
                _sleepInterval = value;
                OnPropertyChanged("SleepInterval");
            }
        }

        //eq
        private EnumHeadsetEQ _eq;
        /// <summary>
        /// The event name is "EQ", matching the property name's exact casing.
        /// </summary>
        public EnumHeadsetEQ EQ
        {
            get { return _eq; }
            set
            {
                _eq = value;
                OnPropertyChanged("EQ");
            }
        }

        //mic静音提示
        private bool _micMuteAlertStatus;
        public bool MicMuteAlertStatus
        {
            get { return _micMuteAlertStatus; }
            set
            {
                _micMuteAlertStatus = value;
                OnPropertyChanged("MicMuteAlertStatus");
            }
        }



        //合规检查链接
        public string ProductComplianceUrl { get; set; }


        public event PropertyChangedEventHandler PropertyChanged;


        /// <summary>
        /// Builds a new PropertyChangedEventArgs on each call and passes this as sender; nothing
        /// happens when no handler is attached.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
