/*
 * Runs SQL Server commands through one shared SqlExecuter obtained from Instance, returning either
 * a DataTable filled from the first result set or the affected-row count as text. Each public run
 * method forwards to a private helper that opens a new SqlConnection, builds a command with no
 * time limit, executes it and disposes the connection before returning, so no connection is kept
 * between calls. Overloads without a connection string use DbConnection from
 * DictionaryMapContext.Instance.DataSources. The server name, user and password fields are used
 * only by CreateConnectionString, whose result callers can pass as connStr.
 */
using System.Data;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Configuration;
using System.Security;

using ZenviNia.SQL.QM.ADD;

namespace ZenviNia.SQL.QM.Execution
{
    public class SqlExecuter
    {

        /// <summary>
        /// volatile makes the instance written inside the lock visible to threads that read it
        /// without locking; syncInst guards creation.
        /// </summary>
        private static volatile SqlExecuter instance = null;
        private static object syncInst = new object();
        private string _dbServerName;
        private string _dbServerUSR;
        private string _dbServerPWD;

        /// <summary>
        /// Private, so Instance is the only way to get an object; the three appSettings keys are
        /// read once, and a missing key becomes string.Empty through DecodeValue rather than null.
        /// </summary>
        private SqlExecuter()
        {
            _dbServerName = DecodeValue(ConfigurationManager.AppSettings["DBServerName"]);
            _dbServerUSR = DecodeValue(ConfigurationManager.AppSettings["DBUserName"]);
            _dbServerPWD = DecodeValue(ConfigurationManager.AppSettings["DBPassword"]);
            
        }

        public static SqlExecuter Instance
        {
            get
            {
                // Double-checked lock: the outer test avoids locking once created, and the inner
                // test stops a thread that waited on the lock from building a second instance.
                if (instance == null)
                {
                    lock (syncInst)
                    {
                        if (instance == null)
                        {
                            instance = new SqlExecuter();
                        }
                    }
                }
                return instance;
            }
        }

        public DataTable GetDataReader(string sqlQuery)
        {
            return execQueryTextWithResult(sqlQuery, DictionaryMapContext.Instance.DataSources.DbConnection);
        }

        public DataTable GetDataReader(string sqlQuery, string connStr)
        {
            return execQueryTextWithResult(sqlQuery, connStr);
        }

        public string ExecuteNonQuery(string storedProcName, List<IDataParameter> parameters)
        {
            return execStoredProcedure(storedProcName, parameters, DictionaryMapContext.Instance.DataSources.DbConnection);
        }
        public string ExecuteNonQuery(string storedProcName, List<IDataParameter> parameters, string connStr)
        {
            return execStoredProcedure(storedProcName, parameters, connStr);
        }

        public DataTable ExecuteStoredProcWithResults(string storedProcName, List<IDataParameter> parameters)
        {

            return execStoredProcedureWithResult(storedProcName, parameters, DictionaryMapContext.Instance.DataSources.DbConnection);
        }

        public DataTable ExecuteStoredProcWithResults(string storedProcName, List<IDataParameter> parameters, string connStr)
        {
            return execStoredProcedureWithResult(storedProcName, parameters, connStr);
        }

        public DataTable ExecuteStoredProcWithResults(string storedProcName, List<IDataParameter> parameters, List<IDataParameter> outputParameters, string connStr, out Dictionary<string, object> output)
        {
            DataTable result = new DataTable();
            output = new Dictionary<string, object>();
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();

                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = storedProcName;

                cmd.Parameters.AddRange(parameters.ToArray());
                cmd.Parameters.AddRange(outputParameters.ToArray());

                cmd.CommandTimeout = 0;
                IDataReader reader = cmd.ExecuteReader();
                result.Load(reader);

                // Read after Load because SqlClient fills output parameter values only once the
                // returned rows have been consumed; the cast fails for any item that is not a
                // SqlParameter, and a repeated parameter name makes Dictionary.Add throw.
                foreach (var item in outputParameters)
                {
                    output.Add(((SqlParameter)item).ParameterName, ((SqlParameter)item).Value);
                }

                // Detaches the parameters from this command, since a SqlParameter owned by one
                // collection cannot be added to another, letting callers reuse the same lists.
                cmd.Parameters.Clear();
            }
            return result;
        }

        public DataTable ExecuteQueryText(string queryText)
        {
            return this.execQueryTextWithResult(queryText, DictionaryMapContext.Instance.DataSources.DbConnection);
        }

        /// <summary>
        /// Replaces the app-settings values without passing them through DecodeValue; because the
        /// instance is shared, every later CreateConnectionString call from any caller sees the
        /// change.
        /// </summary>
        public void ConfigConnectionString(string Server, string User, string Password)
        {
            _dbServerName = Server;
            _dbServerUSR = User;
            _dbServerPWD = Password;
        }

        /// <summary>
        /// With server "srv", user "u" and Database "Sales", the builder yields a string holding
        /// Data Source=srv, User ID=u, Initial Catalog=Sales and a Password entry, quoting any
        /// values that need it.
        /// </summary>
        public string CreateConnectionString(string Database)
        {
            SqlConnectionStringBuilder connBuilder = new SqlConnectionStringBuilder();

            connBuilder.DataSource = _dbServerName;
            connBuilder.UserID = _dbServerUSR;
            connBuilder.Password = _dbServerPWD;
            connBuilder.InitialCatalog = Database;

            return connBuilder.ConnectionString;
        }

        /// <summary>
        /// Returns string.Empty for null or empty input; otherwise SecurityElement.Text turns XML
        /// escapes back into characters, so "a&amp;amp;b" becomes "a&amp;b". A raw '&lt;' or '&gt;'
        /// in the input makes the SecurityElement constructor throw ArgumentException.
        /// </summary>
        public string DecodeValue(string toDecode)
        {
            string decoded = string.Empty;

            if (toDecode != null)
            {
                if (toDecode != string.Empty)
                {
                    SecurityElement securityElement = new SecurityElement("unescape", toDecode);
                    decoded = securityElement.Text;
                }
            }

            return decoded;
        }


        private DataTable execStoredProcedureWithResult(string storedProcName, List<IDataParameter> parameters, string connStr)
        {
            DataTable result = new DataTable();
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();

                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = storedProcName;

                                       
                    cmd.Parameters.AddRange(parameters.ToArray());
                    cmd.CommandTimeout = 0;
                    IDataReader reader = cmd.ExecuteReader();
                    result.Load(reader);
                    cmd.Parameters.Clear();
                }
            }
            return result;
        }



        private string execStoredProcedure(string storedProcName, List<IDataParameter> parameters, string connStr)
        {
            string result = string.Empty;
           
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();

                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = storedProcName;

                    cmd.Parameters.AddRange(parameters.ToArray());
                    cmd.CommandTimeout = 0;
                    
                    // The affected-row count is turned into text, so 3 becomes "3"; it is "-1"
                    // when the procedure sets NOCOUNT ON.
                    result = cmd.ExecuteNonQuery().ToString();
                    cmd.Parameters.Clear();
                }
            }
            return result;
        }

        /// <summary>
        /// Runs queryText as given with CommandType.Text and no parameters; both GetDataReader
        /// overloads and ExecuteQueryText end here.
        /// </summary>
        private DataTable execQueryTextWithResult(string queryText, string connStr)
        {
            DataTable result = new DataTable();

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();

                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = queryText;

                    cmd.CommandTimeout = 0;
                    IDataReader reader = cmd.ExecuteReader();
                    result.Load(reader);

                }
            }
            return result;

        }


    }
}
