// Stand-in for MicroOrmGesg's IDbSession (the package isn't served): one connection and its
// current transaction, shared by the repositories of a unit of work.
using System.Data;
using Npgsql;

namespace MicroOrmGesg.Interfaces;

public interface IDbSession : IAsyncDisposable, IDisposable
{
    /// <summary>The open transaction, or null when there is none.</summary>
    NpgsqlTransaction? Transaction { get; }

    /// <summary>Opens the session's connection the first time and returns it.</summary>
    Task<NpgsqlConnection> OpenAsync(CancellationToken ct = default);

    Task BeginTransactionAsync(IsolationLevel isolationLevel = IsolationLevel.ReadCommitted, CancellationToken ct = default);

    Task CommitAsync(CancellationToken ct = default);

    /// <summary>Rolls back the open transaction; does nothing when there is none.</summary>
    Task RollbackAsync(CancellationToken ct = default);

    /// <summary>Leaves the session ready for a retry: no transaction, and a broken connection dropped.</summary>
    Task ResetParaReintentoAsync();
}
