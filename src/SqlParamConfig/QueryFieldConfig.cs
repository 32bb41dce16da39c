namespace ZenviNia.SQL.QM.SqlParamConfig
{
    /// <summary>
    /// An attribute to select, named by its data-dictionary label.
    /// </summary>
    public class QueryFieldConfig
    {
        private string _atributo;

        public QueryFieldConfig()
        {
            _atributo = string.Empty;
        }

        public string Atributo
        {
            get { return _atributo; }
            set { _atributo = value; }
        }
    }
}
