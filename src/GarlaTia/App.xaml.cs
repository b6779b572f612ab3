using System.Windows;

namespace GarlaTia
{
    public partial class App : Application
    {
    }
}
