// Stand-in for MicroOrmGesg's DataFunctionsRepository (the package isn't served): calls a
// PostgreSQL function by name on the session's connection and transaction, passing each property
// of the parameters object as the named argument of the same name.
using Dapper;
using MicroOrmGesg.Interfaces;

namespace MicroOrmGesg.Repository;

public sealed class DataFunctionsRepository : IDataFunctions
{
    public async Task<T?> CallFunctionAsync<T>(IDbSession session, string functionName, object? parameters = null,
        int? commandTimeout = null, CancellationToken ct = default)
    {
        var conn = await session.OpenAsync(ct).ConfigureAwait(false);
        var sql = $"select * from {functionName}({Arguments(parameters)})";
        return await conn.QueryFirstOrDefaultAsync<T>(
            new CommandDefinition(sql, parameters, session.Transaction, commandTimeout, cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task CallVoidFunctionAsync(IDbSession session, string functionName, object? parameters = null,
        int? commandTimeout = null, CancellationToken ct = default)
    {
        var conn = await session.OpenAsync(ct).ConfigureAwait(false);
        var sql = $"select {functionName}({Arguments(parameters)})";
        await conn.ExecuteAsync(
            new CommandDefinition(sql, parameters, session.Transaction, commandTimeout, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>"p_a => @p_a, p_b => @p_b" from the object's public properties.</summary>
    private static string Arguments(object? parameters) =>
        parameters == null
            ? ""
            : string.Join(", ", parameters.GetType().GetProperties().Select(p => $"{p.Name} => @{p.Name}"));
}
