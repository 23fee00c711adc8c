/*
 * Stand-in for Dapper.Contrib (not served): the CRUD extension methods that 013's BaseDapperRepo
 * calls on an IDbConnection, written on top of Dapper's Query/Execute. A type maps to the table
 * of its own name; its key is the property named Id (else its first property); the columns are its
 * public read-write properties of simple types. GetFirstOrDefault/GetLastOrDefault order by key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace Dapper.Contrib.Extensions
{
    public static class SqlMapperExtensions
    {
        private static PropertyInfo[] Columns(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && IsSimple(p.PropertyType))
                .ToArray();
        }

        private static bool IsSimple(Type t)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime)
                || t == typeof(DateTimeOffset) || t == typeof(TimeSpan) || t == typeof(Guid) || t == typeof(byte[]);
        }

        private static PropertyInfo Key(Type type)
        {
            var columns = Columns(type);
            return columns.FirstOrDefault(p => p.Name == "Id") ?? columns.First();
        }

        private static string Table(Type type)
        {
            return type.Name;
        }

        /// <summary>Items of a collection are handled one by one.</summary>
        private static IEnumerable<object> Items<T>(T entityOrList)
        {
            if (entityOrList is IEnumerable list && !(entityOrList is string))
                return list.Cast<object>();
            return new object[] { entityOrList };
        }

        public static T Get<T>(this IDbConnection connection, object id) where T : class
        {
            var key = Key(typeof(T));
            return connection.Query<T>("select * from " + Table(typeof(T)) + " where " + key.Name + " = @id", new { id }).FirstOrDefault();
        }

        public static IEnumerable<T> GetAll<T>(this IDbConnection connection) where T : class
        {
            return connection.Query<T>("select * from " + Table(typeof(T)));
        }

        public static T GetFirstOrDefault<T>(this IDbConnection connection) where T : class
        {
            return connection.Query<T>("select * from " + Table(typeof(T)) + " order by " + Key(typeof(T)).Name).FirstOrDefault();
        }

        public static T GetLastOrDefault<T>(this IDbConnection connection) where T : class
        {
            return connection.Query<T>("select * from " + Table(typeof(T)) + " order by " + Key(typeof(T)).Name + " desc").FirstOrDefault();
        }

        /// <summary>
        /// Inserts the entity, or each entity of a collection. A numeric key left at zero is left
        /// to the database to fill. Returns the number of rows inserted.
        /// </summary>
        public static long Insert<T>(this IDbConnection connection, T entityOrList) where T : class
        {
            long rows = 0;
            foreach (var item in Items(entityOrList))
            {
                var type = item.GetType();
                var key = Key(type);
                var columns = Columns(type).Where(p => p != key || !IsDefaultNumber(p.GetValue(item))).ToArray();
                var sql = "insert into " + Table(type) + " (" + string.Join(", ", columns.Select(p => p.Name)) + ") values ("
                          + string.Join(", ", columns.Select(p => "@" + p.Name)) + ")";
                rows += connection.Execute(sql, item);
            }
            return rows;
        }

        /// <summary>Updates the row of the entity's key, or of each entity of a collection.</summary>
        public static bool Update<T>(this IDbConnection connection, T entityOrList) where T : class
        {
            var rows = 0;
            foreach (var item in Items(entityOrList))
            {
                var type = item.GetType();
                var key = Key(type);
                var sql = "update " + Table(type) + " set " + string.Join(", ", Columns(type).Where(p => p != key).Select(p => p.Name + " = @" + p.Name))
                          + " where " + key.Name + " = @" + key.Name;
                rows += connection.Execute(sql, item);
            }
            return rows > 0;
        }

        /// <summary>Deletes the row of the entity's key, or of each entity of a collection.</summary>
        public static bool Delete<T>(this IDbConnection connection, T entityOrList) where T : class
        {
            var rows = 0;
            foreach (var item in Items(entityOrList))
            {
                var key = Key(item.GetType());
                rows += connection.Execute("delete from " + Table(item.GetType()) + " where " + key.Name + " = @" + key.Name, item);
            }
            return rows > 0;
        }

        private static bool IsDefaultNumber(object value)
        {
            return value is int i && i == 0 || value is long l && l == 0;
        }
    }
}
