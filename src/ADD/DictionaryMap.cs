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
        private List<IDiccionarioElement> _elementos;

        /// <summary>
        /// Constructor de la clase
        /// </summary>
        public DictionaryMap()
        {

            _elementos = new List<IDiccionarioElement>();
        }

        /// <summary>
        /// Indexador de la clase Diccionario
        /// </summary>
        public IDiccionarioElement this[int index]
        {
            get
            {
                return _elementos[index];
            }

            set
            {
                _elementos[index] = value;
            }
        }

        /// <summary>
        /// Cuenta los elementos del diccionario
        /// </summary>
        public int Count
        {
            get
            {
                return _elementos.Count;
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
            _elementos.Add(item);
        }

        /// <summary>
        /// Limpia elementos de diccionario
        /// </summary>
        public void Clear()
        {
            _elementos.Clear();
        }

        /// <summary>
        /// Retorna verdadero si el parametro item encuentra elemento en el diccionario
        /// </summary>
        public bool Contains(IDiccionarioElement item)
        {
            return _elementos.Contains(item);
        }

        /// <summary>
        /// Copia los elementos del diccionario a un arreglo
        /// </summary>
        public void CopyTo(IDiccionarioElement[] array, int arrayIndex)
        {
            _elementos.CopyTo(array, arrayIndex);
        }
        
        /// <summary>
        /// Enumerating while the list is changed throws InvalidOperationException, as with List.
        /// </summary>
        public IEnumerator<IDiccionarioElement> GetEnumerator()
        {
            return _elementos.GetEnumerator();
        }

        public int IndexOf(IDiccionarioElement item)
        {
            return _elementos.IndexOf(item);
        }

        /// <summary>
        /// Index may equal Count to append; larger values throw.
        /// </summary>
        public void Insert(int index, IDiccionarioElement item)
        {
            _elementos.Insert(index, item);
        }

        /// <summary>
        /// Removes only the first matching item and returns false when none matches.
        /// </summary>
        public bool Remove(IDiccionarioElement item)
        {
            return _elementos.Remove(item);
        }

        public void RemoveAt(int index)
        {
            _elementos.RemoveAt(index);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _elementos.GetEnumerator();
        }
    }
}
