/*
 * Runs SQL against SQL Server and maps result sets into Object rows whose attributes are all
 * strings. Each public method opens its own connection from the string built in the constructor
 * and disposes it before returning. Rows are read through the private GetObjects, which records
 * each column's SQL type so later saves can format dates; CreateObject inserts non-identity
 * columns and reads the row back through an OUTPUT clause, while SaveObject updates only columns
 * listed in ChangedItems.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;

namespace PelveVo.SqlServer
{
	public class Repository
	{
		private string connectionString;
		readonly Logger logger = LogManager.GetCurrentClassLogger();

		public Repository(Config config)
		{
			// Integrated Security=false makes User and Password the login instead of Windows
			// authentication.
			connectionString = $"Server={config.DbServer};Database={config.DB};User Id={config.User};Password={config.Password};Integrated Security=false;";
		}

		#region methods over sql query
		public List<Object> GetObjects(string query)
		{
			logger.Debug($"Loading list of objects => query = {query}");
			List<Object> objects;
			using (SqlConnection conn = new SqlConnection(connectionString))
			{
				conn.Open();
				using (SqlCommand cmd = new SqlCommand(query, conn))
				{
					using (SqlDataReader dataReader = cmd.ExecuteReader())
					{
						// The reader is consumed fully before the connection is disposed, so the
						// returned objects hold no open resources.
						objects = GetObjects(dataReader);
					}
				}
			}
			return objects;
		}



		/// <summary>
		/// Returns null when the query yields no rows; extra rows are read but dropped.
		/// </summary>
		public Object GetObject(string query)
		{
			logger.Debug($"Loading object => query = {query}");
			Object data = null;
			using (SqlConnection conn = new SqlConnection(connectionString))
			{
				conn.Open();
				using (SqlCommand cmd = new SqlCommand(query, conn))
				{
					using (SqlDataReader dataReader = cmd.ExecuteReader())
					{
						data = GetObject(dataReader);
					}
				}
				conn.Close();
			}
			return data;
		}

		/// <summary>
		/// avoidColumns must not be null once any non-identity attribute exists. With no attributes
		/// nothing is sent and null is returned.
		/// </summary>
		public Object CreateObject(Object @object, string tableName, string identityColumn, List<string> avoidColumns)
		{
			logger.Debug("Creating object in database");
			Object value = null;
			List<string> colNames = new List<string>();
			List<string> paramNames = new List<string>();
			List<string> outParamNames = new List<string>();
			List<SqlParameter> parameters = new List<SqlParameter>();

			if (@object.Attributes.Count > 0)
			{
				foreach (var attr in @object.Attributes)
				{
					if (identityColumn != attr.Key && !avoidColumns.Contains(attr.Key))
					{
						// Any type name containing date takes this branch: empty text becomes a
						// SQL null literal, getdate() in any letter case is embedded verbatim so
						// the server supplies the time, and anything else goes through GetValue
						// and is sent as ISO 8601 text.
						if (@object.Attributes.SqlDataTypes[attr.Key].ToLower().Contains("date"))
						{
							if (string.IsNullOrEmpty(attr.Value))
							{
								colNames.Add(attr.Key);
								outParamNames.Add("inserted." + attr.Key);
								paramNames.Add("null");
							}
							else if (attr.Value.ToLower() == "getdate()")
							{
								colNames.Add(attr.Key);
								outParamNames.Add("inserted." + attr.Key);
								paramNames.Add(attr.Value ?? "");
							}
							else
							{
								parameters.Add(new SqlParameter(attr.Key, @object.GetValue<System.DateTime>(attr.Key).ToString("yyyy-MM-ddTHH:mm:ss")));
								colNames.Add(attr.Key);
								outParamNames.Add("inserted." + attr.Key);
								paramNames.Add("@" + attr.Key);
							}
						}
						else
						{
							parameters.Add(new SqlParameter(attr.Key, attr.Value));
							colNames.Add(attr.Key);
							outParamNames.Add("inserted." + attr.Key);
							paramNames.Add("@" + attr.Key);
						}
					}
				}
				// The identity column stays out of the insert list but is added to OUTPUT, so the
				// result carries the generated key. Example: Id, Name=A, Created=getdate() with
				// identity Id give insert into T (Name,Created) output
				// inserted.Name,inserted.Created,inserted.Id values(@Name,getdate()).
				if (!string.IsNullOrEmpty(identityColumn))
				{
					outParamNames.Add("inserted." + identityColumn);
				}
				string query = "insert into " + tableName + " (" + string.Join(",", colNames) + ") output " + string.Join(",", outParamNames) + " values(" + string.Join(",", paramNames) + ")";
				using (SqlConnection conn = new SqlConnection(connectionString))
				{
					conn.Open();
					using (SqlCommand cmd = new SqlCommand(query, conn))
					{
						cmd.Parameters.AddRange(parameters.ToArray());
						using (SqlDataReader dataReader = cmd.ExecuteReader())
						{
							// The OUTPUT row is mapped like any query result, so a fresh Object
							// with no recorded changes is returned.
							value = GetObject(dataReader);
						}
					}
					conn.Close();
				}

			}
			return value;
		}

		/// <summary>
		/// Returns the number of rows updated, or 0 when nothing changed and no statement is sent;
		/// ChangedItems is left as it was.
		/// </summary>
		public int SaveObject(Object @object, string tableName, string pkColName, List<string> avoidColumns)
		{
			logger.Debug("Saving data to database from object (table => " + tableName);
			int i = 0;
			List<string> colNames = new List<string>();
			List<SqlParameter> parameters = new List<SqlParameter>();
			if (@object.Attributes.Count > 0)
			{
				foreach (var attr in @object.Attributes)
				{
					//uložím pouze změněné hodntoy
					if (attr.Key != pkColName && !avoidColumns.Contains(attr.Key) && @object.Attributes.ChangedItems.ContainsKey(attr.Key))
					{
						if (@object.Attributes.SqlDataTypes[attr.Key].ToLower().Contains("date"))
						{
							if (string.IsNullOrEmpty(attr.Value))
							{
								parameters.Add(new SqlParameter(attr.Key, DBNull.Value));
								colNames.Add(attr.Key + "=@" + attr.Key);
							}
							else if (attr.Value.ToLower() == "getdate()")
							{
								colNames.Add(attr.Key + "=getdate()");
							}
							else
							{
								parameters.Add(new SqlParameter(attr.Key, @object.GetValue<System.DateTime>(attr.Key).ToString("yyyy-MM-ddTHH:mm:ss")));
								colNames.Add(attr.Key + "=@" + attr.Key);
							}
						}
						else
						{
							parameters.Add(new SqlParameter(attr.Key, attr.Value));
							colNames.Add(attr.Key + "=@" + attr.Key);
						}
					}
				}

				// The primary key must exist in Attributes even when no column changed, because
				// this lookup runs before the empty check.
				parameters.Add(new SqlParameter(pkColName, @object.Attributes[pkColName]));
				string query = "update " + tableName + " set " + string.Join(",", colNames) + " where " + pkColName + "=@" + pkColName;
				if (colNames.Count > 0)
				{
					using (SqlConnection conn = new SqlConnection(connectionString))
					{
						conn.Open();
						using (SqlCommand cmd = new SqlCommand(query, conn))
						{
							cmd.Parameters.AddRange(parameters.ToArray());
							i = cmd.ExecuteNonQuery();
						}
						conn.Close();
					}
				}
			}
			return i;
		}

		public int ExecuteQuery(string query, SqlParameter[] sqlParameters)
		{
			logger.Debug($"Executing query = {query}");
			int i = -1;
			using (SqlConnection conn = new SqlConnection(connectionString))
			{
				conn.Open();
				using (SqlCommand cmd = new SqlCommand(query, conn))
				{
					if (sqlParameters != null)
					{
						cmd.Parameters.AddRange(sqlParameters);
					}
					// The affected row count for insert, update and delete, and -1 for other
					// statements.
					i = cmd.ExecuteNonQuery();
				}
				conn.Close();
			}
			return i;
		}


		private List<Object> GetObjects(SqlDataReader dataReader)
		{
			List<Object> datas = new List<Object>();
			Dictionary<string, string> typeOrder = new Dictionary<string, string>();
			int fieldCount = dataReader.FieldCount;
			for (int i = 0; i < fieldCount; i++)
			{
				// Column names and lowercased type names are read once per result set; a repeated
				// column name makes Dictionary.Add throw.
				typeOrder.Add(dataReader.GetName(i), dataReader.GetDataTypeName(i).ToLower());
			}
			int rowCount = 0;
			string val = "";
			while (dataReader.Read())
			{
				rowCount++;
				var data = new Object();
				foreach (var item in typeOrder)
				{
					if (Enum.IsDefined(typeof(NumTypes), item.Value))
					{
						// DBNull converts to empty text and is stored as 0; other numbers are
						// round-tripped through double so they are stored with a dot. Example:
						// 12.5 under a comma culture reads as 12,5 and is stored as 12.5.
						val = dataReader[item.Key].ToString();
						if (string.IsNullOrEmpty(val))
						{
							data.Attributes.CreateItem(item.Key, "0", item.Value);
						}
						else
						{
							data.Attributes.CreateItem(item.Key, double.Parse(val).ToString(CultureInfo.InvariantCulture), item.Value);
						}
					}
					else
					{
						// Other values keep their current-culture ToString form, and DBNull
						// becomes an empty string.
						data.Attributes.CreateItem(item.Key, dataReader[item.Key].ToString(), item.Value);
					}
				}
				datas.Add(data);
			}

			return datas;
		}

		private Object GetObject(SqlDataReader dataReader)
		{
			List<Object> glData = GetObjects(dataReader);
			if (glData.Count > 0)
				return glData.First();
			else
				return null;

		}

		#endregion // List methods
	}
}
