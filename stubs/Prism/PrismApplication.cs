// Stand-in for Prism's WPF application base (Prism.Unity.PrismApplication). On start it makes
// the Unity container and the event aggregator, lets the application register its types,
// creates the shell, gives it the view model named after it (MelteNix.Views.MainWindow gets
// MelteNix.ViewModels.MainWindowViewModel) and shows it.
using System.Windows;
using Prism.Events;
using Prism.Ioc;

namespace Prism.Unity
{
    public abstract class PrismApplication : Application
    {
        protected IContainerProvider Container { get; private set; } = null!;

        protected abstract Window CreateShell();

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var container = new UnityContainerExtension();
            Container = container;
            ContainerLocator.SetContainerExtension(container);
            container.RegisterSingleton<IEventAggregator, EventAggregator>();
            container.RegisterInstance<IContainerProvider>(container);
            RegisterTypes(container);

            var shell = CreateShell();
            var viewType = shell.GetType();
            var viewModelType = viewType.Assembly.GetType(viewType.FullName!.Replace(".Views.", ".ViewModels.") + "ViewModel");
            if (viewModelType != null)
                shell.DataContext = Container.Resolve(viewModelType);

            MainWindow = shell;
            shell.Show();
        }
    }
}
