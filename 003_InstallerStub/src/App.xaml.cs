using System.Windows;

namespace InstallerStub;

public partial class App : Application
{
}
