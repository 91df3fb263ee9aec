/*
 * Checks that ServiceLocator builds a registered singleton on its first Resolve and fills its
 * constructor parameters from other registrations. Both Resolve calls give the same Dialogs
 * object, and the IMappings it received is the one Resolve gives.
 */
using Tekla.Technology.Licenses.Service;
using Xunit;

namespace Tekla.Technology.Licenses.Tests
{
    public class ServiceLocatorTests
    {
        public interface IMappings { }
        public class Mappings : IMappings { }
        public interface IDialogs { IMappings Mappings { get; } }
        public class Dialogs : IDialogs
        {
            public Dialogs(IMappings mappings) { Mappings = mappings; }
            public IMappings Mappings { get; private set; }
        }

        [Fact]
        public void ASingletonIsMadeOnFirstResolveWithItsDependencies()
        {
            // Registered in App's order: the dependency after the service that needs it.
            ServiceLocator.RegisterSingleton<IDialogs, Dialogs>();
            // Because creation waits for the first Resolve, registering IMappings after IDialogs
            // still works.
            ServiceLocator.RegisterSingleton<IMappings, Mappings>();

            IDialogs dialogs = ServiceLocator.Resolve<IDialogs>();
            Assert.Same(dialogs, ServiceLocator.Resolve<IDialogs>());
            Assert.Same(ServiceLocator.Resolve<IMappings>(), dialogs.Mappings);
        }
    }
}
