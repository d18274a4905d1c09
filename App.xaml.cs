using System.Windows;

namespace NorsaVio
{
    public partial class App : Application
    {
    }
}
