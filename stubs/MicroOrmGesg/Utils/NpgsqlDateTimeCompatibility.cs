// Stand-in for MicroOrmGesg's NpgsqlDateTimeCompatibility (the package isn't served).
namespace MicroOrmGesg.Utils;

public static class NpgsqlDateTimeCompatibility
{
    /// <summary>
    /// Turns on Npgsql's legacy timestamp behaviour (DateTime of any Kind to and from
    /// timestamp with time zone). Npgsql reads the switch once, so call it before any database work.
    /// </summary>
    public static void EnableDateTimeCompatibility() =>
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
}
