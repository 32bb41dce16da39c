using System;
using System.Collections.Generic;
using System.Data.SqlClient;

using ZenviNia.SQL.QM.ADD.Interface;

namespace ZenviNia.SQL.QM.ADD
{
    /// <summary>
    /// Lista de items de un diccionario
    /// </summary>
    public class DictionaryMap : IList<IDiccionarioElement>
    {

        /// <summary>
        /// Backing list; every member of this class delegates to it, so ordering, duplicates and
        /// null items follow List rules.
        /// </summary>
        private List<IDiccionarioElement> _this = default(List<IDiccionarioElement>);

        /// <summary>
        /// Constructor de la clase
        /// </summary>
        public DictionaryMap()
        {

            _this = new List<IDiccionarioElement>();
        }

        /// <summary>
        /// Indexador de la clase Diccionario
        /// </summary>
        public IDiccionarioElement this[int index]
        {
            get
            {
                return _this[index];
            }

            set
            {
                _this[index] = value;
            }
        }

        /// <summary>
        /// Cuenta los elementos del diccionario
        /// </summary>
        public int Count
        {
            get
            {
                return _this.Count;
            }
        }

        /// <summary>
        /// Indica si el diccionario es de solo lectura
        /// </summary>
        public bool IsReadOnly
        {
            // Always false; the list can be changed through Add, Insert, Remove and the indexer.
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Agrega elementos a la clase Diccionario
        /// </summary>
        public void Add(IDiccionarioElement item)
        {
            _this.Add(item);
        }

        /// <summary>
        /// Limpia elementos de diccionario
        /// </summary>
        public void Clear()
        {
            _this.Clear();
        }

        /// <summary>
        /// Retorna verdadero si el parametro item encuentra elemento en el diccionario
        /// </summary>
        public bool Contains(IDiccionarioElement item)
        {
            return _this.Contains(item);
        }

        /// <summary>
        /// Copia los elementos del diccionario a un arreglo
        /// </summary>
        public void CopyTo(IDiccionarioElement[] array, int arrayIndex)
        {
            _this.CopyTo(array, arrayIndex);
        }
        
        /// <summary>
        /// Enumerating while the list is changed throws InvalidOperationException, as with List.
        /// </summary>
        public IEnumerator<IDiccionarioElement> GetEnumerator()
        {
            return (IEnumerator<IDiccionarioElement>)_this.GetEnumerator();
        }

        public int IndexOf(IDiccionarioElement item)
        {
            return _this.IndexOf(item);
        }

        /// <summary>
        /// Index may equal Count to append; larger values throw.
        /// </summary>
        public void Insert(int index, IDiccionarioElement item)
        {
            _this.Insert(index, item);
        }

        /// <summary>
        /// Removes only the first matching item and returns false when none matches.
        /// </summary>
        public bool Remove(IDiccionarioElement item)
        {
            return _this.Remove(item);
        }

        public void RemoveAt(int index)
        {
            _this.RemoveAt(index);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return (System.Collections.IEnumerator)_this.GetEnumerator();
        }
    }
}
