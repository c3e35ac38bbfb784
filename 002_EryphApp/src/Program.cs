/*
 * Creates the WPF app, hands it the bootstrapper and command-line arguments, and runs its message
 * loop.
 */
using Eryph.App.Framework;

namespace Eryph.App;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        var bootstrapper = new Bootstrapper();
        var app = new App();
        app.InitializeComponent();
        app.Init(bootstrapper, args);
        app.Run();
    }
}
