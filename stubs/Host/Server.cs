// Part of the stand-in host: the WMS server is not rebuilt. Every DB call is printed as a SERVER
// line and answered from what a `reply` command gave for that command (once), else with nothing.
// LDB calls go to a real SQLite file made from db/local.sql and the area codes of db/area.sql.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RaldeRix.Model;

namespace Host
{
    public static class Server
    {
        public const int Remote = 1, Local = 2;
        static readonly Dictionary<string, Queue<JToken>> replies = new Dictionary<string, Queue<JToken>>();
        static readonly MethodInfo addValue = typeof(RowSet).GetMethod("Add", BindingFlags.NonPublic | BindingFlags.Instance);
        static SqliteConnection local;

        /// <summary>
        /// Drops the replies that no call took (a test starts from a server with none waiting).
        /// </summary>
        public static void Forget()
        {
            replies.Clear();
        }

        public static void Reply(string command, string json)
        {
            if (!replies.ContainsKey(command))
                replies[command] = new Queue<JToken>();
            replies[command].Enqueue(JToken.Parse(json));
        }

        public static void OpenLocal(string file, params string[] sqlFiles)
        {
            local = new SqliteConnection("Data Source=" + file);
            local.Open();
            foreach (var sqlFile in sqlFiles)
                Execute(File.ReadAllText(sqlFile), new object[0]);
        }

        /// <summary>
        /// The reply for a call: null (no reply given), an object (one row) or an array of rows.
        /// An error reply raises the project's DbException.
        /// </summary>
        static JToken Call(string command, object[] ps)
        {
            Shell.Print("SERVER " + command + " " + JsonConvert.SerializeObject(ps ?? new object[0]));
            Queue<JToken> q;
            if (!replies.TryGetValue(command, out q) || q.Count == 0)
                return null;
            // A reply addressed to a call ({"$args": [leading args], ...}) answers only a call
            // with those arguments (a setting by its name), once, or every time with "$keep": true.
            var reply = q.FirstOrDefault(r => Matches(r, ps));
            if (reply == null)
                return null;
            if (!(reply is JObject && (bool?)reply["$keep"] == true))
            {
                var rest = q.Where(r => !ReferenceEquals(r, reply)).ToList();
                q.Clear();
                foreach (var r in rest)
                    q.Enqueue(r);
            }
            if (reply is JObject && (reply["$args"] != null || reply["$keep"] != null))
            {
                reply = reply.DeepClone();
                ((JObject)reply).Remove("$args");
                ((JObject)reply).Remove("$keep");
            }
            // An error reply carries a numeric code; a row may have an "error" text column.
            if (reply is JObject && reply["error"] != null && reply["error"].Type == JTokenType.Integer)
                throw new DbException((string)reply["message"] ?? "", (int)reply["error"]);
            return reply;
        }

        static bool Matches(JToken reply, object[] ps)
        {
            var args = reply is JObject ? reply["$args"] as JArray : null;
            if (args == null)
                return true;
            ps = ps ?? new object[0];
            return args.Count <= ps.Length && args.Select((a, i) => JToken.FromObject(ps[i] ?? "").ToString() == a.ToString()).All(b => b);
        }

        /// <summary>
        /// Whether a reply waits for the command (a cached list is then read anew).
        /// </summary>
        public static bool HasReply(string command)
        {
            Queue<JToken> q;
            return replies.TryGetValue(command, out q) && q.Count > 0;
        }

        static List<JObject> RowsOf(JToken reply)
        {
            if (reply is JArray)
                return reply.OfType<JObject>().ToList();
            if (reply is JObject)
                return new List<JObject> { (JObject)reply };
            return new List<JObject>();
        }

        static object Plain(JToken v)
        {
            switch (v.Type)
            {
                case JTokenType.Integer:
                    var l = (long)v;
                    return l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l;
                case JTokenType.Float: return (decimal)v;
                case JTokenType.Null: return null;
                case JTokenType.Object:
                    // {"$long": N}: a BIGINT column, which the server gives as long however small.
                    if (((JObject)v).Count == 1 && v["$long"] != null)
                        return (long)v["$long"];
                    return CommonUtil.JSON.Decode(v.ToString());
                case JTokenType.Array: return CommonUtil.JSON.Decode(v.ToString());
                default: return ((JValue)v).Value;
            }
        }

        /// <summary>
        /// The rows of the last server answer, as they came (for the behaviors that keep them).
        /// </summary>
        public static List<Dictionary<string, object>> LastRows = new List<Dictionary<string, object>>();

        public static RowSet Rows(int connection, RowSetParams rsp, string sql, object[] ps)
        {
            if (connection == Local)
                return Query(sql, ps);
            var rows = RowsOf(Call(sql, ps));
            LastRows = rows.Select(r => r.Properties().ToDictionary(p => p.Name, p => Plain(p.Value))).ToList();
            var names = rows.SelectMany(r => r.Properties().Select(p => p.Name)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            return Fill(rows.Count, names, rows.Select(r => names.Select(n => r[n] == null ? null : Plain(r[n])).ToArray()));
        }

        public static Row Row(int connection, string sql, object[] ps)
        {
            var rs = Rows(connection, null, sql, ps);
            return rs.Count == 0 ? null : rs[0];
        }

        public static void Exec(int connection, string sql, object[] ps, out int affectedRows, out int insertId)
        {
            affectedRows = insertId = 0;
            if (connection == Local)
            {
                affectedRows = Execute(sql, ps);
                return;
            }
            var reply = Call(sql, ps) as JObject;
            if (reply != null)
            {
                affectedRows = (int?)reply["affected_rows"] ?? 0;
                insertId = (int?)reply["insert_id"] ?? 0;
            }
        }

        static RowSet Fill(int found, string[] names, IEnumerable<object[]> values)
        {
            var rs = new RowSet(found, names);
            foreach (var row in values)
                for (int i = 0; i < row.Length; i++)
                    addValue.Invoke(rs, new[] { i, row[i] });
            return rs;
        }

        static SqliteCommand Command(string sql, object[] ps)
        {
            var cmd = new SqliteCommand(sql, local);
            // Named placeholders (":city_id") take the arguments in the order they first appear.
            var names = System.Text.RegularExpressions.Regex.Matches(sql, @"(?<![:\w])[:@$][A-Za-z_]\w*").Cast<System.Text.RegularExpressions.Match>()
                .Select(m => m.Value).Distinct().ToList();
            int i = 0;
            foreach (var p in ps ?? new object[0])
            {
                var parameter = new SqliteParameter { Value = p ?? DBNull.Value };
                if (i < names.Count)
                    parameter.ParameterName = names[i];
                i++;
                cmd.Parameters.Add(parameter);
            }
            return cmd;
        }

        static int Execute(string sql, object[] ps)
        {
            using (var cmd = Command(sql, ps))
                return cmd.ExecuteNonQuery();
        }

        static RowSet Query(string sql, object[] ps)
        {
            using (var cmd = Command(sql, ps))
            using (var r = cmd.ExecuteReader())
            {
                var names = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToArray();
                var values = new List<object[]>();
                while (r.Read())
                    values.Add(Enumerable.Range(0, r.FieldCount).Select(i => r.IsDBNull(i) ? null : Narrow(r.GetValue(i))).ToArray());
                return Fill(values.Count, names, values);
            }
        }

        // SQLite gives whole numbers as long; the project reads them as int.
        static object Narrow(object v)
        {
            return v is long && (long)v >= int.MinValue && (long)v <= int.MaxValue ? (object)(int)(long)v : v;
        }
    }
}
