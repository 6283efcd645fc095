/*
 * Runs a WPF Application on a dedicated STA thread, which the static constructor starts once, and
 * lets other threads run code on it synchronously. Initialize blocks the first caller until the
 * Application's Startup event fires, so Application.Current and its Dispatcher exist before any
 * DispatcherCallback runs. Both DispatcherCallback overloads skip the callback when no dispatcher
 * is available, and the generic one then returns default(T).
 */
using System;
using System.Windows;
using System.Threading;

namespace Resto.Front.Plugins.Brilenor.UI
{
    public class UiDispatcher
    {

        static UiDispatcher()
        {
            Initialize();
        }

        public static void DispatcherCallback(Action callback)
        {
            if (Application.Current?.Dispatcher == null)
            {
                return;
            }
            // using Invoke, because UI interaction requires synchronous execution
            Application.Current.Dispatcher.Invoke(callback);
        }

        public static T DispatcherCallback<T>(Func<T> callback)
        {
            if (Application.Current?.Dispatcher == null)
            {
                return default(T);
            }
            // using Invoke, because UI interaction requires synchronous execution
            return Application.Current.Dispatcher.Invoke(callback);
        }

        private static void Initialize()
        {

            using (ManualResetEvent uiThreadStartedSignal = new ManualResetEvent(false))
            {
                // UI thread start
                Thread uiThread = new Thread(() =>
                {
                    // OnExplicitShutdown keeps the application and its dispatcher running when
                    // windows close, so the overlay can be hidden and shown again.
                    Application app = new Application()
                    {
                        ShutdownMode = ShutdownMode.OnExplicitShutdown
                    };

                    // callback to Application.Startup event handler -> continue access thread waiting
                    StartupEventHandler startupHandler = null;
                    // The handler removes itself after releasing the waiting thread, so it runs
                    // only once.
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;

                    app.Run();
                });

                // WPF windows and the Application need an STA thread, so the apartment state is
                // set before Start.
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();

                // blocking access thread until UI thread initialize
                uiThreadStartedSignal.WaitOne();
            }
        }
    }
}
