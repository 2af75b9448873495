using System.Windows;

namespace FIDODeviceKeyManagerUI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {

    }

}
