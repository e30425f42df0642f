namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    /// <summary>Hands out the program's services by type.</summary>
    public interface IServiceFactory
    {
        /// <summary>The service registered as <typeparamref name="T"/>, or null when none is.</summary>
        T GetService<T>() where T : class;
    }
}
