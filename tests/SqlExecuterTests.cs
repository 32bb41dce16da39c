/*
 * Exercises SqlExecuter's query, stored-procedure, connection-string and decoding methods against
 * the database the fixture configured. Calls without a connection string use the credentials the
 * singleton was last configured with; others pass the fixture's string explicitly. Errors from the
 * server are expected to come through as SqlException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Xunit;
using ZenviNia.SQL.QM.Execution;

namespace ZenviNia.SQL.QM.Tests
{
    [Collection("Contexto")]
    public class SqlExecuterTests
    {
        /// <summary>
        /// Ordering by folio makes Rows[1] the A-002 row.
        /// </summary>
        private const string Documentos = "SELECT folio, fecha, total, descuento FROM documentos ORDER BY folio";
        private ContextoFixture _contexto;

        public SqlExecuterTests(ContextoFixture contexto)
        {
            _contexto = contexto;
        }

        [Fact]
        public void GetDataReaderDevuelveFilasConColumnasTipadas()
        {
            DataTable tabla = SqlExecuter.Instance.GetDataReader(Documentos);

            Assert.Equal(new[] { typeof(string), typeof(DateTime), typeof(decimal), typeof(decimal) },
                tabla.Columns.Cast<DataColumn>().Select(c => c.DataType));
            // The query names the column fecha, but DataTable matches column names
            // case-insensitively when there is no exact match, so "Fecha" finds it.
            Assert.Equal(new DateTime(2024, 3, 31, 18, 30, 0), tabla.Rows[1]["Fecha"]);
            Assert.Equal(DBNull.Value, tabla.Rows[0]["Descuento"]);
            Assert.Equal(50.00m, tabla.Rows[1]["Descuento"]);
            // Three calls with the same query, through different methods and connection paths,
            // each return 3 rows.
            Assert.Equal(3, SqlExecuter.Instance.ExecuteQueryText(Documentos).Rows.Count);
            Assert.Equal(3, SqlExecuter.Instance.GetDataReader(Documentos, _contexto.ConnectionString).Rows.Count);
        }

        [Fact]
        public void ExecuteNonQueryCorreElProcedimientoConSusParametros()
        {
            // ExecuteNonQuery gives the affected count back as a string.
            string resultado = SqlExecuter.Instance.ExecuteNonQuery("actualizar_total",
                new List<IDataParameter> { new SqlParameter("@p_folio", "A-002"), new SqlParameter("@p_total", 600.50m) });

            // A PostgreSQL CALL reports no row count, so SqlClient gives -1, as under SET NOCOUNT ON.
            Assert.Equal("-1", resultado);
            DataRow fila = SqlExecuter.Instance.GetDataReader(Documentos).Rows[1];
            Assert.Equal("A-002", fila["folio"]);
            Assert.Equal(600.50m, fila["total"]);
        }

        [Fact]
        public void ExecuteStoredProcWithResultsDevuelveLasFilasYLosValoresDeSalida()
        {
            DataTable filas = SqlExecuter.Instance.ExecuteStoredProcWithResults("buscar_conceptos",
                new List<IDataParameter> { new SqlParameter("@p_folio", "A-%") });
            Dictionary<string, object> salida;
            // This overload adds output parameters and an explicit connection, and fills salida
            // with the output values keyed by parameter name.
            DataTable conSalida = SqlExecuter.Instance.ExecuteStoredProcWithResults("buscar_conceptos",
                new List<IDataParameter> { new SqlParameter("@p_folio", "B-%") },
                new List<IDataParameter> { new SqlParameter("@p_numero", SqlDbType.Int) { Direction = ParameterDirection.Output } },
                _contexto.ConnectionString, out salida);

            Assert.Equal(new object[] { "Servicio de consultoria", "Licencia anual" }, filas.Rows.Cast<DataRow>().Select(r => r["descripcion"]));
            Assert.Equal("Servicio de soporte", Assert.Single(conSalida.Rows.Cast<DataRow>())["descripcion"]);
            // @p_numero comes back as 1, matching the single B row.
            Assert.Equal(1, salida["@p_numero"]);
        }

        [Fact]
        public void CreateConnectionStringAbreConLasCredencialesConfiguradas()
        {
            string conexion = SqlExecuter.Instance.CreateConnectionString("qm");

            // The password is qm, from the fixture's last ConfigConnectionString call, not the
            // wrong one set before it.
            Assert.Equal("Data Source=" + ContextoFixture.Servidor + ";Initial Catalog=qm;User ID=qm;Password=qm", conexion);
            Assert.Equal(3, SqlExecuter.Instance.GetDataReader(Documentos, conexion).Rows.Count);
            // DecodeValue turns XML entities back into characters and turns null into an empty
            // string.
            Assert.Equal("a&b<c>", SqlExecuter.Instance.DecodeValue("a&amp;b&lt;c&gt;"));
            Assert.Equal(string.Empty, SqlExecuter.Instance.DecodeValue(null));
        }

        [Fact]
        public void LosErroresDeLaBaseLleganComoSqlException()
        {
            SqlException consulta = Assert.Throws<SqlException>(() => SqlExecuter.Instance.GetDataReader("SELECT folio FROM no_existe"));
            SqlException procedimiento = Assert.Throws<SqlException>(() =>
                SqlExecuter.Instance.ExecuteNonQuery("no_existe", new List<IDataParameter>(), _contexto.ConnectionString));
            // Only the password changes, so the failure comes from logging in rather than from the
            // server address.
            string conexionErronea = _contexto.ConnectionString.Replace("Password=qm", "Password=otra");

            // The server's own message is carried in the exception.
            Assert.Contains("\"no_existe\" does not exist", consulta.Message);
            Assert.Contains("no_existe() does not exist", procedimiento.Message);
            Assert.Throws<SqlException>(() => SqlExecuter.Instance.GetDataReader(Documentos, conexionErronea));
        }
    }
}
