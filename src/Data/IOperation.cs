namespace telmeRex.ServicePlatform.Data;

// Доменный контракт операции без результата; реализация под конкретный контекст — IDbOperation<,>.
public interface IOperation<TParams>
{
}

// Доменный контракт операции с результатом; реализация под конкретный контекст — IDbOperation<,,>.
public interface IOperation<TParams, TResult>
{
}
