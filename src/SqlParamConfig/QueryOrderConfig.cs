namespace ZenviNia.SQL.QM.SqlParamConfig
{
    /// <summary>
    /// One ORDER BY field, named by its data-dictionary label, and its direction.
    /// </summary>
    public class QueryOrderConfig
    {
        private string _field;
        private EnumQueryOrder _orderType;

        public QueryOrderConfig()
        {
            _field = string.Empty;
            _orderType = EnumQueryOrder.ASC;
        }

        public string Field
        {
            get { return _field; }
            set { _field = value; }
        }

        public EnumQueryOrder OrderType
        {
            get { return _orderType; }
            set { _orderType = value; }
        }
    }
}
