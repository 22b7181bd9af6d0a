using System.Windows;

namespace FentaTia
{
    /// <summary>
    /// メッセージと OK、キャンセルボタンのダイアログ。OK のときだけ ShowDialog が true を返します。
    /// </summary>
    public partial class ConfirmMessageBox : Window
    {
        public ConfirmMessageBox()
        {
            InitializeComponent();
        }

        public string Message
        {
            get { return textMessage.Text; }
            set { textMessage.Text = value; }
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the dialog.
            DialogResult = true;
        }
    }
}
