/*
 * Holds one data-dictionary entry as a plain mutable record implementing IDiccionarioElement, so
 * it can be stored in DictionaryMap, which keeps such entries in a list in insertion order. Each
 * property only reads or writes its backing field, with no validation, conversion or change
 * notification. Eleven values are kept as text and three (IdItem, NivelTabla, Nullable) as
 * integers, so any numeric meaning of text values such as Longitud or Orden is left to callers to
 * parse.
 */
using System;
using ZenviNia.SQL.QM.Execution;
using ZenviNia.SQL.QM.ADD.Interface;

namespace ZenviNia.SQL.QM.ADD
{
    public class DictionayElement: IDiccionarioElement
    {
        private int _idItem;
        private string _campoADD;
        private string _etiqueta;
        private string _longitud;
        private string _agrupador;
        private string _tablaADD;
        private string _tipoDato;
        private int _nivelTabla;
        private string _documento;
        private string _descripcion;
        private string _orden;
        private string _suma;
        private string _visible;
        private int _nullable;

        /// <summary>
        /// Starts every text field at string.Empty and every integer at 0, so a fresh element never
        /// returns null from its getters; only an explicit null assignment through a setter can
        /// make one return null.
        /// </summary>
        public DictionayElement()
        {
            _idItem = 0;
            _campoADD = string.Empty;
            _etiqueta = string.Empty;
            _longitud = string.Empty;
            _agrupador = string.Empty;
            _tablaADD = string.Empty;
            _tipoDato = string.Empty;
            _nivelTabla = 0;
            _documento = string.Empty;
            _descripcion = string.Empty;
            _orden = string.Empty;
            _suma = string.Empty;
            _visible = string.Empty;
            _nullable = 0;
        }

        public string CampoADD
        {
            get
            {
                return _campoADD;
            }

            set
            {
                _campoADD = value;
            }
        }

        public string Etiqueta
        {
            get
            {
                return _etiqueta;
            }

            set
            {
                _etiqueta = value;
            }
        }

        /// <summary>
        /// IdItem defaults to 0 and nothing here enforces uniqueness; since this class does not
        /// override Equals, Contains and IndexOf on a DictionaryMap match DictionayElement
        /// instances by reference, not by IdItem.
        /// </summary>
        public int IdItem
        {
            get
            {
                return _idItem;
            }

            set
            {
                _idItem = value;
            }
        }

        /// <summary>
        /// Longitud is stored as text, so a length of 50 arrives as "50" and callers must parse it;
        /// an empty string is the unset value.
        /// </summary>
        public string Longitud
        {
            get
            {
                return _longitud;
            }

            set
            {
                _longitud = value;
            }
        }

        public string Agrupador
        {
            get
            {
                return _agrupador;
            }

            set
            {
                _agrupador = value;
            }
        }

        public string TablaADD
        {
            get
            {
                return _tablaADD;
            }

            set
            {
                _tablaADD = value;
            }
        }

        public string TipoDato
        {
            get
            {
                return _tipoDato;
            }

            set
            {
                _tipoDato = value;
            }
        }

        public int NivelTabla
        {
            get
            {
                return _nivelTabla;
            }

            set
            {
                _nivelTabla = value;
            }
        }

        public string Documento
        {
            get
            {
                return _documento;
            }

            set
            {
                _documento = value;
            }
        }

        public string Descripcion
        {
            get
            {
                return _descripcion;
            }

            set
            {
                _descripcion = value;
            }
        }

        public string Orden
        {
            get
            {
                return _orden;
            }

            set
            {
                _orden = value;
            }
        }

        public string Suma
        {
            get
            {
                return _suma;
            }

            set
            {
                _suma = value;
            }
        }

        public string Visible
        {
            get
            {
                return _visible;
            }

            set
            {
                _visible = value;
            }
        }

        /// <summary>
        /// Nullable is an integer starting at 0; the setter accepts any int and stores it
        /// unchanged.
        /// </summary>
        public int Nullable
        {
            get
            {
                return _nullable;
            }

            set
            {
                _nullable = value;
            }
        }
    }
}
