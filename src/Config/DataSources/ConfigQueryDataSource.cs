/*
 * Carries four text settings (DbConnection, Diccionario, XmlFiles, GuidEmpresa) as plain
 * read-write properties. Each starts as string.Empty and changes only through its setter, which
 * stores any value, null included, without checking it.
 */
namespace ZenviNia.SQL.QM.Config.DataSources
{
    public class ConfigQueryDataSource
    {
        private string _dbConnection;
        private string _diccionario;
        private string _xmlFiles;
        private string _guidEmpresa;

        public ConfigQueryDataSource()
        {
            _dbConnection = string.Empty;
            _diccionario = string.Empty;
            _xmlFiles = string.Empty;
            _guidEmpresa = string.Empty;
        }

        public string DbConnection
        {
            get
            {
                return _dbConnection;
            }

            set
            {
                _dbConnection = value;
            }
        }

        public string Diccionario
        {
            get
            {
                return _diccionario;
            }

            set
            {
                _diccionario = value;
            }
        }

        public string XmlFiles
        {
            get
            {
                return _xmlFiles;
            }

            set
            {
                _xmlFiles = value;
            }
        }

        /// <summary>
        /// GuidEmpresa is kept as text, not as a Guid, so its format is never checked; an unset
        /// value reads as string.Empty rather than null.
        /// </summary>
        public string GuidEmpresa
        {
            get
            {
                return _guidEmpresa;
            }

            set
            {
                _guidEmpresa = value;
            }
        }
    }
}
