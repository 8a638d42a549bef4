// Stand-in for the platform's keyed collections and their loaders: runs the query through the
// SQL Server stand-in and builds one element per row.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using ValteMex.Orion.Common;

namespace ValteMex.Orion.Core.Common.Models
{
    /// <summary>
    /// Elements in query order, each reachable by its key.
    /// </summary>
    public abstract class Collection<TKey, T> : IEnumerable<T>
    {
        public delegate T CreateElement(IDataReader reader);

        public delegate T CreateElementWithParams<TParam>(IDataReader reader, params TParam[] parameters);

        private readonly List<T> items = new List<T>();
        private readonly Dictionary<TKey, T> byKey = new Dictionary<TKey, T>();

        public int Count
        {
            get { return items.Count; }
        }

        /// <summary>
        /// The key under which an element is stored when a query fills the collection.
        /// </summary>
        protected abstract TKey GetKey(T item);

        /// <summary>
        /// Adds the item; a key that is already there throws ArgumentException.
        /// </summary>
        public void Add(TKey key, T item)
        {
            byKey.Add(key, item);
            items.Add(item);
        }

        public bool TryGetValue(TKey key, out T item)
        {
            return byKey.TryGetValue(key, out item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public static TCollection FillCollection<TCollection>(CreateElement createElement, string sql, params SqlParameter[] parameters)
            where TCollection : Collection<TKey, T>, new()
        {
            return Fill<TCollection>(reader => createElement(reader), sql, parameters, int.MaxValue);
        }

        public static T GetCollectionItem<TCollection>(CreateElement createElement, string sql, params SqlParameter[] parameters)
            where TCollection : Collection<TKey, T>, new()
        {
            return First(Fill<TCollection>(reader => createElement(reader), sql, parameters, 1));
        }

        public static T GetCollectionItem<TCollection, TParam>(CreateElementWithParams<TParam> createElement, string sql, SqlParameter[] parameters, params TParam[] elementParameters)
            where TCollection : Collection<TKey, T>, new()
        {
            return First(Fill<TCollection>(reader => createElement(reader, elementParameters), sql, parameters, 1));
        }

        private static T First(Collection<TKey, T> collection)
        {
            return collection.items.Count == 0 ? default(T) : collection.items[0];
        }

        private static TCollection Fill<TCollection>(Func<IDataReader, T> create, string sql, SqlParameter[] parameters, int max)
            where TCollection : Collection<TKey, T>, new()
        {
            var result = new TCollection();
            using (SqlCommand cmd = SqlHelper.GetTextCommand(sql))
            {
                if (parameters != null)
                    cmd.Parameters.AddRange(parameters);
                using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
                {
                    while (result.items.Count < max && reader.Read())
                    {
                        // Every row is listed; a key's first row is the one found by the key.
                        T item = create(reader);
                        TKey key = result.GetKey(item);
                        if (!result.byKey.ContainsKey(key))
                            result.byKey.Add(key, item);
                        result.items.Add(item);
                    }
                }
                cmd.Parameters.Clear();
            }
            return result;
        }
    }
}

namespace ValteMex.Orion.Core.Common
{
    /// <summary>
    /// Prepares a model for writing: its null strings become empty.
    /// </summary>
    public class DALHelper<T> where T : class
    {
        public T Initialize(T item)
        {
            foreach (var property in typeof(T).GetProperties())
            {
                if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length > 0)
                    continue;
                if (property.PropertyType == typeof(string) && property.GetValue(item) == null)
                    property.SetValue(item, string.Empty);
            }
            return item;
        }
    }
}
