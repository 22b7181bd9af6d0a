using System.Windows;

namespace FentaTia
{
    public partial class App : Application
    {
    }
}
