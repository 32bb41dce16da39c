using System.Collections.Generic;

namespace ZenviNia.SQL.QM.SqlParamConfig
{
    /// <summary>
    /// One JSON query description: the attributes to select, the WHERE operators, the ORDER BY
    /// fields and the subqueries that SubQuery operators use. Every list starts empty, so a JSON
    /// text that leaves one out still builds.
    /// </summary>
    public class SqlQueryParameters
    {
        private List<QueryFieldConfig> _atributos;
        private List<QueryOperatorConfig> _operadores;
        private List<QueryOrderConfig> _order;
        private List<SqlQueryParameters> _condicionSubQuery;

        public SqlQueryParameters()
        {
            _atributos = new List<QueryFieldConfig>();
            _operadores = new List<QueryOperatorConfig>();
            _order = new List<QueryOrderConfig>();
            _condicionSubQuery = new List<SqlQueryParameters>();
        }

        public List<QueryFieldConfig> Atributos
        {
            get { return _atributos; }
            set { _atributos = value; }
        }

        public List<QueryOperatorConfig> Operadores
        {
            get { return _operadores; }
            set { _operadores = value; }
        }

        public List<QueryOrderConfig> Order
        {
            get { return _order; }
            set { _order = value; }
        }

        public List<SqlQueryParameters> CondicionSubQuery
        {
            get { return _condicionSubQuery; }
            set { _condicionSubQuery = value; }
        }
    }
}
