using System.Windows;

namespace DriverPilot.App;

public partial class App : Application
{
}
