// Stand-in for MicroOrmGesg's IDataFunctions (the package isn't served): calls PostgreSQL
// functions by name with an object's properties as named arguments.
namespace MicroOrmGesg.Interfaces;

public interface IDataFunctions
{
    /// <summary>Runs <c>select * from name(p => @p, ...)</c> and returns the first row, or default.</summary>
    Task<T?> CallFunctionAsync<T>(IDbSession session, string functionName, object? parameters = null,
        int? commandTimeout = null, CancellationToken ct = default);

    /// <summary>Runs <c>select name(p => @p, ...)</c> and discards its result.</summary>
    Task CallVoidFunctionAsync(IDbSession session, string functionName, object? parameters = null,
        int? commandTimeout = null, CancellationToken ct = default);
}
