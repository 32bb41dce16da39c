using System;
using System.IO;
using Xunit;
using ZenviNia.SQL.QM.Config.DataSources;
using ZenviNia.SQL.QM.Execution;

namespace ZenviNia.SQL.QM.Tests
{
    /// <summary>
    /// DictionaryMapContext and SqlExecuter are singletons for the whole run: every test that
    /// touches them is in this collection. The dictionary is configured once, as a caller does,
    /// against the SQL Server stand-in (stubs/SqlServer/start.sh): first with a wrong password, so
    /// the relations fail and stay unloaded, then with the right one, which loads them.
    /// </summary>
    [CollectionDefinition("Contexto")]
    public class ContextoCollection : ICollectionFixture<ContextoFixture>
    {
    }

    public class ContextoFixture
    {
        /// <summary>
        /// Where the SQL Server stand-in listens: this machine.
        /// </summary>
        public const string Servidor = "127.0.0.1";

        private string _connectionString;
        private int _exitosConClaveErronea;
        private int _fallasConClaveErronea;
        private string _bitacoraConClaveErronea;
        private int _exitos;
        private int _fallas;

        public ContextoFixture()
        {
            _exitos = 0;
            _fallas = 0;
            DictionaryMapContext contexto = DictionaryMapContext.Instance;
            contexto.OnLoadDictionaySuccessEventHandler += (sender, args) => _exitos++;
            contexto.OnLoadDictionaryFailEventHandler += (sender, args) => _fallas++;

            SqlExecuter.Instance.ConfigConnectionString(Servidor, "qm", "clave-erronea");
            contexto.TableJoinConnectionString = SqlExecuter.Instance.CreateConnectionString("qm");
            SqlExecuter.Instance.ConfigConnectionString(Servidor, "qm", "qm");
            _connectionString = SqlExecuter.Instance.CreateConnectionString("qm");
            ConfigQueryDataSource dataSource = new ConfigQueryDataSource { DbConnection = _connectionString, XmlFiles = Path.GetTempPath() };

            TextWriter error = Console.Error;
            StringWriter bitacora = new StringWriter();
            Console.SetError(bitacora);
            try
            {
                contexto.ConfigDictionary(dataSource);
            }
            finally
            {
                Console.SetError(error);
            }
            _bitacoraConClaveErronea = bitacora.ToString();
            _exitosConClaveErronea = _exitos;
            _fallasConClaveErronea = _fallas;

            contexto.TableJoinConnectionString = _connectionString;
            contexto.ConfigDictionary(dataSource);
        }

        public string ConnectionString
        {
            get { return _connectionString; }
        }

        public int ExitosConClaveErronea
        {
            get { return _exitosConClaveErronea; }
        }

        public int FallasConClaveErronea
        {
            get { return _fallasConClaveErronea; }
        }

        public string BitacoraConClaveErronea
        {
            get { return _bitacoraConClaveErronea; }
        }

        public int Exitos
        {
            get { return _exitos; }
        }

        public int Fallas
        {
            get { return _fallas; }
        }
    }
}
