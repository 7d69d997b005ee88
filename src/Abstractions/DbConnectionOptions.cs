/*
 * Carries a database provider together with the connection string used to reach it.
 */
namespace PrivaTia.Core.Abstractions
{
    /// <summary>
    /// Being a record, instances with equal provider and string compare equal.
    /// </summary>
    public sealed record DbConnectionOptions(
        DatabaseProvider Provider,
        string ConnectionString);
}
