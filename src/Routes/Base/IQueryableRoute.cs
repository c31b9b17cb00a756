/*
 * A route that answers a model and table query filtered by a where clause, returning text.
 */
namespace TalroTix.Routes.Base;

public interface IQueryableRoute
{
    string Name { get; }
    Task<string> QueryDataAsync(string modelName, string tableName, string whereClause);
}
