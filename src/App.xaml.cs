/*
 * Keeps the program to one instance per user session: a named mutex marks the running instance,
 * and a named auto-reset event lets a later launch ask it to come to the front. OnStartup either
 * signals that event and quits, or takes ownership, starts listening and opens the main window.
 * OnExit releases both handles. Unhandled UI-thread exceptions are logged and shown without
 * closing the program.
 */
using System.Windows;

namespace Norsania;

public partial class App : Application
{
    // Objetos de kernel em Local\ valem dentro da sessão do usuário.
    private const string MutexName = "Local\\Norsania.Business.Desktop";
    private const string ActivateEventName = "Local\\Norsania.Business.Desktop.Activate";

    private Mutex? mutex;
    private EventWaitHandle? activateEvent;
    private RegisteredWaitHandle? activateWait;

    protected override void OnStartup(StartupEventArgs e)
    {
        // With initiallyOwned set to true, the first process both creates and owns the mutex;
        // created is false when another process in the session already made it.
        mutex = new Mutex(true, MutexName, out bool created);
        if (!created)
        {
            try
            {
                // A instância já aberta traz a própria janela para a frente.
                NativeMethods.AllowSetForegroundWindow(-1);
                // OpenExisting throws when the first instance has not created the event yet or has
                // already released it, and that lands in the empty catch.
                using (var ev = EventWaitHandle.OpenExisting(ActivateEventName))
                    ev.Set();
            }
            catch
            {
                // Nenhuma instância escutando; apenas sai.
            }
            mutex.Dispose();
            mutex = null;
            Shutdown();
            return;
        }

        activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
        // The wait callback runs on a thread-pool thread, so the window is reached through the
        // Dispatcher; executeOnlyOnce false keeps the wait armed for every later launch.
        activateWait = ThreadPool.RegisterWaitForSingleObject(activateEvent,
            (_, _) => Dispatcher.BeginInvoke(() => (MainWindow as MainWindow)?.BringToFront()),
            null, Timeout.Infinite, executeOnlyOnce: false);

        DispatcherUnhandledException += OnUnhandled;
        base.OnStartup(e);
        var main = new MainWindow(e.Args.Any(a => a.Equals("--kiosk", StringComparison.OrdinalIgnoreCase)
            || a.Equals("--tela-cheia", StringComparison.OrdinalIgnoreCase)));
        MainWindow = main;
        main.Show();
    }

    /// <summary>
    /// Libera o mutex e encerra a escuta de ativação, para uma nova instância poder iniciar.
    /// </summary>
    public void ReleaseSingleInstance()
    {
        activateWait?.Unregister(null);
        activateWait = null;
        activateEvent?.Dispose();
        activateEvent = null;
        if (mutex != null)
        {
            // ReleaseMutex throws when the calling thread does not own the mutex; that is ignored
            // so the handle is still disposed.
            try { mutex.ReleaseMutex(); } catch { }
            mutex.Dispose();
            mutex = null;
        }
    }

    private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        AppLog.Write(e.Exception.ToString());
        MessageBox.Show(L.F("Ocorreu um erro inesperado no Norsania Business.\n\n{0}\n\nOs detalhes foram gravados em %LOCALAPPDATA%\\Norsania\\erros.log.", e.Exception.Message),
            "Norsania Business", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking it handled keeps the application running after the message box closes.
        e.Handled = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        ReleaseSingleInstance();
        base.OnExit(e);
    }
}
