/*
 * Turns every row of an IDataReader into a new T by reflection. Public property names are indexed
 * once by their upper-cased form, and each column name is matched the same way. A matched writable
 * property receives the column value, or null when the column holds a database null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Reflection;

namespace ZenviNia.SQL.QM.Helper
{
    public static class MapDataHelper
    {
        public static List<T> MapDataToBusinessEntityCollection<T>(IDataReader dr) where T : new()
        {
            Type businessEntityType = typeof(T);
            List<T> entities = new List<T>();
            Hashtable hashtable = new Hashtable();
            PropertyInfo[] properties = businessEntityType.GetProperties();

            foreach (PropertyInfo info in properties)
            {
                // Upper-casing both sides makes the match case-insensitive. If two properties
                // differ only in case, the later one in GetProperties order wins.
                hashtable[info.Name.ToUpper()] = info;
            }

            while (dr.Read())
            {
                // Boxed once, so SetValue fills this object also when T is a struct.
                object newObject = new T();
                for (int index = 0; index < dr.FieldCount; index++)
                {
                    // A column with no matching property, or with a read-only one, is skipped.
                    PropertyInfo info = (PropertyInfo)hashtable[dr.GetName(index).ToUpper()];
                    if ((info != null) && info.CanWrite)
                    {
                        object value = dr.GetValue(index);


                        if (dr.IsDBNull(index))
                        {
                            info.SetValue(newObject, null, null);
                        }
                        else {
                            info.SetValue(newObject, value, null);
                        }
                    }
                }
                entities.Add((T)newObject);
            }
            // The reader is closed after the last row, so the caller gets back a reader it can no
            // longer read.
            dr.Close();

            return entities;
        }
    }
}
