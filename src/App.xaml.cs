using System.Windows;

namespace VelocityPDF;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Contains("--mcp"))                 // Model Context Protocol stdio server (see Mcp.cs)
        {
            // No window opens in this mode, so only the explicit Shutdown stops the app.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Run off the UI thread on the thread pool, then shut down when the server ends.
            _ = Task.Run(Mcp.RunAsync).ContinueWith(_ =>
            {
                // The continuation runs on a pool thread, even after a fault, so Shutdown is
                // marshalled to the UI thread.
                Dispatcher.Invoke(() => Shutdown());
            });
            return;
        }
        // Null when no non-flag argument is given.
        var path = e.Args.FirstOrDefault(a => !a.StartsWith("--"));
        new MainWindow(path, selfTest: e.Args.Contains("--selftest")).Show();
    }
}
