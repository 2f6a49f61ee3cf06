using Microsoft.EntityFrameworkCore;

namespace telmeRex.ServicePlatform.Data;

// IAtomicDbAccess, привязанный к конкретному контексту: AddAtomicDbAccess<TDbContext> регистрирует его и AtomicDbAccess<TDbContext>.
public interface IAtomicDbAccess<TDbContext> : IAtomicDbAccess where TDbContext : DbContext
{
}
