/*
 * Holds the reader's name, address and firmware text for binding. Each setter raises
 * PropertyChanged under its own property name, including when the value is null. clear resets all
 * three through those setters, so bound views empty as well.
 */
using System.ComponentModel;

namespace FentaTia
{
    /// <summary>
    /// リーダのハードウェア情報を画面に表示するために保持します。
    /// </summary>
    class HardwareInfoAdapter : INotifyPropertyChanged
    {
        private string hardwareName;
        private string deviceAddress;
        private string firmwareVersion;

        public event PropertyChangedEventHandler PropertyChanged;

        private void causePropertyChanged(string propName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        public string HardwareName
        {
            get { return hardwareName; }
            set { hardwareName = value; causePropertyChanged("HardwareName"); }
        }

        public string DeviceAddress
        {
            get { return deviceAddress; }
            set { deviceAddress = value; causePropertyChanged("DeviceAddress"); }
        }

        public string FirmwareVersion
        {
            get { return firmwareVersion; }
            set { firmwareVersion = value; causePropertyChanged("FirmwareVersion"); }
        }

        /// <summary>
        /// 表示中の情報をすべて消去します。
        /// </summary>
        public void clear()
        {
            // Going through the properties rather than the fields raises three separate
            // notifications, one per blanked value.
            HardwareName = null;
            DeviceAddress = null;
            FirmwareVersion = null;
        }
    }
}
