using System.Windows;

namespace Brivizo;

/// <summary>The application: its resources and the main window (StartupUri). Program.Main starts it.</summary>
public partial class App : Application
{
}
