using System;
using System.Configuration;
using System.Data;
using System.Linq;
using ZenviNia.SQL.QM;
using ZenviNia.SQL.QM.Config.DataSources;
using ZenviNia.SQL.QM.Execution;

namespace ZenviNia.SQL.QM.Example
{
    /// <summary>
    /// Loads the dictionary, builds the query held by the JSON file named on the command line,
    /// and prints the SQL and the rows it returns.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string connectionString = SqlExecuter.Instance.CreateConnectionString(ConfigurationManager.AppSettings["DBName"]);

            DictionaryMapContext.Instance.TableJoinConnectionString = connectionString;
            DictionaryMapContext.Instance.ConfigDictionary(new ConfigQueryDataSource { DbConnection = connectionString });

            foreach (string sql in SqlConstructor.Create().ConfigDataSource(DictionaryMapContext.Instance.DataSources).IncludeFromFile(args[0]).Build())
            {
                Console.WriteLine(sql);
                DataTable rows = SqlExecuter.Instance.GetDataReader(sql);
                Console.WriteLine(String.Join("\t", rows.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
                foreach (DataRow row in rows.Rows)
                {
                    Console.WriteLine(String.Join("\t", row.ItemArray));
                }
            }
        }
    }
}
