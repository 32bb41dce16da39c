/*
 * Holds one JSON query description as text for SqlConstructor; it starts as an empty string, not
 * null.
 */
namespace ZenviNia.SQL.QM
{
    public class SqlConstructorConfigItem
    {
        private string _configuration;

        public SqlConstructorConfigItem()
        {
            _configuration = string.Empty;
        }

        public string Configuration
        {
            get { return _configuration; }
            set { _configuration = value; }
        }
    }
}
