// Stand-in for the SQL Server database, which can't be had here: an in-process store holding one
// list per entity type, loaded from the JSON data file ({ "Merchant": [ ... ], "Terminal": [ ... ] }),
// with ids given on save.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public static class Store
    {
        private static readonly object sync = new object();
        private static Dictionary<string, JArray> raw = new Dictionary<string, JArray>();
        private static readonly Dictionary<Type, IList> tables = new Dictionary<Type, IList>();

        public static void Load(string path)
        {
            Load(JObject.Parse(File.ReadAllText(path)));
        }

        public static void Load(JObject data)
        {
            lock (sync)
            {
                raw = data.Properties().ToDictionary(p => p.Name, p => (JArray)p.Value);
                tables.Clear();
            }
        }

        public static List<T> Table<T>()
        {
            lock (sync)
            {
                if (!tables.TryGetValue(typeof(T), out IList table))
                {
                    table = raw.TryGetValue(typeof(T).Name, out JArray rows) ? rows.ToObject<List<T>>() : new List<T>();
                    tables[typeof(T)] = table;
                }
                return (List<T>)table;
            }
        }

        /// <summary>A copy of the row, as a database read gives one.</summary>
        public static T Copy<T>(T row)
        {
            return row == null ? row : JObject.FromObject(row).ToObject<T>();
        }

        /// <summary>Adds the row, or puts it in place of the row with its key; a key of 0 or less gets the next id.
        /// The key is the property named <paramref name="key"/>, else "Id"/"ID", else TypeName + "Id".
        /// The table becomes a new list, so that a concurrent reader of the old one isn't disturbed.</summary>
        public static long Save<T>(T row, string key = null)
        {
            lock (sync)
            {
                var table = new List<T>(Table<T>());
                tables[typeof(T)] = table;
                var property = typeof(T).GetProperty(key ?? "Id") ?? typeof(T).GetProperty("ID") ?? typeof(T).GetProperty(typeof(T).Name + "Id");
                long id = Convert.ToInt64(property.GetValue(row) ?? 0L);
                if (id <= 0)
                {
                    id = table.Select(r => Convert.ToInt64(property.GetValue(r) ?? 0L)).DefaultIfEmpty(0L).Max() + 1;
                    var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    property.SetValue(row, Convert.ChangeType(id, type));
                }
                int index = table.FindIndex(r => Convert.ToInt64(property.GetValue(r) ?? 0L) == id);
                if (index < 0)
                {
                    table.Add(row);
                }
                else
                {
                    table[index] = row;
                }
                return id;
            }
        }
    }
}
