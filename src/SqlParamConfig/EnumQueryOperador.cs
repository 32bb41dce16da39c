/*
 * Enumerations for a query description's WHERE operator kind, equal-or-different condition and
 * ORDER BY direction.
 */
namespace ZenviNia.SQL.QM.SqlParamConfig
{
    public enum EnumQueryOperador
    {
        Valor,
        Comodin,
        Rango,
        InLista,
        SubQuery
    }

    public enum EnumQueryCondition
    {
        Igual,
        Diferente
    }

    public enum EnumQueryOrder
    {
        ASC,
        DESC
    }
}
