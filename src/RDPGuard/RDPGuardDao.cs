/*
 * Stores failed-logon hits, active IP blocks and log entries in a SQLite file, and derives the
 * block list from the hits. The constructor resolves a relative filename against the calling
 * assembly's folder, opens one connection and creates the three tables if they are absent. Public
 * methods first call CheckConnection, then build SQL from the table and field-name arrays. All
 * statements funnel through ExecuteNonQuery or ExecuteReader on that shared connection. Timestamps
 * are stored as DateTime.Ticks integers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SQLite;
using System.Data;

namespace TorriTra.RDPGuard
{
	public class RDPGuardDao : IDisposable
	{
		private const string TABLENAME_RDPGuardBlock = "RDPGuardBlock";
		/// <summary>
		/// Other code indexes these names by position ([0] is the timestamp, [1] the IP), so the
		/// order matters. It must also line up element by element with TYPES_RDPGuardBlock.
		/// </summary>
		private static readonly string[] FIELDS_RDPGuardBlock = new string[] {
                                                                         	"TimeStamp",
                                                                         	"IpAddress"
                                                                         };
		private static readonly string[] TYPES_RDPGuardBlock = new string[] {
                                                                    	"INTEGER",
                                                                    	"TEXT"
                                                                    };
		private const string TABLENAME_RDPGuardHit = "RDPGuardHit";
		/// <summary>
		/// Index 2 (RemoteIp) is the column that CalculateBlockedIPs groups and counts by.
		/// </summary>
		private static readonly string[] FIELDS_RDPGuardHit = new string[] {
                                                                       	"TimeStamp",
                                                                       	"LogonAccount",
                                                                       	"RemoteIp"
                                                                       };
		private static readonly string[] TYPES_RDPGuardHit = new string[] {
                                                                  	"INTEGER",
                                                                  	"TEXT",
                                                                  	"TEXT"
                                                                  };
		private const string TABLENAME_RDPGuardLog = "RDPGuardLog";
		private static readonly string[] FIELDS_RDPGuardLog = new string[] {
                                                                       	"TimeStamp",
                                                                       	"Category",
                                                                       	"Title",
                                                                       	"Message"
                                                                       };
		private static readonly string[] TYPES_RDPGuardLog = new string[] {
                                                                  	"INTEGER",
                                                                  	"INTEGER",
                                                                  	"TEXT",
                                                                  	"TEXT"
                                                                  };
		/// <summary>
		/// This is the one connection every command uses. It is set to null by Dispose, which
		/// CheckConnection then reports as ObjectDisposedException.
		/// </summary>
		private SQLiteConnection _conn;

		public RDPGuardDao(String filename)
		{
			// A name counts as absolute only when characters 1–2 are ":\", as in
			// "C:\data\guard.db"; a name like "guard.db" gets the assembly folder prepended. Names
			// shorter than three characters make Substring throw ArgumentOutOfRangeException.
			if (!filename.Substring(1, 2).Equals(@":\"))
			{
				// CodeBase is a file URI, so it is converted to a local path before the directory
				// is taken. GetCallingAssembly returns the assembly whose code called this
				// constructor.
				string path = System.IO.Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetCallingAssembly().CodeBase).LocalPath);
				filename = System.IO.Path.Combine(path, filename);
			}
			string constr = string.Format("Data Source={0};Version=3;", filename);
			_conn = new SQLiteConnection(constr);
			_conn.Open();

			// CREATE TABLE IF NOT EXISTS makes this repeatable on every construction.
			CheckAndCreateTables();
		}

		/// <summary>
		/// This is private because block rows are written only by CalculateBlockedIPs.
		/// </summary>
		private void Insert(RDPGuardBlock value)
		{
			CheckConnection();

			ExecuteInsert<RDPGuardBlock>(TABLENAME_RDPGuardBlock, FIELDS_RDPGuardBlock, RDPGuardBlockToParameters, value);
		}

		public void Insert(RDPGuardHit value)
		{
			CheckConnection();

			ExecuteInsert<RDPGuardHit>(TABLENAME_RDPGuardHit, FIELDS_RDPGuardHit, RDPGuardHitToParameters, value);
		}

		public void Insert(RDPGuardLog value)
		{
			CheckConnection();

			ExecuteInsert<RDPGuardLog>(TABLENAME_RDPGuardLog, FIELDS_RDPGuardLog, RDPGuardLogToParameters, value);
		}

		/// <summary>
		/// Prunes hits and blocks older than the window, then blocks every non-whitelisted IP that
		/// has more than blockcount hits and no block row yet. It returns every blocked IP, sorted.
		/// For example, with timeoutHours 24 and blockcount 3, an IP with 4 hits in the last day is
		/// blocked, but one with 3 is not. A block row expires 24 hours after its timestamp, after
		/// which the IP is re-blocked only if it still has enough recent hits.
		/// </summary>
		public string[] CalculateBlockedIPs(int timeoutHours, int blockcount, string[] whiteListedIPs)
		{
			CheckConnection();

			DateTime earliestTime = DateTime.Now.AddHours(-1 * timeoutHours);

			// Deleting first means the count and the NOT IN check below see only rows inside the
			// window.
			DeleteRDPGuardHitOlderThan(earliestTime);
			DeleteRDPGuardBlockOlderThan(earliestTime);

			List<string> newBlockIPs = new List<string>();
			// blockcount is formatted straight into the SQL as an integer. HAVING COUNT(*) > is
			// strict, so an IP needs blockcount + 1 hits.
			string cmd = string.Format("SELECT {0} FROM {1} WHERE {0} NOT IN (SELECT DISTINCT {2} FROM {3}) GROUP BY {0} HAVING COUNT(*) > {4}"
				, FIELDS_RDPGuardHit[2]
				, TABLENAME_RDPGuardHit
				, FIELDS_RDPGuardBlock[1]
				, TABLENAME_RDPGuardBlock
				, blockcount
				);
			ExecuteReader(cmd, null, (reader) =>
			{
				newBlockIPs.Add(reader.IsDBNull(0) ? string.Empty : reader.GetString(0));
			});

			//filter whitelisted ips
			newBlockIPs.RemoveAll(ip => string.IsNullOrEmpty(ip) || whiteListedIPs.FirstOrDefault(i => i.Equals(ip)) != null);
			//new blocks
			newBlockIPs.ForEach(ip => Insert(new RDPGuardBlock() { TimeStamp = DateTime.Now, IpAddress = ip }));
			//all blocks
			List<string> result = new List<string>();
			// This reads back every block row, including ones from earlier calls that are still
			// inside the window.
			cmd = string.Format("SELECT {0} FROM {1} ORDER BY {0}"
				, FIELDS_RDPGuardBlock[1]
				, TABLENAME_RDPGuardBlock
				);
			ExecuteReader(cmd, null, (reader) =>
			{
				result.Add(reader.IsDBNull(0) ? string.Empty : reader.GetString(0));
			});


			return result.ToArray();
		}

		public List<RDPGuardLog> SelectRDPGuardLog(DateTime earliestTime)
		{
			CheckConnection();

			// The comparison is inclusive. earliestTime is converted to ticks to match how
			// timestamps are stored.
			return ExecuteSelect(TABLENAME_RDPGuardLog, FIELDS_RDPGuardLog, string.Format("WHERE {0} >= @{0} ORDER BY {0}",FIELDS_RDPGuardLog[0]), new SQLiteParameter[] { new SQLiteParameter(FIELDS_RDPGuardLog[0], earliestTime.Ticks) }, ReadRDPGuardLog);
		}

		public List<RDPGuardBlock> SelectRDPGuardBlock()
		{
			CheckConnection();

			// Nothing is pruned here, so the result reflects the table as CalculateBlockedIPs last
			// left it.
			return ExecuteSelect(TABLENAME_RDPGuardBlock, FIELDS_RDPGuardBlock, string.Format("ORDER BY {0}", FIELDS_RDPGuardBlock[0]), ReadRDPGuardBlock);
		}

		private void DeleteRDPGuardBlockOlderThan(DateTime value)
		{
			CheckConnection();

			ExecuteNonQuery(string.Format("DELETE FROM {0} WHERE {1} < @{1}", TABLENAME_RDPGuardBlock, FIELDS_RDPGuardBlock[0]), new SQLiteParameter[] { new SQLiteParameter(FIELDS_RDPGuardBlock[0], value.Ticks) });
		}

		private void DeleteRDPGuardHitOlderThan(DateTime value)
		{
			CheckConnection();

			ExecuteNonQuery(string.Format("DELETE FROM {0} WHERE {1} < @{1}", TABLENAME_RDPGuardHit, FIELDS_RDPGuardHit[0]), new SQLiteParameter[] { new SQLiteParameter(FIELDS_RDPGuardHit[0], value.Ticks) });
		}

		/// <summary>
		/// onRead is invoked once per row. The reader is disposed right after the loop, so the
		/// callback must copy values rather than keep the reader.
		/// </summary>
		private void ExecuteReader(string cmdText, SQLiteParameter[] paras, Action<SQLiteDataReader> onRead)
		{
			using (SQLiteCommand cmd = _conn.CreateCommand())
			{
				cmd.CommandText = cmdText;
				if (paras != null)
				{
					cmd.Parameters.AddRange(paras);
				}

				using (SQLiteDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						onRead(reader);
					}
				}
			}
		}

		/// <summary>
		/// The affected-row count is returned, but the callers in this class ignore it.
		/// </summary>
		private int ExecuteNonQuery(string cmdText, SQLiteParameter[] paras)
		{
			using (SQLiteCommand cmd = _conn.CreateCommand())
			{
				cmd.CommandText = cmdText;
				if (paras != null)
				{
					cmd.Parameters.AddRange(paras);
				}

				return cmd.ExecuteNonQuery();
			}
		}

		private void CheckAndCreateTables()
		{
			CheckAndCreateTable(TABLENAME_RDPGuardBlock, FIELDS_RDPGuardBlock, TYPES_RDPGuardBlock);
			CheckAndCreateTable(TABLENAME_RDPGuardHit, FIELDS_RDPGuardHit, TYPES_RDPGuardHit);
			CheckAndCreateTable(TABLENAME_RDPGuardLog, FIELDS_RDPGuardLog, TYPES_RDPGuardLog);
		}

		/// <summary>
		/// Pairs each name with its type, e.g. "CREATE TABLE IF NOT EXISTS RDPGuardBlock (TimeStamp
		/// INTEGER, IpAddress TEXT)". If types is shorter than fields, the loop throws
		/// IndexOutOfRangeException. An existing table is left unchanged, whatever its columns.
		/// </summary>
		private void CheckAndCreateTable(string tableName, string[] fields, string[] types)
		{
			string[] fieldDefs = new string[fields.Length];
			for (int i = 0; i < fieldDefs.Length; i++)
			{
				fieldDefs[i] = string.Format("{0} {1}", fields[i], types[i]);
			}
			ExecuteNonQuery(string.Format("CREATE TABLE IF NOT EXISTS {0} ({1})", tableName, string.Join(", ", fieldDefs))
				, null);
		}

		private List<T> ExecuteSelect<T>(string tableName, string[] fields, string where, Func<SQLiteDataReader, T> converter)
		{
			return ExecuteSelect<T>(tableName, fields, where, null, converter);
		}

		/// <summary>
		/// The where text is appended verbatim after the table name, so it may also carry ORDER BY.
		/// </summary>
		private List<T> ExecuteSelect<T>(string tableName, string[] fields, string where, SQLiteParameter[] paras, Func<SQLiteDataReader, T> converter)
		{
			List<T> result = new List<T>();

			ExecuteReader(string.Format("SELECT {0} FROM {1} {2}", string.Join(", ", fields), tableName, where), paras, (reader) =>
			{
				result.Add(converter(reader));
			});

			return result;
		}

		private void ExecuteInsert<T>(string tableName, string[] fields, Func<T, SQLiteParameter[]> paraProvider, T value)
		{
			// For hits this yields "INSERT INTO RDPGuardHit (TimeStamp, LogonAccount, RemoteIp)
			// VALUES(@TimeStamp, @LogonAccount, @RemoteIp)". paraProvider must name its parameters
			// after the same fields.
			string cmd = string.Format("INSERT INTO {0} ({1}) VALUES({2})", tableName, string.Join(", ", fields), string.Join(", ", fields.Select(f => "@" + f).ToArray()));
			ExecuteNonQuery(cmd
				, paraProvider(value)
				);
		}

		/// <summary>
		/// A closed connection is reopened; only a null connection counts as disposed.
		/// </summary>
		private void CheckConnection()
		{
			if (_conn == null)
				throw new ObjectDisposedException("RDPGuardDao");

			if (_conn.State != ConnectionState.Open)
			{
				_conn.Open();
			}
		}

		private static SQLiteParameter[] RDPGuardBlockToParameters(RDPGuardBlock value)
		{
			return new SQLiteParameter[]
			{
				new SQLiteParameter(FIELDS_RDPGuardBlock[0], value.TimeStamp.Ticks)
				, new SQLiteParameter(FIELDS_RDPGuardBlock[1], value.IpAddress)
			};
		}

		private static SQLiteParameter[] RDPGuardHitToParameters(RDPGuardHit value)
		{
			return new SQLiteParameter[]
			{
				new SQLiteParameter(FIELDS_RDPGuardHit[0], value.TimeStamp.Ticks)
				, new SQLiteParameter(FIELDS_RDPGuardHit[1], value.LogonAccount)
				, new SQLiteParameter(FIELDS_RDPGuardHit[2], value.RemoteIp)
			};
		}
		private static SQLiteParameter[] RDPGuardLogToParameters(RDPGuardLog value)
		{
			return new SQLiteParameter[]
			{
				new SQLiteParameter(FIELDS_RDPGuardLog[0], value.TimeStamp.Ticks)
				, new SQLiteParameter(FIELDS_RDPGuardLog[1], (int)value.Category)
				, new SQLiteParameter(FIELDS_RDPGuardLog[2], value.Title)
				, new SQLiteParameter(FIELDS_RDPGuardLog[3], value.Message)
			};
		}

		/// <summary>
		/// NULL columns map to DateTime.MinValue or "" rather than throwing.
		/// </summary>
		private static RDPGuardBlock ReadRDPGuardBlock(SQLiteDataReader reader)
		{
			return new RDPGuardBlock()
			{
				TimeStamp = reader.IsDBNull(0) ? DateTime.MinValue : new DateTime(reader.GetInt64(0))
				, IpAddress = reader.IsDBNull(1) ? string.Empty : reader.GetString(1)
			};
		}

		private static RDPGuardLog ReadRDPGuardLog(SQLiteDataReader reader)
		{
			return new RDPGuardLog()
			{
				TimeStamp = reader.IsDBNull(0) ? DateTime.MinValue : new DateTime(reader.GetInt64(0))
				, Category = reader.IsDBNull(1) ? RDPGuardLogCategory.Debug : (RDPGuardLogCategory)reader.GetInt32(1)
				, Title = reader.IsDBNull(2) ? string.Empty : reader.GetString(2)
				, Message = reader.IsDBNull(3) ? string.Empty : reader.GetString(3)
			};
		}

		/// <summary>
		/// The method can be called twice: after the first call _conn is null and the body does
		/// nothing.
		/// </summary>
		public void Dispose()
		{
			if (_conn != null)
			{
				if (_conn.State != ConnectionState.Closed)
				{
					_conn.Close();
				}
				_conn.Dispose();
			}
			_conn = null;
		}
	}
}
