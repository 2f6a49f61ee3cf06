using Microsoft.EntityFrameworkCore;

namespace telmeRex.ServicePlatform.Data;

// Доменный контракт операции — IOperation<>. Это его реализация под конкретный контекст.
// Контракт вызывающего не меняется — захватить контекст должна реализация, иначе контракт превратится в абстракцию над EF Core.
public interface IDbOperation<TDbContext, TParams> : IOperation<TParams> where TDbContext : DbContext
{
    /// <summary>
    /// The implementation must not save; the caller calls SaveChangesAsync once after it returns.
    /// </summary>
    Task ExecuteAsync(TDbContext context, TParams @params, CancellationToken cancellationToken);

    // true — операция и сохранение выполняются в одной транзакции, если внешней транзакции нет.
    bool RequiresTransaction => false;
}

/// <summary>
/// Same as the resultless form, but the result is returned after the save, and after the commit
/// when a transaction is used.
/// </summary>
public interface IDbOperation<TDbContext, TParams, TResult> : IOperation<TParams, TResult>
    where TDbContext : DbContext
{
    Task<TResult> ExecuteAsync(TDbContext context, TParams @params, CancellationToken cancellationToken);

    /// <summary>
    /// The default is false: no transaction is opened and the save stands on its own.
    /// </summary>
    bool RequiresTransaction => false;
}
