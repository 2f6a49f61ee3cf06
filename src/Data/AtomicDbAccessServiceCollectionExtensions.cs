using System.Linq;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace telmeRex.ServicePlatform.Data;

public static class AtomicDbAccessServiceCollectionExtensions
{
    // Регистрирует IAtomicDbAccess<TDbContext> и сканирует сборки на реализации доменных контрактов.
    // Список сборок задаётся явно — по умолчанию ищет в сборке, где объявлен TDbContext, хотя удобнее указывать сборку,
    // в которой лежат операции.
    public static IServiceCollection AddAtomicDbAccess<TDbContext>(
        this IServiceCollection services, params Assembly[] operationAssemblies) where TDbContext : DbContext
    {
        // TryAdd keeps registrations made earlier, so calling this twice does not duplicate
        // services.
        services.TryAddScoped<IAtomicDbAccess<TDbContext>, AtomicDbAccess<TDbContext>>();

        // Необобщённый контракт резолвится в тот же scoped-экземпляр, что и IAtomicDbAccess<TDbContext>.
        services.TryAddScoped<IAtomicDbAccess>(provider => provider.GetRequiredService<IAtomicDbAccess<TDbContext>>());

        // Без явно указанных сборок сканируется сборка с контекстом — обычно там и лежат операции и выборки.
        var assemblies = operationAssemblies.Length > 0
            ? operationAssemblies
            : [typeof(TDbContext).Assembly];

        foreach (var assembly in assemblies)
            services.AddDbOperationsFromAssembly(assembly);

        return services;
    }

    // Гибкий способ добавить операции и запросы из сборки — например, из сборки, на которую не хочется/не получается опираться статически.
    public static IServiceCollection AddDbOperationsFromAssembly(this IServiceCollection services, Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);

        // Open generic definitions, matched against each implemented interface's definition.
        var implementationContracts = new[] {typeof(IDbOperation<,>), typeof(IDbOperation<,,>)};

        // Abstract classes and open generic classes are skipped because the container cannot build
        // them as they are. GetTypes throws if some types fail to load.
        var implementations = assembly.GetTypes()
            .Where(type => type is {IsClass: true, IsAbstract: false, IsGenericTypeDefinition: false})
            .Where(type => type.GetInterfaces().Any(contract =>
                contract.IsGenericType && implementationContracts.Contains(contract.GetGenericTypeDefinition())));

        foreach (var implementation in implementations)
        {
            // Сам класс — для резолва конкретного типа.
            services.TryAddTransient(implementation);

            // Only non-generic interfaces deriving from IOperation<> or IOperation<,> are
            // registered. The first implementation found wins when several share a contract.
            foreach (var contract in implementation.GetInterfaces().Where(contract => !contract.IsGenericType))
                if (IsOperationContract(contract))
                    services.TryAddTransient(contract, implementation);
        }

        return services;
    }
    
    private static bool IsOperationContract(Type contract)
    {
        Type[] markers = [typeof(IOperation<>), typeof(IOperation<,>)];
        return Array.Exists(contract.GetInterfaces(), inherited =>
            inherited.IsGenericType && markers.Contains(inherited.GetGenericTypeDefinition()));
    }
}
