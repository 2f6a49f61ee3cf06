namespace telmeRex.ServicePlatform.Extensions;

// Маркер: отключает платформенные фильтры результатов для контроллера или действия.
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public sealed class SkipPlatformResultFiltersAttribute: Attribute;
