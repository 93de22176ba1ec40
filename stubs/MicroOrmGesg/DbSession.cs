// Stand-in for MicroOrmGesg's session class (the package isn't served): one NpgsqlConnection
// made from a connection string, opened on first use, with at most one transaction at a time.
using System.Data;
using MicroOrmGesg.Interfaces;
using Npgsql;

namespace MicroOrmGesg;

public sealed class DbSession : IDbSession
{
    private readonly string _connectionString;
    private NpgsqlConnection? _connection;
    private bool _disposed;

    public DbSession(string connectionString) =>
        _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));

    public NpgsqlTransaction? Transaction { get; private set; }

    public async Task<NpgsqlConnection> OpenAsync(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _connection ??= new NpgsqlConnection(_connectionString);
        if (_connection.State != ConnectionState.Open)
            await _connection.OpenAsync(ct).ConfigureAwait(false);
        return _connection;
    }

    public async Task BeginTransactionAsync(IsolationLevel isolationLevel = IsolationLevel.ReadCommitted, CancellationToken ct = default)
    {
        var conn = await OpenAsync(ct).ConfigureAwait(false);
        Transaction = await conn.BeginTransactionAsync(isolationLevel, ct).ConfigureAwait(false);
    }

    public async Task CommitAsync(CancellationToken ct = default)
    {
        if (Transaction == null) throw new InvalidOperationException("No hay transacción abierta.");
        try { await Transaction.CommitAsync(ct).ConfigureAwait(false); }
        finally { await ClearTransactionAsync().ConfigureAwait(false); }
    }

    public async Task RollbackAsync(CancellationToken ct = default)
    {
        if (Transaction == null) return;
        try { await Transaction.RollbackAsync(ct).ConfigureAwait(false); }
        finally { await ClearTransactionAsync().ConfigureAwait(false); }
    }

    public async Task ResetParaReintentoAsync()
    {
        if (Transaction != null)
        {
            try { await Transaction.RollbackAsync().ConfigureAwait(false); }
            catch (Exception) { /* the connection may be broken; it is dropped below */ }
            await ClearTransactionAsync().ConfigureAwait(false);
        }
        if (_connection != null && _connection.State != ConnectionState.Open)
        {
            await _connection.DisposeAsync().ConfigureAwait(false);
            _connection = null;
        }
    }

    private async Task ClearTransactionAsync()
    {
        var tx = Transaction;
        Transaction = null;
        if (tx != null) await tx.DisposeAsync().ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        await ClearTransactionAsync().ConfigureAwait(false);
        if (_connection != null) await _connection.DisposeAsync().ConfigureAwait(false);
        _connection = null;
    }

    public void Dispose()
    {
        _disposed = true;
        Transaction?.Dispose();
        Transaction = null;
        _connection?.Dispose();
        _connection = null;
    }
}
