/*
 * Runs a plain query over the fixture's connection string and maps each row onto a Documento with
 * MapDataHelper. It checks that columns match properties by name regardless of case and that NULL
 * cells map to null.
 */
using System.Data.SqlClient;
using Xunit;
using ZenviNia.SQL.QM.Helper;

namespace ZenviNia.SQL.QM.Tests
{
    [Collection("Contexto")]
    public class MapDataHelperTests
    {
        private ContextoFixture _contexto;

        public MapDataHelperTests(ContextoFixture contexto)
        {
            _contexto = contexto;
        }

        /// <summary>
        /// The query's columns are lower case while these properties are not, and there is no Fecha
        /// property, so the fecha column must be passed over without error.
        /// </summary>
        public class Documento
        {
            public string Folio { get; set; }
            public decimal? Descuento { get; set; }
            public string Observaciones { get; set; }
        }

        [Fact]
        public void MapeaLasFilasPorNombreDeColumnaSinImportarMayusculas()
        {
            using (SqlConnection conexion = new SqlConnection(_contexto.ConnectionString))
            {
                conexion.Open();
                SqlCommand comando = conexion.CreateCommand();
                comando.CommandText = "SELECT folio, descuento, fecha, observaciones FROM documentos ORDER BY folio";

                var documentos = MapDataHelper.MapDataToBusinessEntityCollection<Documento>(comando.ExecuteReader());

                Assert.Equal(new[] { "A-001", "A-002", "B-001" }, documentos.ConvertAll(d => d.Folio));
                // A-001 has a NULL descuento, which becomes null in the nullable decimal.
                Assert.Null(documentos[0].Descuento);
                Assert.Equal(50.00m, documentos[1].Descuento);
                Assert.Null(documentos[2].Observaciones);
            }
        }
    }
}
