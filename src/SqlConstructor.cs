/*
 * Builds SQL Server SELECT statements from JSON query descriptions, one statement per description.
 * A fluent chain sets the data source and adds JSON text or files. Build then deserializes each
 * description into SqlQueryParameters and assembles, in order, the SELECT columns, a FROM clause
 * or LEFT JOIN chain, the WHERE conditions and ORDER BY. Columns, tables, join keys and data types
 * are looked up by attribute name in DictionaryMapContext.Instance. The instance keeps state
 * across statements: the table list, subquery texts keyed by attribute, and a multi-part flag that
 * stays set once set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using ZenviNia.SQL.QM.ADD.Interface;
using ZenviNia.SQL.QM.SqlParamConfig;
using ZenviNia.SQL.QM.TableJoin;
using System.Configuration;
using ZenviNia.SQL.QM.Config.DataSources;
using System.Security.Cryptography.X509Certificates;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;

namespace ZenviNia.SQL.QM
{
    public class SqlConstructor
    {
        /// <summary>
        /// Holds the statements produced by Build. Each Build call appends the statements of every
        /// stored description and returns this same list.
        /// </summary>
        private List<string> _sqlQuery;
        /// <summary>
        /// JSON descriptions in the order they were added; Build renders them in this order.
        /// </summary>
        private List<SqlConstructorConfigItem> _queryConfig;
        /// <summary>
        /// Only XmlFiles is read from it, by IncludeFromFile.
        /// </summary>
        private ConfigQueryDataSource _configQueryDS;
        /// <summary>
        /// Tables the current statement touches, each with its NivelTabla. The SELECT pass fills
        /// it, FROM or the join chain reads it, and it is cleared before WHERE.
        /// </summary>
        private List<TableJoinInfo> _tables;
        /// <summary>
        /// Subquery SQL keyed by the subquery's first attribute; a SubQuery operator looks up its
        /// text by its own Atributo.
        /// </summary>
        private Dictionary<string, string> _operationSubQuery;
        /// <summary>
        /// Set once a statement needs two or more tables, after which WHERE writes table.column.
        /// Nothing resets it, so later statements built by this instance stay qualified.
        /// </summary>
        private bool _multiPart;

        private SqlConstructor()
        {
            _sqlQuery = new List<string>();
            _queryConfig = new List<SqlConstructorConfigItem>();
            _configQueryDS = new ConfigQueryDataSource();
            _tables = new List<TableJoinInfo>();
            _operationSubQuery = new Dictionary<string, string>();
            _multiPart = false;
        }

        /// <summary>
        /// Starts the fluent chain, e.g.
        /// Create().ConfigDataSource(ds).IncludeFromFile(name).Build().
        /// </summary>
        public static SqlConstructor Create()
        {
            return new SqlConstructor();
        }

        /// <summary>
        /// Call before IncludeFromFile, which reads XmlFiles from the object set here at the moment
        /// it runs.
        /// </summary>
        public SqlConstructor ConfigDataSource(ConfigQueryDataSource dataSources)
        {
            _configQueryDS = dataSources;
            return this;
        }

        public SqlConstructor ConfigQuery(string jsonConfig)
        {
            _queryConfig.Add(new SqlConstructorConfigItem() { Configuration = jsonConfig });
            return this;
        }

        /// <summary>
        /// Adds the JSON query description held by the file, looked up under the data source's
        /// XmlFiles folder (an absolute name is taken as it is).
        /// </summary>
        public SqlConstructor IncludeFromFile(string fileName)
        {
            // The file is read now, so a missing file throws here rather than in Build.
            return ConfigQuery(File.ReadAllText(Path.Combine(_configQueryDS.XmlFiles, fileName)));
        }

        public IEnumerable<string> Build()
        {
            foreach (SqlConstructorConfigItem sqlConfigItem in _queryConfig)
            {
                _sqlQuery.Add(BuildSqlQuery(sqlConfigItem));
            }

            return _sqlQuery;
        }

        /// <summary>
        /// Puts SET DATEFORMAT dmy ahead of the statement so the day-first date strings written by
        /// ChangeValue are read as day-month-year. Subqueries are built without it, since they sit
        /// inside this statement.
        /// </summary>
        protected virtual string BuildSqlQuery(SqlConstructorConfigItem sqlConfigItem)
        {
            SqlQueryParameters sqlParam = JsonConvert.DeserializeObject<SqlQueryParameters>(sqlConfigItem.Configuration);
            string sqlTxt = string.Empty;

            try
            {
                string format = "SET DATEFORMAT dmy; ";
                sqlTxt = CreateSQLQuery(sqlParam, format);
            }
            catch (Exception)
            {
                throw;
            }

            return sqlTxt;
        }

        /// <summary>
        /// The SELECT pass fills _tables, which then decides the FROM form. _tables is cleared
        /// before WHERE because CreateOperatorQuery builds subqueries through this same method, and
        /// they refill and clear it. format is empty for subqueries.
        /// </summary>
        protected virtual string CreateSQLQuery(SqlQueryParameters sqlParam, string format = "")
        {
            StringBuilder result = new StringBuilder(format);
            result.Append(CreateAttributeQuery(sqlParam));

            if (_tables.Count > 1)
            {
                _multiPart = true;
                result.Append(CreateJoinTableQuery());
            }

            _tables.Clear();
            result.Append(CreateOperatorQuery(sqlParam));

            if (sqlParam.Order.Count > 0)
            {
                result.Append(CreateOrderByOperator(sqlParam));
            }


            return result.ToString();
        }


        /// <summary>
        /// Writes 'SELECT table.column Atributo' for each attribute the dictionary knows, skipping
        /// unknown ones, and lists every table used. It then adds the tables of filter and sort
        /// attributes, so the join chain also reaches columns that are only filtered or sorted on.
        /// </summary>
        protected virtual string CreateAttributeQuery(SqlQueryParameters sqlParameters)
        {
            StringBuilder sqlText = new StringBuilder();
            sqlText.Append("SELECT ");

            QueryFieldConfig lastElement = sqlParameters.Atributos.LastOrDefault();
            sqlParameters.Atributos.ForEach(p =>
            {
                IDiccionarioElement element = DictionaryMapContext.Instance.GetDictionaryElement(p.Atributo);

                if (element != null)
                {
                    sqlText.Append(string.Format("{0}.{1} {2}", element.TablaADD, element.CampoADD, p.Atributo));

                    // A comma follows each column unless the element's Etiqueta equals the last
                    // attribute's name, in which case a space closes the list. For example, A,B
                    // gives 'SELECT t.a A,t.b B '.
                    if (!element.Etiqueta.Equals(lastElement.Atributo))
                    {
                        sqlText.Append(",");
                    }
                    else
                    {
                        sqlText.Append(" ");
                    }

                    // A table is listed once and keeps the NivelTabla of the first element that
                    // brought it in.
                    if (!_tables.Where(t => t.TableName == element.TablaADD).Any())
                    {
                        _tables.Add(new TableJoinInfo() { TableName = element.TablaADD, Order = element.NivelTabla });
                    }

                    // Except for CERTIFICADO elements and the v_Expedientes table, the tables on
                    // the path to the GuidDocument table are listed too.
                    if (!(element.Documento.Equals("CERTIFICADO") || element.TablaADD.Equals("v_Expedientes")))
                    {
                        createTreeTable(element.TablaADD);
                    }



                }

            });

            operatorTreeTable(sqlParameters);
            sortTreeTable(sqlParameters);


            if (_tables.Count == 1)
            {
                sqlText.Append("FROM  " + _tables.FirstOrDefault().TableName);
            }

            return sqlText.ToString();
        }

        /// <summary>
        /// The table with the lowest Order becomes the FROM table. The others are LEFT JOINed in
        /// ascending Order, each ON the dictionary relations listed for it.
        /// </summary>
        protected virtual string CreateJoinTableQuery()
        {
            StringBuilder sqlText = new StringBuilder();
            // OrderBy is stable, so on a tie the table listed first wins. For example, A(1), B(2),
            // C(1) gives FROM A LEFT JOIN C ... LEFT JOIN B.
            string tablaPrincipal = _tables.OrderBy(o => o.Order).FirstOrDefault().TableName;
            sqlText.Append("FROM  " + tablaPrincipal);

            _tables.OrderBy(o => o.Order).ToList().ForEach(x =>
            {
                if (x.TableName != tablaPrincipal)
                {

                    sqlText.Append(" LEFT JOIN " + x.TableName + " ON ");
                    List<TableJoinAttribute> relations = DictionaryMapContext.Instance.GetTableRelatedOrder(new List<string> { x.TableName }).ToList();
                    // Relations are tried in this order: the joined table as TablaReferencia with
                    // the main table as TablaPadre; then the reverse; then every relation sharing
                    // the TablaReferencia of the first relation whose parent is the joined table.
                    var tableRelation = relations.Where(r => r.TablaReferencia == x.TableName && r.TablaPadre == tablaPrincipal);

                    if (tableRelation.Count() == 0)
                    {
                        tableRelation = relations.Where(r => r.TablaReferencia == tablaPrincipal && r.TablaPadre == x.TableName);

                        if (tableRelation.Count() == 0)
                        {
                            TableJoinAttribute tab = relations.Where(u => u.TablaPadre == x.TableName).FirstOrDefault();
                            if (relations.Where(e => e.TablaReferencia == tab.TablaReferencia).Count() > 0)
                            {
                                tableRelation = relations.Where(e => e.TablaReferencia == tab.TablaReferencia);
                            }


                        }

                    }


                    var lastcolumn = tableRelation.LastOrDefault();
                    tableRelation.ToList().ForEach(c =>
                    {
                        sqlText.Append(string.Format("{0}.{1} = {2}.{3}", c.TablaPadre, c.ColumnaPadre, c.TablaReferencia, c.ColumnaRelacionada));
                        // AND follows each condition whose ColumnaRelacionada differs from the
                        // last relation's. For example, columns x then y give 'P.a = R.x AND P.b =
                        // R.y'.
                        if (c.ColumnaRelacionada != lastcolumn.ColumnaRelacionada)
                        {
                            sqlText.Append(" AND ");
                        }

                    });
                }


            });

            return sqlText.ToString();
        }

        /// <summary>
        /// Subqueries are built first so SubQuery operators can find their text. Then ' WHERE ' is
        /// written with one condition per operator the dictionary knows, joined by AND. An empty
        /// operator list writes no WHERE.
        /// </summary>
        protected virtual string CreateOperatorQuery(SqlQueryParameters sqlParameters)
        {
            CreateOperatorSubQuery(sqlParameters);

            StringBuilder sqlText = new StringBuilder();

            if (sqlParameters.Operadores.Any())
            {
                sqlText.Append(" WHERE ");

                var lastOperator = sqlParameters.Operadores.LastOrDefault();

                var lengthOp = sqlParameters.Operadores.Count - 1;
                var pos = 0;

                sqlParameters.Operadores.ForEach(o =>
                {
                    IDiccionarioElement element = DictionaryMapContext.Instance.GetDictionaryElement(o.Atributo);

                    if (element != null)
                    {
                        string columnSource = _multiPart ? element.TablaADD + "." + element.CampoADD : element.CampoADD;

                        switch (o.Operador)
                        {
                            case SqlParamConfig.EnumQueryOperador.Valor:

                                var equal = o.Condicion == SqlParamConfig.EnumQueryCondition.Diferente ? " != " : "=";
                                var value = ChangeValue(element.TipoDato, o.Valor, 1);
                                // On nullable columns, empty values become null tests: an empty
                                // value on a nullable int column gives 'col IS NULL'. A varchar
                                // value arrives already as '' and gives col=''.
                                value = EmptyValueConversion(columnSource, value, equal, element.Nullable);
                                sqlText.Append(value);
                                break;


                            case SqlParamConfig.EnumQueryOperador.Comodin:

                                var notLike = o.Condicion == SqlParamConfig.EnumQueryCondition.Diferente ? " NOT" : "";

                                // Quotes in the value are doubled and the value is wrapped in % on
                                // both sides; any % or _ inside it keeps its LIKE meaning.
                                sqlText.Append(columnSource + notLike + " LIKE '%" + EscapeLiteral(o.Valor) + "%'");
                                break;


                            case SqlParamConfig.EnumQueryOperador.Rango:

                                var notBetween = o.Condicion == SqlParamConfig.EnumQueryCondition.Diferente ? " NOT" : "";

                                // Valor holds 'low|high'. Low is rendered as range 1 and high as
                                // range 2, so date-only bounds d1|d2 give BETWEEN 'd1 00:00:00'
                                // AND 'd2 23:59:59', covering the whole last day.
                                var rangeValue = o.Valor.Split('|');

                                sqlText.Append(columnSource + notBetween + " BETWEEN " + ChangeValue(element.TipoDato, rangeValue[0], 1) +
                                               " AND " + ChangeValue(element.TipoDato, rangeValue[1], 2));
                                break;


                            case SqlParamConfig.EnumQueryOperador.InLista:

                                var notIn = o.Condicion == SqlParamConfig.EnumQueryCondition.Diferente ? " NOT" : "";

                                // Valor is a '|'-separated list, and each item is rendered as in
                                // equality. For example, 'a|b' on varchar gives IN('a','b').
                                var arrayValues = o.Valor.Split('|');

                                sqlText.Append(columnSource + notIn + " IN(");

                                for (int u = 0; u < arrayValues.Length; u++)
                                {
                                    sqlText.Append(ChangeValue(element.TipoDato, arrayValues[u], 1));
                                    if (u != arrayValues.Length - 1)
                                    {
                                        sqlText.Append(",");
                                    }
                                }

                                sqlText.Append(")");
                                break;

                            case SqlParamConfig.EnumQueryOperador.SubQuery:
                                var notInSubQuery = o.Condicion == SqlParamConfig.EnumQueryCondition.Diferente ? "NOT" : "";

                                // The dictionary indexer throws KeyNotFoundException when no
                                // subquery starts with this attribute.
                                sqlText.Append(string.Format("{0} {1} IN({2})", columnSource, notInSubQuery, _operationSubQuery[o.Atributo]));
                                break;
                        }

                        sqlText.Append(" ");

                        // Together these three tests write AND after every operator except the one
                        // at the last list position.
                        if (!o.Atributo.Equals(lastOperator.Atributo))
                        {
                            sqlText.Append(" AND ");
                        }
                        else if (!o.Valor.Equals(lastOperator.Valor))
                        {
                            sqlText.Append(" AND ");
                        }
                        else if (o.Atributo.Equals(lastOperator.Atributo) && pos != lengthOp)
                        {
                            sqlText.Append(" AND ");
                        }

                    }

                    // Counted also for operators the dictionary does not know, so pos tracks the
                    // list index.
                    pos++;
                });
            }

            return sqlText.ToString();
        }

        /// <summary>
        /// Turns a raw value into a literal by column type. varchar and nvarchar values are always
        /// quoted. Date types are quoted, with a time appended when the value has at most 10
        /// characters. Other non-blank values are quoted unless they parse as numbers. Blank values
        /// on non-text columns come back unchanged, e.g. '' on int stays ''.
        /// </summary>
        protected virtual string ChangeValue(string typeColumn, string value, int rangeNumber = 1)
        {
            string result = value;

            if (typeColumn.Trim().ToLower() == "varchar" || typeColumn.Trim().ToLower().Equals("nvarchar"))
            {
                result = "'" + EscapeLiteral(value) + "'";
            }
            else if (typeColumn.Trim().ToLower().Contains("date") && !String.IsNullOrWhiteSpace(value))
            {
                // rangeNumber 2 marks an upper bound, which gets the end of the day; any other
                // number gets midnight.
                if (rangeNumber == 2)
                {
                    if (value.Length <= 10)
                    {
                        // This literal is replaced: by today's date on the upper bound, and by the
                        // fixed value written below on the lower bound.
                        if (value.Equals("01/01/0001"))
                        {
                            value = DateTime.Now.ToString("dd-MM-yyyy");
                        }

                        result = "'" + EscapeLiteral(value) + " 23:59:59'";
                    }
                    else
                    {
                        result = "'" + EscapeLiteral(value) + "'";
                    }
                }
                else
                {
                    if (value.Length <= 10)
                    {
                        if (value.Equals("01/01/0001"))
                        {
                            value = "01-01-1900";
                        }

                        result = "'" + EscapeLiteral(value) + " 00:00:00'";
                    }
                    else
                    {
                        result = "'" + EscapeLiteral(value) + "'";
                    }
                }
            }
            else if (!String.IsNullOrWhiteSpace(value) && !IsNumericLiteral(value))
            {
                result = "'" + EscapeLiteral(value) + "'";
            }

            return result;
        }

        /// <summary>
        /// Parsed with the invariant culture and NumberStyles.Float, so '1.5' and '-2e3' stay bare
        /// while '1,5' and '1,000' get quoted.
        /// </summary>
        private static bool IsNumericLiteral(string value)
        {
            decimal number;
            return decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }

        /// <summary>
        /// Doubles single quotes so the value fits inside a '...' literal; null stays null.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Builds 'column op value'. When nullable == 1, an empty value turns = into IS NULL and !=
        /// into IS NOT NULL, and a numeric != takes the ISNULL form below.
        /// </summary>
        protected virtual string EmptyValueConversion(string columnName, string value, string equal, int nullable)
        {
            string clause = columnName + equal + value;
            if (nullable == 1)
            {
                if (value == string.Empty && (equal.Trim() == "="))
                {
                    clause = columnName + " IS NULL";
                }
                else if (value == string.Empty && (equal.Trim() == "!="))
                {
                    clause = columnName + " IS NOT NULL";
                }
                else
                {
                    double res;
                    // For "!=" on a nullable number, NULL is swapped for value+0.0001 so null rows
                    // still count as different, e.g. 5 gives ISNULL(col,5.0001) != 5. The number is
                    // read and written with the invariant culture, as ChangeValue reads it.
                    if ((value != string.Empty && (equal.Trim() == "!=") && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out res)))
                    {
                        clause = " ISNULL(" + columnName + "," + (res + 0.0001).ToString(CultureInfo.InvariantCulture) + ") " + equal + value;
                    }
                }
            }

            return clause;
        }

        /// <summary>
        /// Each subquery goes through CreateSQLQuery without the date-format prefix. It shares
        /// _tables, _multiPart and _operationSubQuery with this instance, so a subquery's own
        /// subqueries are built the same way.
        /// </summary>
        protected virtual void CreateOperatorSubQuery(SqlQueryParameters sqlParams)
        {
            if (sqlParams.CondicionSubQuery.Any())
            {
                sqlParams.CondicionSubQuery.ForEach(o =>
                {
                    string sqlText = CreateSQLQuery(o);
                    // Keyed by the subquery's first attribute; a later subquery with the same first
                    // attribute, in this query or an earlier one, replaces the earlier text.
                    _operationSubQuery[o.Atributos.FirstOrDefault().Atributo] = sqlText;
                });
            }
        }

        /// <summary>
        /// Sort columns are always written as table.column, with DESC when asked. text columns are
        /// cast to NVarchar(Max) because SQL Server cannot sort text, and a varchar UUID column is
        /// cast to varchar(36).
        /// </summary>
        protected virtual string CreateOrderByOperator(SqlQueryParameters sqlParams)
        {
            StringBuilder result = new StringBuilder(" ORDER BY ");
            string lastField = sqlParams.Order.Last().Field;

            sqlParams.Order.ForEach(o =>
            {
                IDiccionarioElement element = DictionaryMapContext.Instance.GetDictionaryElement(o.Field);
                if (element != null)
                {

                    if (element.TipoDato=="text")
                    {
                        result.Append("CAST(" + string.Format("{0}.{1}", element.TablaADD, element.CampoADD) + " as NVarchar(Max))");
                    }
                    else if (element.TipoDato.Equals("varchar") && element.CampoADD.Equals("UUID"))
                    {
                        result.Append("CAST(" + string.Format("{0}.{1}", element.TablaADD, element.CampoADD) + " as varchar(36))");
                    }
                    else
                    {
                        result.Append(string.Format("{0}.{1}", element.TablaADD, element.CampoADD));
                    }

                    if (o.OrderType == SqlParamConfig.EnumQueryOrder.DESC)
                    {
                        result.Append(" DESC");
                    }

                    // A comma follows each field unless its name equals the last field's. For
                    // example, A then B DESC gives ' ORDER BY t.a,t.b DESC'.
                    if (!o.Field.Equals(lastField))
                    {
                        result.Append(",");
                    }

                }
            });

            return result.ToString();
        }

        /// <summary>
        /// For each filter attribute whose table is not yet listed, adds the tables createTreeTable
        /// walks from it. The same CERTIFICADO and v_Expedientes exclusion as the SELECT list
        /// applies.
        /// </summary>
        protected virtual void operatorTreeTable(SqlQueryParameters sqlParameters)
        {
            if (sqlParameters.Operadores.Any())
            {
                sqlParameters.Operadores.ForEach(o =>
                {
                    IDiccionarioElement element = DictionaryMapContext.Instance.GetDictionaryElement(o.Atributo);

                    if (element != null && !_tables.Where(t => t.TableName == element.TablaADD).Any())
                    {
                        if (!(element.Documento.Equals("CERTIFICADO") || element.TablaADD.Equals("v_Expedientes")))
                        {
                            createTreeTable(element.TablaADD);
                        }
                    }

                });
            }
        }

        /// <summary>
        /// Lists the GuidDocument element's table, then walks from tableName toward it. Each step
        /// lists the table getDictionaryByTable returns and moves to the first TablaReferencia of
        /// GetTPrincipalTableJoins. For example, C to B to A, where A holds GuidDocument, lists A,
        /// C, B. A table already listed keeps its first Order.
        /// </summary>
        protected virtual void createTreeTable(string tableName)
        {
            IDiccionarioElement element = DictionaryMapContext.Instance.GetDictionaryElement("GuidDocument");
            if (!_tables.Where(t => t.TableName == element.TablaADD).Any())
            {
                _tables.Add(new TableJoinInfo() { TableName = element.TablaADD, Order = element.NivelTabla });
            }

            // The walk ends on reaching the GuidDocument table, or when no relation is left and
            // FirstOrDefault gives null.
            while (!element.TablaADD.Equals(tableName) && tableName != null)
            {
                IDiccionarioElement elementTable = DictionaryMapContext.Instance.getDictionaryByTable(tableName);
                var relationsTables = DictionaryMapContext.Instance.GetTPrincipalTableJoins(tableName);
                if (!_tables.Where(t => t.TableName == elementTable.TablaADD).Any())
                {
                    _tables.Add(new TableJoinInfo() { TableName = elementTable.TablaADD, Order = elementTable.NivelTabla });
                }

                tableName = relationsTables.Select(x => x.TablaReferencia).FirstOrDefault();
            }
        }


        /// <summary>
        /// Does for the sort fields what operatorTreeTable does for filters, so ORDER BY columns
        /// are reachable through the join chain.
        /// </summary>
        protected virtual void sortTreeTable(SqlQueryParameters sqlParameters)
        {
            if (sqlParameters.Order.Any())
            {
                sqlParameters.Order.ForEach(o =>
                {
                    IDiccionarioElement element = DictionaryMapContext.Instance.GetDictionaryElement(o.Field);

                    if (element != null && !_tables.Where(t => t.TableName == element.TablaADD).Any())
                    {
                        if (!(element.Documento.Equals("CERTIFICADO") || element.TablaADD.Equals("v_Expedientes")))
                        {
                            createTreeTable(element.TablaADD);
                        }
                    }

                });
            }

        }

    }
}
