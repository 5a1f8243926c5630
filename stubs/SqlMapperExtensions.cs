/*
 * Stand-in for the Dapper.Contrib package, which the package registry here does not serve.
 * It holds only what src/Db.cs calls: the Table attribute and the Insert extension. Insert
 * writes every public property but Id into the table the attribute names, through Dapper and
 * inside the given transaction, leaves Id to SQLite and returns the new row id.
 */
using System;
using System.Data;
using System.Linq;
using System.Reflection;

namespace Dapper.Contrib.Extensions
{
    /// <summary>
    /// Names the table that a class is stored in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public TableAttribute(string tableName)
        {
            Name = tableName;
        }

        public string Name { get; }
    }

    public static class SqlMapperExtensions
    {
        /// <summary>
        /// Inserts one object and returns the id SQLite gave its row.
        /// </summary>
        public static long Insert<T>(this IDbConnection connection, T entityToInsert, IDbTransaction transaction = null) where T : class
        {
            var type = typeof(T);
            var table = type.GetCustomAttribute<TableAttribute>()?.Name ?? type.Name;
            var columns = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && !string.Equals(p.Name, "Id", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Name)
                .ToList();
            var sql = "insert into " + table + " (" + string.Join(", ", columns) + ") values (" +
                      string.Join(", ", columns.Select(c => "@" + c)) + "); select last_insert_rowid()";
            return connection.ExecuteScalar<long>(sql, entityToInsert, transaction);
        }
    }
}
