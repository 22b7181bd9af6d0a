/*
 * A WPF window whose Message property reads and writes the text of its textMessage element
 * directly.
 */
using System.Windows;

namespace FentaTia
{
    /// <summary>
    /// メッセージと OK ボタンだけのダイアログ
    /// </summary>
    public partial class ErrorMessageBox : Window
    {
        public ErrorMessageBox()
        {
            InitializeComponent();
        }

        public string Message
        {
            get { return textMessage.Text; }
            set { textMessage.Text = value; }
        }
    }
}
