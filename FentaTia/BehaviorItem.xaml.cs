/*
 * Gives a reusable control two dependency properties, ItemName and Value, so XAML can bind a
 * setting's label and the reader's current value. The CLR properties only wrap GetValue and
 * SetValue.
 */
using System.Windows;
using System.Windows.Controls;

namespace FentaTia
{
    /// <summary>
    /// 動作設定の項目名と、リーダの現在の設定値を表示します。
    /// </summary>
    public partial class BehaviorItem : UserControl
    {
        /// <summary>
        /// Registered without metadata, so both properties default to null and have no change
        /// callback.
        /// </summary>
        public static readonly DependencyProperty ItemNameProperty =
            DependencyProperty.Register("ItemName", typeof(string), typeof(BehaviorItem));

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(object), typeof(BehaviorItem));

        public BehaviorItem()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 項目名
        /// </summary>
        public string ItemName
        {
            get { return (string)GetValue(ItemNameProperty); }
            set { SetValue(ItemNameProperty, value); }
        }

        /// <summary>
        /// リーダの現在の設定値 (未設定は null)
        /// </summary>
        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }
    }
}
