using System.Windows;
using System.Windows.Media.Animation;

namespace light_controller
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
