/*
 * Checks the state the shared fixture left in the DictionaryMapContext singleton: the dictionary
 * entries, the table relations and the success and failure counts from the wrong-password pass.
 * Nothing is configured here, so every assertion depends on the fixture constructor having already
 * run both ConfigDictionary calls.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ZenviNia.SQL.QM.Tests
{
    [Collection("Contexto")]
    public class DictionaryMapContextTests
    {
        private ContextoFixture _contexto;

        public DictionaryMapContextTests(ContextoFixture contexto)
        {
            _contexto = contexto;
        }

        [Fact]
        public void ConfigDictionaryCargaElDiccionarioYLasRelaciones()
        {
            DictionaryMapContext contexto = DictionaryMapContext.Instance;

            // The dictionary holds 15 entries in all, and entries can be looked up by attribute
            // name and by table name.
            Assert.Equal(15, contexto.Dictionay.Count);
            Assert.Equal("documentos", contexto.GetDictionaryElement("GuidDocument").TablaADD);
            Assert.Equal("IdConcepto", contexto.getDictionaryByTable("conceptos").Etiqueta);
            Assert.Equal(_contexto.ConnectionString, contexto.DataSources.DbConnection);

            // conceptos has exactly one parent relation, from its guiddocument column to
            // documentos.guiddocument; names come back lower case.
            var padre = Assert.Single(contexto.GetTPrincipalTableJoins("conceptos"));
            Assert.Equal(new[] { "conceptos", "guiddocument", "documentos", "guiddocument" },
                new[] { padre.TablaPadre, padre.ColumnaPadre, padre.TablaReferencia, padre.ColumnaRelacionada });
            Assert.Equal("impuestos", Assert.Single(contexto.GetRefTableJoins("conceptos")).TablaPadre);
            // Given impuestos and conceptos, GetTableRelatedOrder returns one relation per table,
            // with their TablaPadre values in that same order.
            Assert.Equal(new[] { "impuestos", "conceptos" },
                contexto.GetTableRelatedOrder(new List<string> { "impuestos", "conceptos" }).Select(r => r.TablaPadre));
        }

        [Fact]
        public void UnaClaveErroneaAvisaLaFallaLaRegistraYSeReintentaDespues()
        {
            // The first call loaded the dictionary (success) but not the relations (fail, one log
            // line); the second loaded the relations only.
            Assert.Equal(1, _contexto.ExitosConClaveErronea);
            Assert.Equal(1, _contexto.FallasConClaveErronea);
            // Splitting on '\n' with RemoveEmptyEntries drops the empty piece after the trailing
            // newline, so Assert.Single sees just the one logged line.
            string linea = Assert.Single(_contexto.BitacoraConClaveErronea.Split('\n', System.StringSplitOptions.RemoveEmptyEntries));
            Assert.Contains("LoadTableJoin", linea);
            Assert.Contains("password", linea);
            // The counters add up across both calls: 1 success plus 1 makes 2, and 1 failure plus
            // 0 stays 1.
            Assert.Equal(2, _contexto.Exitos);
            Assert.Equal(1, _contexto.Fallas);
        }
    }
}
