/*
 * Declares the fourteen read-write properties of a data-dictionary entry; DictionaryMap stores
 * entries through this interface, and DictionayElement implements it with field-backed properties
 * defaulting to empty strings and zero.
 */
using System;

namespace ZenviNia.SQL.QM.ADD.Interface
{
    public interface IDiccionarioElement
    {
        int IdItem { get; set; }
        string Etiqueta { get; set; }
        string Agrupador { get; set; }
        string TipoDato { get; set; }
        string Longitud { get; set; }
        string TablaADD { get; set; }
        string CampoADD { get; set; }
        int NivelTabla { get; set; }
        string Documento { get; set; }
        string Descripcion { get; set; }
        string Orden { get; set; }
        string Suma { get; set; }
        string Visible { get; set; }
        int Nullable { get; set; }



    }
}
