namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    /// <summary>The program's service registry: services are added once and looked up by type.</summary>
    public interface IServiceContainer : IServiceFactory
    {
        /// <summary>Registers <paramref name="service"/> under <typeparamref name="T"/>.</summary>
        void AddService<T>(T service) where T : class;

        /// <summary>Registers <paramref name="service"/> under its own runtime type.</summary>
        void AddService(object service);
    }
}
