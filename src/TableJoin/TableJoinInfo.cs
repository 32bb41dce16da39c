/*
 * Names one table a statement needs, with its join level. SqlConstructor takes the lowest Order as
 * the FROM table and joins the rest in ascending Order.
 */
namespace ZenviNia.SQL.QM.TableJoin
{
    public class TableJoinInfo
    {
        private string _tableName;
        private int _order;

        public TableJoinInfo()
        {
            _tableName = string.Empty;
            _order = 0;
        }

        public string TableName
        {
            get { return _tableName; }
            set { _tableName = value; }
        }
        public int Order
        {
            get { return _order; }
            set { _order = value; }
        }
    }
}
