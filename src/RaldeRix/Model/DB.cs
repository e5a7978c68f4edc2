/*
 * Data access over a native host: DB and LDB each own a DBWraper whose connection handle must be
 * set through SetConnection before queries. Exec, Rows and Row go to InternalCall methods that
 * return ExecResult, RowSet and Row. A RowSet keeps rows as object arrays sharing one
 * case-insensitive name-to-index map, and Row is a dictionary view over one array that grows when
 * a new name is set. DbException carries a numeric code and maps known codes to user messages. The
 * Config classes and Cache read and write settings through these calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

using CommonUtil;
using System.Diagnostics;

namespace RaldeRix.Model
{
	/// <summary>
	/// The code is kept in HResult, -1 when none is given, and Code reads it back.
	/// </summary>
	public class DbException : Exception
	{
		public DbException(String message, int code = -1)
			: base(message)
		{
			this.HResult = code;
		}
		public int Code { get { return this.HResult; } }
		/// <summary>
		/// Returns only the mapped message text, without the type and stack trace of the base
		/// ToString, and passes no duplicateMessage, so codes 15, 101 and 1451 use their defaults.
		/// </summary>
		public override string ToString()
		{
			return ToString(null);
		}
		/// <summary>
		/// A known code swaps in fixed text. Code 1644 and unknown codes keep Message. Codes 101
		/// and 1451 keep Message unless duplicateMessage is given, and 15 prefers duplicateMessage
		/// over its fixed text.
		/// </summary>
		public string ToString(string duplicateMessage)
		{
			string message = this.Message;
			switch (this.HResult)
			{
				case 3: message = "数据库设置错误"; break;
				case 4: message = "无效版本，请重新升级"; break;
				case 5: message = "重连错误过多"; break;
				case 6: message = "数据库已经连接"; break;
				case 7: message = "无效证书"; break;
				case 8: message = "证书过期"; break;
				case 10: message = "密码错误或帐号不存在"; break;
				case 11: message = "连接数达到上限"; break;
				case 12: message = "服务器异常"; break;
				case 21: message = "网络连接断开"; break;
				case 23: message = "网络错误"; break;
				case 27: message = "连接服务器失败：域名解析出错"; break;
				case 28: message = "无法连接到服务器"; break;
				case 29: message = "连接服务器超时"; break;
				case 30: message = "服务器拒绝连接"; break;
				case 24: message = "通信异常，无效数据包"; break;
				case 25: message = "内存不足"; break;
				case 15: message = String.IsNullOrEmpty(duplicateMessage) ? "卖家账号已经停用" : duplicateMessage; break;
				case 48: message = "操作已取消"; break;
				case 18: message = "操作超时"; break;
				case 1406: message = "输入数据太长"; break;
				case 1644: break;
				case 49: message = "当前任务正在执行中,请稍候..."; break;
				case 101:
				case 1451: // 删除时有外键约束
					if (!String.IsNullOrEmpty(duplicateMessage))
						message = duplicateMessage;
					break;
				case 1213: message = "操作失败,请重试！"; break;
				// This code is narrowed by how the original message starts; any other text under
				// it is kept as is.
				case 1366:
					{
						if (message.StartsWith("Incorrect integer value"))
						{
							message = "无效整数值";
						}
						else if (message.StartsWith("Incorrect string value"))
						{
							message = "无效字符";
						}
					}
					break;
				case 1265: message = "数据超出表示范围"; break;

			}
			return message;
		}
	}

	/// <summary>
	/// Filled from the two out values of the native exec call.
	/// </summary>
	public class ExecResult
	{
		public Int32 AffectedRows;
		public Int32 InsertId;
	}

	/// <summary>
	/// Walks the keys of the shared name map rather than the array, so positions past the array end
	/// yield null instead of throwing.
	/// </summary>
	public class RowEnumerator : IEnumerator<KeyValuePair<string, object>>
	{
		private Dictionary<string, int> fieldNameToIndex;
		private object[] row;
		private IEnumerator<string> enumerator;
		public RowEnumerator(Dictionary<string, int> fieldNameToIndex, object[] row)
		{
			this.fieldNameToIndex = fieldNameToIndex;
			this.row = row;
			this.enumerator = fieldNameToIndex.Keys.GetEnumerator();
		}
		public KeyValuePair<string, object> Current
		{
			get
			{
				var key = this.enumerator.Current;
				int idx = this.fieldNameToIndex[key];
				return new KeyValuePair<string, object>(key, idx < this.row.Length ? this.row[idx] : null);
			}
		}
		object IEnumerator.Current
		{
			get
			{
				var key = this.enumerator.Current;
				int idx = this.fieldNameToIndex[key];
				return new KeyValuePair<string, object>(key, idx < this.row.Length ? this.row[idx] : null);
			}
		}
		public bool MoveNext()
		{
			return this.enumerator.MoveNext();
		}
		public void Reset()
		{
			this.enumerator.Reset();
		}
		public void Dispose()
		{
			this.enumerator.Dispose();
		}
	}

	/// <summary>
	/// Debugger proxy for Row: Items copies the pairs out, and RootHidden shows them directly under
	/// the row.
	/// </summary>
	internal class RowDebugView
	{
		[DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
		public KeyValuePair<string, object>[] Items
		{
			get
			{
				var items = new KeyValuePair<string, object>[this.dict.Count];
				this.dict.CopyTo(items, 0);
				return items;
			}
		}
		public RowDebugView(IDictionary<string, object> dictionary)
		{
			if (dictionary == null)
				throw new ArgumentNullException("dictionary");
			this.dict = dictionary;
		}

		private IDictionary<string, object> dict;

	}
	[DebuggerTypeProxy(typeof(RowDebugView))]
	[DebuggerDisplay("DB.Row Count = {Count}")]
	public class Row : IDictionary<string, object>
	{
		private Dictionary<string, int> fieldNameToIndex;
		private object[] row;
		/// <summary>
		/// Names match ignoring case and are numbered by position, so fieldNames[i] reads row[i]; a
		/// repeated name, even in another case, makes Add throw.
		/// </summary>
		public Row(string[] fieldNames, object[] row)
		{
			this.fieldNameToIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			int i = 0;
			foreach (var name in fieldNames)
			{
				this.fieldNameToIndex.Add(name, i++);
			}
			this.row = row;
		}
		/// <summary>
		/// Shares the given map instead of copying it, so a name added through this row is seen by
		/// every holder of the map.
		/// </summary>
		public Row(Dictionary<string, int> fieldNameToIndex, object[] row)
		{
			this.fieldNameToIndex = fieldNameToIndex;
			this.row = row;
		}
		/// <summary>
		/// A row of a RowSet: a value set under a new name stays in the set (the grown array is
		/// put back in its place), and the set's other rows read that name as null.
		/// </summary>
		internal Row(Dictionary<string, int> fieldNameToIndex, List<object[]> values, int index)
			: this(fieldNameToIndex, values[index])
		{
			this.owner = values;
			this.ownerIndex = index;
		}
		/// <summary>
		/// Set only by the RowSet constructor, so the setter can put a grown array back into the
		/// set's list.
		/// </summary>
		private List<object[]> owner;
		private int ownerIndex;
		public ICollection<string> Keys
		{
			get { return this.fieldNameToIndex.Keys; }
		}


		/// <summary>
		/// Returns the array itself, which after growth can hold more slots than Count, the extra
		/// ones null.
		/// </summary>
		public ICollection<object> Values
		{
			get { return this.row; }
		}

		/// <summary>
		/// An unknown name throws KeyNotFoundException from the map; a known name whose index is
		/// past the array end reads null.
		/// </summary>
		public object this[string key]
		{
			get
			{
				int idx = this.fieldNameToIndex[key];
				return idx < this.row.Length ? this.row[idx] : null;
			}

			// A new name takes the next index, Count. If that index is past the end, the array
			// grows by enough to hold it, rounded up to a multiple of 8: length 5 with index 5
			// gives extLen 1, raised to 8, new length 13.
			set
			{
				int idx;
				if (this.fieldNameToIndex.ContainsKey(key))
				{
					idx = this.fieldNameToIndex[key];
				}
				else
				{
					idx = this.fieldNameToIndex.Count;
					this.fieldNameToIndex[key] = idx;
				}
				if (idx >= this.row.Length)
				{
					var extLen = idx - this.row.Length + 1;
					if ((extLen & 0x7) != 0)
					{
						extLen += 8 - (extLen & 0x7);
					}
					Array.Resize(ref this.row, this.row.Length + extLen);
					// Array.Resize makes a new array, so without this write-back the RowSet would
					// keep the old one and lose the value.
					if (this.owner != null)
						this.owner[this.ownerIndex] = this.row;
				}
				this.row[idx] = value;
			}
		}


		void IDictionary<string, object>.Add(string key, object value)
		{
			throw new NotSupportedException();
		}

		public bool ContainsKey(string key)
		{
			return this.fieldNameToIndex.ContainsKey(key);
		}

		bool IDictionary<string, object>.Remove(string key)
		{
			throw new NotSupportedException();
		}

		public bool TryGetValue(string key, out object value)
		{
			if (this.fieldNameToIndex.ContainsKey(key))
			{
				int idx = this.fieldNameToIndex[key];
				value = idx < this.row.Length ? this.row[idx] : null;
				return true;
			}
			value = null;
			return false;
		}


		public int Count
		{
			get
			{
				return this.fieldNameToIndex.Count;
			}
		}

		bool ICollection<KeyValuePair<string, object>>.IsReadOnly
		{
			get { return true; }
		}

		void ICollection<KeyValuePair<string, object>>.Add(KeyValuePair<string, object> item)
		{
			throw new NotSupportedException();
		}

		void ICollection<KeyValuePair<string, object>>.Clear()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Values are compared with == on object, which for boxed values is reference equality.
		/// </summary>
		bool ICollection<KeyValuePair<string, object>>.Contains(KeyValuePair<string, object> item)
		{
			object val;
			if (TryGetValue(item.Key, out val))
			{
				return val == item.Value;
			}
			return false;
		}

		/// <summary>
		/// Writes Count pairs from arrayIndex on, in map order; the caller's array must have room.
		/// </summary>
		public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
		{
			var keys = this.fieldNameToIndex.Keys;
			int i = 0;
			foreach (var key in keys)
			{
				int idx = this.fieldNameToIndex[key];
				array[i + arrayIndex] = new KeyValuePair<string, object>(key, idx < this.row.Length ? this.row[idx] : null);
				i++;
			}
		}

		bool ICollection<KeyValuePair<string, object>>.Remove(KeyValuePair<string, object> item)
		{
			throw new NotSupportedException();
		}

		public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
		{
			return new RowEnumerator(this.fieldNameToIndex, this.row);
		}
		IEnumerator IEnumerable.GetEnumerator()
		{
			return new RowEnumerator(this.fieldNameToIndex, this.row);
		}


        /// <summary>
        /// The new Dictionary uses the default comparer, so unlike the row its keys are
        /// case-sensitive.
        /// </summary>
        public Dictionary<string, object> ToDictionary()
        {
            var dict = new Dictionary<string, object>();
            foreach (var item in this)
            {
                dict[item.Key] = item.Value;
            }
            return dict;
        }
	}
	/// <summary>
	/// Current builds a fresh Row tied to the list on each read, so writes through it land in the
	/// set.
	/// </summary>
	public class RowSetEnumerator : IEnumerator<Row>
	{
		private Dictionary<string, int> fieldNameToIndex;
		private List<object[]> values;
		private int position = -1;
		public RowSetEnumerator(Dictionary<string, int> fieldNameToIndex, List<object[]> values)
		{
			this.fieldNameToIndex = fieldNameToIndex;
			this.values = values;
		}
		public Row Current
		{
			get
			{
				return new Row(this.fieldNameToIndex, this.values, this.position);
			}
		}
		object IEnumerator.Current
		{
			get
			{
				return new Row(this.fieldNameToIndex, this.values, this.position);
			}
		}
		public bool MoveNext()
		{
			this.position++;
			if (this.position >= this.values.Count)
				return false;
			return true;
		}
		public void Reset()
		{
			this.position = -1;
		}
		public void Dispose()
		{
		}
	}
	/// <summary>
	/// Read-only list of rows: the mutating IList members throw, and every row shares one name map,
	/// so a name set on one row exists for all.
	/// </summary>
	public class RowSet : IList<Row>
	{
		/// <summary>
		/// Total passed in at construction, which can differ from Count, the rows held here.
		/// </summary>
		private int foundRows;
		private object[] lastRow;
		private Dictionary<string, int> fieldNameToIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		private List<object[]> values = new List<object[]>();
		public RowSet(int foundRows, string[] fieldNames)
		{
			int i = 0;
			foreach (var name in fieldNames)
			{
				this.fieldNameToIndex.Add(name, i++);
			}
			this.foundRows = foundRows;
		}
		public int FoundRows
		{
			get { return this.foundRows; }
		}

		/// <summary>
		/// Index 0 starts a new array sized to the field count and appends it; later indexes write
		/// into that last array, so a row's fields must arrive in order starting from 0.
		/// </summary>
		private void Add(int index, object val)
		{
			if (index == 0)
			{
				this.lastRow = new object[this.fieldNameToIndex.Count];
				this.values.Add(this.lastRow);
			}
			this.lastRow[index] = val;
		}


		/// <summary>
		/// Each read wraps values[index] in a new Row; an index out of range throws from the list.
		/// </summary>
		public Row this[int index]
		{
			get
			{
				return new Row(this.fieldNameToIndex, this.values, index);
			}

			set
			{
				throw new NotSupportedException();
			}
		}
		/// <summary>
		/// Throws when the set is empty.
		/// </summary>
		public Row CurrentRow
		{
			get
			{
				return this[0];
			}
		}
		public List<Row> ToList()
		{
			var rows = new List<Row>();
			foreach (var r in this)
			{
				rows.Add(r);
			}
			return rows;
		}
		int IList<Row>.IndexOf(Row row)
		{
			throw new NotSupportedException();
		}

		void IList<Row>.Insert(int index, Row item)
		{
			throw new NotSupportedException();
		}

		void IList<Row>.RemoveAt(int index)
		{
			throw new NotSupportedException();
		}

		public int Count
		{
			get { return this.values.Count; }
		}

		bool ICollection<Row>.IsReadOnly
		{
			get { return true; }
		}

		void ICollection<Row>.Add(Row item)
		{
			throw new NotSupportedException();
		}

		void ICollection<Row>.Clear()
		{
			throw new NotSupportedException();
		}

		bool ICollection<Row>.Contains(Row item)
		{
			throw new NotSupportedException();
		}

		void ICollection<Row>.CopyTo(Row[] array, int arrayIndex)
		{
			throw new NotSupportedException();
		}

		bool ICollection<Row>.Remove(Row item)
		{
			throw new NotSupportedException();
		}

		public IEnumerator<Row> GetEnumerator()
		{
			return new RowSetEnumerator(this.fieldNameToIndex, this.values);
		}
		IEnumerator IEnumerable.GetEnumerator()
		{
			return new RowSetEnumerator(this.fieldNameToIndex, this.values);
		}
	}
	/// <summary>
	/// Holds a native handle from the extern constructor. Dispose and the finalizer both release it
	/// through Destroy, and zeroing the field makes a second release do nothing; Dispose also skips
	/// the finalizer.
	/// </summary>
	public class DbProtect : IDisposable
	{
		private IntPtr protect; // 数据库连接保护器
		[MethodImpl(MethodImplOptions.InternalCall)]
        public extern DbProtect(bool enableMsgPump, Int32 limitSeconds);
		[MethodImpl(MethodImplOptions.InternalCall)]
		static extern void Destroy(IntPtr protect);
		~DbProtect()
		{
			Dispose(false);
		}
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		public virtual void Dispose(bool disposing)
		{
			if (protect != IntPtr.Zero)
			{
				Destroy(protect);
				protect = IntPtr.Zero;
			}
		}
	}
	public class RowSetParams
	{
		public bool FoundRows;
		public Int32 PageSize;
		public Int32 PageNo;
	}

	public class DBWraper
	{
		private IntPtr connection;


		[MethodImpl(MethodImplOptions.InternalCall)]
		extern static void InternalBindParam(IntPtr st, IntPtr uses, object val, string name);
		[MethodImpl(MethodImplOptions.InternalCall)]
		extern static void InternalExec(IntPtr connection, string sql, object[] ps, out Int32 affectedRows, out Int32 insertId);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern RowSet Rows(RowSetParams rsp, string sql, params object[] ps);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern Row Row(string sql, params object[] ps);
        public void SetConnection(IntPtr connection)
		{
			this.connection = connection;
		}
		/// <summary>
		/// Binds by type, each case recursively: Int32, string and long pass as they are, bool as 1
		/// or 0, decimal as its ToString text. A dictionary binds each entry under its key, and
		/// other objects bind their public instance properties declared on their own type under
		/// their names. Example: new { id = 3, flag = true } binds id as 3 and flag as 1.
		/// </summary>
		static void BindParam(IntPtr st, IntPtr uses, object val, string name = null)
		{
			if (val is Int32 || val is string || val is long)
			{
				InternalBindParam(st, uses, val, name);
			}
			else if (val is Boolean)
			{
				InternalBindParam(st, uses, ((bool)val) ? 1 : 0, name);
			}
			else if (val is decimal)
			{
				InternalBindParam(st, uses, val.ToString(), name);
			}
			else if (val is Dictionary<string, object>)
			{
				var dict = (Dictionary<string, object>)val;
				foreach (var key in dict.Keys)
				{
					BindParam(st, uses, dict[key], key);
				}
			}
			else if (val != null)
			{
				Type type = val.GetType();
				var ps = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
				foreach (var i in ps)
				{
					BindParam(st, uses, i.GetValue(val), i.Name);
				}
			}
			else if (val == null)
			{
				// Null binds as null under the given name.
				InternalBindParam(st, uses, val, name);
			}
			else
				throw new DbException("unknown parameter type");
		}

		static void BindParams(IntPtr st, IntPtr uses, object[] ps)
		{
			foreach (var i in ps)
			{
				BindParam(st, uses, i);				
			}
		}

		/// <summary>
		/// The parameters go straight to the native call, and its two out values become the result.
		/// </summary>
		public ExecResult Exec(string sql, params object[] ps)
		{
			int affectedRows, insertId;
			InternalExec(this.connection, sql, (object[])ps, out affectedRows, out insertId);
			return new ExecResult
			{
				AffectedRows = affectedRows,
				InsertId = insertId
			};
		}
		/// <summary>
		/// Same as Rows with null paging options.
		/// </summary>
		public RowSet Rows(string sql, params object[] ps)
		{
			return Rows(null, sql, ps);
		}
	}
	public static class DB
	{
		/// <summary>
		/// One wrapper for the process; SetConnection must run before any query.
		/// </summary>
		static DBWraper db = new DBWraper();
		public static Config Cfg = new Config();
		public class Config
		{
			/// <summary>
			/// Null when the setting has no row; a value that isn't a string makes the cast throw.
			/// </summary>
			public string Get(string key)
			{
				var val = DB.Row("sys_setting_get", key);
				if (val == null)
					return null;
				return (string)val["value"];
			}
			public string Get(string key, string def)
			{
				object val = Get(key);
				if (val == null)
					return def;
				return val.ToString();
			}
			public Int32 Get(string key, Int32 def)
			{
				// Int32.Parse throws on text that isn't an integer, empty text included.
				string str = Get(key);
				if (str == null)
					return def;
				return Int32.Parse(str);
			}
			public Boolean Get(string key, Boolean def)
			{
				// Empty or missing gives def. Only exact lowercase true and false are read as
				// words, and anything else must parse as an integer, nonzero meaning true: "2" is
				// true, "0" false.
				string str = Get(key);
				if (String.IsNullOrEmpty(str))
					return def;
				if (str == "true")
					return true;
				if (str == "false")
					return false;
				var val = Int32.Parse(str);
				return val != 0;
			}
			/// <summary>
			/// A setting as it stands for a warehouse and an owner; def when it has no row.
			/// </summary>
			public Boolean Get(string key, int warehouseId, int ownerId, Boolean def)
			{
				// Warehouse and owner go as extra parameters to the same query, and a null value
				// also gives def.
				var val = DB.Row("sys_setting_get", key, warehouseId, ownerId);
				if (val == null || val["value"] == null)
					return def;
				return val["value"].ToBool();
			}
			public string Get(string key, int warehouseId, int ownerId, string def)
			{
				var val = DB.Row("sys_setting_get", key, warehouseId, ownerId);
				if (val == null || val["value"] == null)
					return def;
				return val["value"].ToString();
			}
			public void Set(string key, Object val)
			{
				DB.Exec("sys_setting_set", key, val, "system");
			}
			/// <summary>
			/// Reading gives the string form or null; writing stores through Set.
			/// </summary>
			public Object this[string key]
			{
				get { return Get(key); }
				set { Set(key, value); }
			}
		}
		public static void SetConnection(IntPtr connection)
		{
			db.SetConnection(connection);
		}
		public static ExecResult Exec(string sql, params object[] ps)
		{
			return db.Exec(sql, ps);
		}
		public static RowSet Rows(string sql, params object[] ps)
		{
			return db.Rows(sql, ps);
		}
		public static RowSet Rows(RowSetParams rsp, string sql, params object[] ps)
		{
			return db.Rows(rsp, sql, ps);
		}

		public static Row Row(string sql, params object[] ps)
		{
			return db.Row(sql, ps);
		}

		/// <summary>
		/// More than 20 ids are sent to sys_import_tmp as a JSON array and an empty string is
		/// returned. Otherwise the ids are joined by commas, [3, 7] giving "3,7", and an empty list
		/// gives a single space.
		/// </summary>
		public static String ImportArray(List<long> ids)
		{
			if (ids.Count > 20)
			{
                DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(ids));

				return string.Empty;
			}

			string tmp = string.Join(",", ids);
			if (String.IsNullOrEmpty(tmp))
				return " ";

			return tmp;
		}

		public static DbProtect Protect(bool enableMsgPump, int limitSeconds)
		{
			return new DbProtect(enableMsgPump, limitSeconds);
		}

	}
	/// <summary>
	/// Same shape as DB but with its own wrapper and connection, using plain SQL with ?
	/// placeholders on a config table.
	/// </summary>
	public static class LDB
	{
		static DBWraper db = new DBWraper();
		public static Config Cfg = new Config();
		public class Config
		{
			public string Get(string key)
			{
				var val = LDB.Row("select value from config where key=?", key);
				if (val == null)
					return null;
				return (string)val["value"];
			}
			public string Get(string key, string def)
			{
				object val = Get(key);
				if (val == null)
					return def;
				return val.ToString();
			}
			public Int32 Get(string key, Int32 def)
			{
				string str = Get(key);
				if (str == null)
					return def;
				return Int32.Parse(str);
			}
			public Boolean Get(string key, Boolean def)
			{
				// Unlike DB's reader, only a missing value gives def, so empty text reaches
				// Int32.Parse and throws FormatException.
				string str = Get(key);
				if (str == null)
					return def;
				if (str == "true")
					return true;
				if (str == "false")
					return false;
				var val = Int32.Parse(str);
				return val != 0;
			}
			/// <summary>
			/// Typed read of a local setting: def when the key is missing.
			/// </summary>
			public T Get<T>(string key, T def)
			{
				string str = Get(key);
				if (str == null)
					return def;
				// bool goes through ToBool; other types go through Convert.ChangeType, which
				// throws when the text doesn't convert: Get("n", 0) on "15" gives 15.
				if (typeof(T) == typeof(bool))
					return (T)(object)str.ToBool();
				return (T)Convert.ChangeType(str, typeof(T));
			}
			public void Set(string key, Object val)
			{
				// Key and value fill the two placeholders of an insert or replace.
				LDB.Exec("insert or replace into config(key, value) values(?, ?)", key, val);
			}
			public Object this[string key]
			{
				get { return Get(key); }
				set { Set(key, value); }
			}
		}
		public static void SetConnection(IntPtr connection)
		{
			db.SetConnection(connection);
		}
		public static ExecResult Exec(string sql, params object[] ps)
		{
			return db.Exec(sql, ps);
		}
		public static RowSet Rows(string sql, params object[] ps)
		{
			return db.Rows(sql, ps);
		}
		public static RowSet Rows(RowSetParams rsp, string sql, params object[] ps)
		{
			return db.Rows(rsp, sql, ps);
		}

		public static Row Row(string sql, params object[] ps)
		{
			return db.Row(sql, ps);
		}
	}
	/// <summary>
	/// Settings come from a host-side store through InternalCall methods, and GetCfg's refresh flag
	/// is passed straight through.
	/// </summary>
	public class Cache
	{
		public static readonly CfgReader Config = new CfgReader();
		/// <summary>
		/// Typed reads of the cached settings: Cache.Config.Get("name", false).
		/// </summary>
		public class CfgReader
		{
			public T Get<T>(string name, T def = default(T), bool refresh = false)
			{
				// A null default makes a missing setting come back as null, so def is returned for
				// it.
				string val = GetCfg(name, null, refresh);
				if (val == null)
					return def;
				if (typeof(T) == typeof(bool))
					return (T)(object)val.ToBool();
				return (T)Convert.ChangeType(val, typeof(T));
			}

			/// <summary>
			/// Puts a setting that was just saved into the host's settings cache, so later reads see it.
			/// </summary>
			public void Set(string name, object value)
			{
				// Null stays null; other values are stored as Convert.ToString text, so true is
				// stored as "True".
				SetCfg(name, value == null ? null : Convert.ToString(value));
			}

			/// <summary>
			/// A setting kept per warehouse and owner, def when it has none.
			/// </summary>
			public T Get<T>(string name, T def, int warehouseId, int ownerId)
			{
				// Reads the database on each call rather than the cache.
				var row = DB.Row("sys_setting_get", name, warehouseId, ownerId);
				if (row == null || row["value"] == null)
					return def;
				if (typeof(T) == typeof(bool))
					return (T)(object)row["value"].ToBool();
				return (T)Convert.ChangeType(row["value"], typeof(T));
			}
		}
		[MethodImpl(MethodImplOptions.InternalCall)]
		public extern static void SetCfg(string name, string value);
		[MethodImpl(MethodImplOptions.InternalCall)]
		public extern static string GetItem(string sql, Int32 key, string def = null);
		[MethodImpl(MethodImplOptions.InternalCall)]
		public extern static string GetCfg(string name, string def = null, bool refresh = false);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void RemoveSQL(string sql);
        /// <summary>
        /// Whether the signed-in user holds the right of that name.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static bool CheckRight(string right);
        public static Int32 GetCfg(string name, Int32 def, bool refresh = false)
		{
			string val = GetCfg(name, null, refresh);
			if (val == null)
				return def;
			// Convert.ToInt32 throws on text that isn't numeric.
			return Convert.ToInt32(val);
		}
		public static Boolean GetCfg(string name, bool def, bool refresh = false)
		{
			string val = GetCfg(name, null, refresh);
            if (val == null)
            {
                return def;
            }
			return val.ToBool();
		}
	}
}
