namespace ZenviNia.SQL.QM.SqlParamConfig
{
    /// <summary>
    /// One WHERE condition on a data-dictionary label: the operator, whether it is equal or
    /// different, and its value ("from|to" for Rango, "a|b|c" for InLista).
    /// </summary>
    public class QueryOperatorConfig
    {
        private string _atributo;
        private EnumQueryOperador _operador;
        private EnumQueryCondition _condicion;
        private string _valor;

        public QueryOperatorConfig()
        {
            _atributo = string.Empty;
            _operador = EnumQueryOperador.Valor;
            _condicion = EnumQueryCondition.Igual;
            _valor = string.Empty;
        }

        public string Atributo
        {
            get { return _atributo; }
            set { _atributo = value; }
        }

        public EnumQueryOperador Operador
        {
            get { return _operador; }
            set { _operador = value; }
        }

        public EnumQueryCondition Condicion
        {
            get { return _condicion; }
            set { _condicion = value; }
        }

        public string Valor
        {
            get { return _valor; }
            set { _valor = value; }
        }
    }
}
