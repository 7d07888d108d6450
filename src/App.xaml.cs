using System.Windows;
using System.Windows.Threading;

namespace MuLauncher
{
    public partial class App : Application
    {
    }
}
