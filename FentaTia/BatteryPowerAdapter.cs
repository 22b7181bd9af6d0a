/*
 * Holds a nullable BatteryPowers for display. Every set raises PropertyChanged for BatteryPower
 * when a handler is attached, even when the value is unchanged or null.
 */
using System.ComponentModel;
using SolviLia;

namespace FentaTia
{
    /// <summary>
    /// リーダのバッテリ状態を画面に表示するために保持します。null は不明を表します。
    /// </summary>
    class BatteryPowerAdapter : INotifyPropertyChanged
    {
        private BatteryPowers? batteryPower;

        public event PropertyChangedEventHandler PropertyChanged;

        public BatteryPowers? BatteryPower
        {
            get
            {
                return batteryPower;
            }
            set
            {
                batteryPower = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("BatteryPower"));
                }
            }
        }
    }
}
