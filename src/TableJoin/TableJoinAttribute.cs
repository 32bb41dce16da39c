/*
 * Describes one column pairing between two tables, which SqlConstructor writes as the join
 * condition TablaPadre.ColumnaPadre = TablaReferencia.ColumnaRelacionada. SqlConstructor picks
 * relations by matching TablaPadre and TablaReferencia against the tables it joins. Every property
 * starts as an empty string, not null, until it is set.
 */
namespace ZenviNia.SQL.QM.TableJoin
{
    public class TableJoinAttribute
    {
        private string _llaveFK;
        private string _tablaPadre;
        private string _columnaPadre;
        private string _tablaReferencia;
        private string _columnaRelacionada;

        public TableJoinAttribute()
        {
            _llaveFK = string.Empty;
            _tablaPadre = string.Empty;
            _columnaPadre = string.Empty;
            _tablaReferencia = string.Empty;
            _columnaRelacionada = string.Empty;
        }

        public string LlaveFK
        {
            get { return _llaveFK; }
            set { _llaveFK = value; }
        }
        public string TablaPadre
        {
            get { return _tablaPadre; }
            set { _tablaPadre = value; }
        }
        public string ColumnaPadre
        {
            get { return _columnaPadre; }
            set { _columnaPadre = value; }
        }
        public string TablaReferencia
        {
            get { return _tablaReferencia; }
            set { _tablaReferencia = value; }
        }
        public string ColumnaRelacionada
        {
            get { return _columnaRelacionada; }
            set { _columnaRelacionada = value; }
        }
    }
}
