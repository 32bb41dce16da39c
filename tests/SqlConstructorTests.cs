/*
 * Builds SQL text from JSON query descriptions with SqlConstructor, using the data sources the
 * fixture loaded into DictionaryMapContext. The tests check the text exactly or in part, then run
 * it through SqlExecuter and compare the rows that come back. Most queries add Ordenado so that
 * the row order is fixed before rows are compared.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;
using ZenviNia.SQL.QM.Execution;

namespace ZenviNia.SQL.QM.Tests
{
    [Collection("Contexto")]
    public class SqlConstructorTests
    {
        /// <summary>
        /// This starts with a comma and ends with the closing brace, so JSON that has it appended
        /// must leave off its own final brace.
        /// </summary>
        private const string Ordenado = @",""Order"":[{""Field"":""Folio"",""OrderType"":""ASC""}]}";

        /// <summary>
        /// The fixture is never used here, but asking for it makes xUnit build ContextoFixture
        /// first, so the dictionary is loaded before any Build call.
        /// </summary>
        public SqlConstructorTests(ContextoFixture contexto)
        {
        }

        /// <summary>
        /// Assert.Single fails the test if Build returns no query or more than one.
        /// </summary>
        private static string Construir(string json)
        {
            return Assert.Single(SqlConstructor.Create().ConfigDataSource(DictionaryMapContext.Instance.DataSources).ConfigQuery(json).Build());
        }

        private static string[] Columna(string sql, string columna)
        {
            // Each cell is read as text; a DBNull cell becomes an empty string.
            return SqlExecuter.Instance.GetDataReader(sql).Rows.Cast<DataRow>().Select(r => r[columna].ToString()).ToArray();
        }

        [Fact]
        public void ConstruyeUnaTablaConOrdenDescendenteYLaEjecuta()
        {
            string sql = Construir(@"{""Atributos"":[{""Atributo"":""Folio""},{""Atributo"":""Total""}],""Order"":[{""Field"":""Folio"",""OrderType"":""DESC""}]}");

            // Every column is qualified by its table and aliased by its attribute name, and the
            // text is prefixed with SET DATEFORMAT dmy.
            Assert.Equal("SET DATEFORMAT dmy; SELECT documentos.Folio Folio,documentos.Total Total FROM  documentos ORDER BY documentos.Folio DESC", sql);
            Assert.Equal(new[] { "B-001", "A-002", "A-001" }, Columna(sql, "Folio"));
        }

        [Fact]
        public void CadaCampoDelOrdenConservaSuDireccion()
        {
            // A field missing from the dictionary is skipped, as in the ORDER BY itself.
            string sql = Construir(@"{""Atributos"":[{""Atributo"":""Folio""}],""Order"":[{""Field"":""NoExiste"",""OrderType"":""ASC""},{""Field"":""Descuento"",""OrderType"":""DESC""},{""Field"":""Folio"",""OrderType"":""ASC""}]}");

            // NoExiste is left out, DESC is kept, and an ASC field is written with no direction
            // keyword.
            Assert.EndsWith(" ORDER BY documentos.Descuento DESC,documentos.Folio", sql);
            // NULLs sort first when descending on PostgreSQL, so A-002 (descuento 50) comes last.
            Assert.Equal(new[] { "A-001", "B-001", "A-002" }, Columna(sql, "Folio"));
        }

        [Fact]
        public void OrdenaTextoYUuidConvertidos()
        {
            string sql = Construir(@"{""Atributos"":[{""Atributo"":""Folio""}],""Order"":[{""Field"":""Observaciones"",""OrderType"":""ASC""},{""Field"":""UUID"",""OrderType"":""ASC""}]}");

            // Observaciones is cast to NVarchar(Max) and UUID to varchar(36) before sorting.
            Assert.EndsWith(" ORDER BY CAST(documentos.Observaciones as NVarchar(Max)),CAST(documentos.UUID as varchar(36))", sql);
            // B-001, whose observaciones is NULL, sorts last.
            Assert.Equal(new[] { "A-002", "A-001", "B-001" }, Columna(sql, "Folio"));
        }

        [Fact]
        public void UnaColumnaDosNivelesAbajoUneLasTablasHastaElDocumento()
        {
            string sql = Construir(@"{""Atributos"":[{""Atributo"":""Folio""},{""Atributo"":""Impuesto""}]" + Ordenado);

            // Impuesto belongs to impuestos, two levels below documentos, so the builder follows
            // the loaded relations through conceptos to reach documentos.
            Assert.Contains("FROM  documentos LEFT JOIN conceptos ON conceptos.guiddocument = documentos.guiddocument" +
                " LEFT JOIN impuestos ON impuestos.idconcepto = conceptos.idconcepto", sql);
            // Each impuestos row gives one result row, so with Folio order B-001 is the one with
            // ISR.
            Assert.Equal(new[] { "IVA", "IVA", "ISR" }, Columna(sql, "Impuesto"));
        }

        /// <summary>
        /// Each case puts its operator objects into the Operadores array and expects the folios
        /// that survive, joined by commas in Folio order. An empty Valor tests for NULL descuento.
        /// Rango and InLista split Valor on '|', with dates given as dd-mm-yyyy. Two operators must
        /// both hold. An operator on an attribute missing from the dictionary is skipped.
        /// </summary>
        [Theory]
        [InlineData(@"{""Atributo"":""Folio"",""Operador"":""Valor"",""Condicion"":""Igual"",""Valor"":""A-002""}", "A-002")]
        [InlineData(@"{""Atributo"":""Folio"",""Operador"":""Valor"",""Condicion"":""Diferente"",""Valor"":""A-002""}", "A-001,B-001")]
        [InlineData(@"{""Atributo"":""Descuento"",""Operador"":""Valor"",""Condicion"":""Igual"",""Valor"":""""}", "A-001,B-001")]
        [InlineData(@"{""Atributo"":""Descuento"",""Operador"":""Valor"",""Condicion"":""Diferente"",""Valor"":""""}", "A-002")]
        [InlineData(@"{""Atributo"":""Descuento"",""Operador"":""Valor"",""Condicion"":""Diferente"",""Valor"":""50""}", "A-001,B-001")]
        [InlineData(@"{""Atributo"":""Concepto"",""Operador"":""Comodin"",""Condicion"":""Igual"",""Valor"":""servicio""}", "A-001,B-001")]
        [InlineData(@"{""Atributo"":""Concepto"",""Operador"":""Comodin"",""Condicion"":""Diferente"",""Valor"":""servicio""}", "A-002")]
        [InlineData(@"{""Atributo"":""Fecha"",""Operador"":""Rango"",""Condicion"":""Igual"",""Valor"":""01-03-2024|31-03-2024""}", "A-001,A-002")]
        [InlineData(@"{""Atributo"":""Fecha"",""Operador"":""Rango"",""Condicion"":""Diferente"",""Valor"":""01-03-2024|31-03-2024""}", "B-001")]
        [InlineData(@"{""Atributo"":""Folio"",""Operador"":""InLista"",""Condicion"":""Igual"",""Valor"":""A-001|B-001""}", "A-001,B-001")]
        [InlineData(@"{""Atributo"":""Folio"",""Operador"":""InLista"",""Condicion"":""Diferente"",""Valor"":""A-001|B-001""}", "A-002")]
        [InlineData(@"{""Atributo"":""Folio"",""Operador"":""Valor"",""Condicion"":""Diferente"",""Valor"":""A-001""},{""Atributo"":""Cantidad"",""Operador"":""Valor"",""Condicion"":""Igual"",""Valor"":""2""}", "B-001")]
        [InlineData(@"{""Atributo"":""NoExiste"",""Operador"":""Valor"",""Condicion"":""Igual"",""Valor"":""x""},{""Atributo"":""Folio"",""Operador"":""Valor"",""Condicion"":""Igual"",""Valor"":""A-002""}", "A-002")]
        public void CadaOperadorFiltraLasFilasPedidas(string operadores, string folios)
        {
            string sql = Construir(@"{""Atributos"":[{""Atributo"":""Folio""}],""Operadores"":[" + operadores + "]" + Ordenado);

            Assert.Equal(folios, string.Join(",", Columna(sql, "Folio")));
        }

        [Fact]
        public void UnNumeroDistintoSeEscribeIgualEnUnaCulturaConComaDecimal()
        {
            CultureInfo cultura = CultureInfo.CurrentCulture;
            // In es-ES the decimal separator is a comma, and the test expects the same rows the
            // invariant-culture case returns.
            CultureInfo.CurrentCulture = new CultureInfo("es-ES");
            try
            {
                string sql = Construir(@"{""Atributos"":[{""Atributo"":""Folio""}],""Operadores"":[{""Atributo"":""Descuento"",""Operador"":""Valor"",""Condicion"":""Diferente"",""Valor"":""50""}]" + Ordenado);

                Assert.Equal(new[] { "A-001", "B-001" }, Columna(sql, "Folio"));
            }
            finally
            {
                // The culture is restored even on failure, because the other tests in this
                // collection run one after another on the same settings.
                CultureInfo.CurrentCulture = cultura;
            }
        }

        [Fact]
        public void UnaSubconsultaFiltraPorLasFilasQueDevuelve()
        {
            // The SubQuery operator has an empty Valor. Its inner query comes from
            // CondicionSubQuery, which selects GuidDocument for documents that have an ISR tax.
            string json = @"{""Atributos"":[{""Atributo"":""Folio""}],
                ""Operadores"":[{""Atributo"":""GuidDocument"",""Operador"":""SubQuery"",""Condicion"":""Igual"",""Valor"":""""}],
                ""CondicionSubQuery"":[{""Atributos"":[{""Atributo"":""GuidDocument""}],
                    ""Operadores"":[{""Atributo"":""Impuesto"",""Operador"":""Valor"",""Condicion"":""Igual"",""Valor"":""ISR""}]}]" + Ordenado;

            // A second query with a subquery on the same first attribute builds the same text.
            string[] consultas = SqlConstructor.Create().ConfigDataSource(DictionaryMapContext.Instance.DataSources).ConfigQuery(json).ConfigQuery(json).Build().ToArray();
            // The two ConfigQuery calls queue two queries, so Build returns two texts, and the
            // test expects them to be identical.
            string sql = consultas[0];
            Assert.Equal(new[] { sql, sql }, consultas);
            // The outer GuidDocument is compared with IN against the inner SELECT, which reaches
            // impuestos through LEFT JOINs.
            Assert.Contains("documentos.GuidDocument  IN(SELECT documentos.GuidDocument GuidDocument FROM  documentos LEFT JOIN", sql);
            // B-001 is the only document with ISR, as the join test above shows.
            Assert.Equal(new[] { "B-001" }, Columna(sql, "Folio"));
        }

        [Fact]
        public void CertificadosYExpedientesSeConsultanSolos()
        {
            string certificados = Construir(@"{""Atributos"":[{""Atributo"":""NumeroCertificado""}],""Order"":[{""Field"":""NumeroCertificado"",""OrderType"":""ASC""}]}");
            string expedientes = Construir(@"{""Atributos"":[{""Atributo"":""Expediente""}],""Order"":[{""Field"":""Expediente"",""OrderType"":""ASC""}]}");

            // Neither attribute is related to documentos, so each FROM names only its own table,
            // and no join is added.
            Assert.Contains("FROM  certificados ORDER BY", certificados);
            Assert.Contains("FROM  v_Expedientes ORDER BY", expedientes);
            Assert.Equal(new[] { "C-100", "C-200" }, Columna(certificados, "NumeroCertificado"));
            Assert.Equal(new[] { "EXP-A-001", "EXP-A-002", "EXP-B-001" }, Columna(expedientes, "Expediente"));
        }

        [Fact]
        public void IncludeFromFileConstruyeLoMismoQueConfigQuery()
        {
            string json = @"{""Atributos"":[{""Atributo"":""Concepto""}],""Operadores"":[{""Atributo"":""Folio"",""Operador"":""Valor"",""Condicion"":""Igual"",""Valor"":""A-001""}]}";
            // The file is written under XmlFiles, the temp path from the fixture, but
            // IncludeFromFile is given only the bare name.
            string archivo = Path.GetRandomFileName() + ".json";
            File.WriteAllText(Path.Combine(DictionaryMapContext.Instance.DataSources.XmlFiles, archivo), json);

            string desdeArchivo = Assert.Single(SqlConstructor.Create().ConfigDataSource(DictionaryMapContext.Instance.DataSources).IncludeFromFile(archivo).Build());

            Assert.Equal(Construir(json), desdeArchivo);
            // A-001 has a single concept.
            Assert.Equal(new[] { "Servicio de consultoria" }, Columna(desdeArchivo, "Concepto"));
        }
    }
}
