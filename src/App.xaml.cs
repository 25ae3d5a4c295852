using System.Windows;

namespace Mabocchi
{
    public partial class App : Application
    {
    }
}
