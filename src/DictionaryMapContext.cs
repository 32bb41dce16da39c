/*
 * Keeps one shared context per process that loads a data dictionary from an embedded CSV resource
 * and the foreign-key relations of a SQL Server database, then answers lookups against both.
 * ConfigDictionary stores the data source configuration and, under a lock, runs each load only
 * while its collection is still empty, so later calls do not reload. Both loads report through the
 * same success and fail events, and their exceptions are logged and turned into the fail event
 * instead of propagating. TableJoinConnectionString must be set before ConfigDictionary for the
 * relations to load; while it is empty, that load is skipped and is retried on a later call.
 */
namespace ZenviNia.SQL.QM
{
    #region Using
    using ADD;
    using ADD.Interface;
    using Config.DataSources;
    using Helper;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using TableJoin;
    #endregion

    public class DictionaryMapContext
    {
        #region Instance
        /// <summary>
        /// Volatile so that a thread passing the unlocked null check in Instance sees a fully
        /// constructed object published by another thread.
        /// </summary>
        private static volatile DictionaryMapContext instance;
        /// <summary>
        /// syncRoot guards only creation of the instance, while syncLock serializes
        /// ConfigDictionary calls.
        /// </summary>
        private static object syncRoot = new Object();
        private static object syncLock = new Object();
        #endregion

        #region Properties
        /// <summary>
        /// Returns one row per column pair of every foreign key, ordered by parent table and column
        /// position, so a composite key produces several consecutive rows.
        /// </summary>
        private const string _tableRelations = @"SELECT fk.name LlaveFK,tp.name TablaPadre,cp.name ColumnaPadre,cp.column_id ColumnaID,
                                                tr.name TablaReferencia,cr.name ColumnaRelacionada FROM sys.foreign_keys fk
                                                INNER JOIN sys.tables tp ON fk.parent_object_id = tp.object_id INNER JOIN
                                                sys.tables tr ON fk.referenced_object_id = tr.object_id INNER JOIN 
                                                sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.object_id INNER JOIN 
                                                sys.columns cp ON fkc.parent_column_id = cp.column_id AND fkc.parent_object_id = cp.object_id
                                                INNER JOIN sys.columns cr ON fkc.referenced_column_id = cr.column_id 
                                                AND fkc.referenced_object_id = cr.object_id ORDER BY tp.name, cp.column_id";
        private ConfigQueryDataSource _configDataSources;
        private DictionaryMap _dictionaryMap;
        private IList<TableJoinAttribute> _tableJoinList;
        private string _tableJoinConnectionString;
        #endregion

        #region Constructor
        private DictionaryMapContext()
        {
            _configDataSources = new ConfigQueryDataSource();
            _dictionaryMap = new DictionaryMap();
            _tableJoinList = new List<TableJoinAttribute>();
        }

        /// <summary>
        /// Crea una instancia del tipo DictionaryMapContext con el patron Singleton
        /// </summary>
        public static DictionaryMapContext Instance
        {
            get
            {
                // The outer check avoids taking the lock on every read; the inner check catches an
                // instance created by another thread while this one waited for the lock.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new DictionaryMapContext();
                        }
                    }
                }
                return instance;
            }
        }
        #endregion

        #region Public Methods
        public ConfigQueryDataSource DataSources
        {
            get { return _configDataSources; }
        }

        public string TableJoinConnectionString
        {
            get { return _tableJoinConnectionString; }
            set { _tableJoinConnectionString = value; }
        }

        /// <summary>
        /// Assigning a map that already has elements makes ConfigDictionary skip the CSV load,
        /// because loading only happens while the map is empty.
        /// </summary>
        public DictionaryMap Dictionay
        {
            get { return _dictionaryMap; }
            set { _dictionaryMap = value; }
        }

        /// <summary>
        /// Configura el diccionario de datos
        /// </summary>
        /// <param name="configDataSouce"></param>
        public void ConfigDictionary(ConfigQueryDataSource configDataSouce)
        {
            lock (syncLock)
            {
                _configDataSources = configDataSouce;

                // If the CSV load fails partway, the rows added before the error stay in the map,
                // so Any is true and later calls never retry the load.
                if (!_dictionaryMap.Any())
                    LoadDictionary();

                // LoadTableJoin clears the list before loading, so a failed or skipped load leaves
                // it empty and the next call tries again.
                if (!_tableJoinList.Any())
                    LoadTableJoin();
            }
        }

        /// <summary>
        /// Carga el diccionario desde un archivo csv
        /// </summary>
        private void LoadDictionary()
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                // The resource name is built from the assembly's simple name, so an assembly named
                // X looks for X.DictionarySrc.DiccionarioDatos.csv.
                var resourceName = String.Format("{0}.DictionarySrc.{1}", assembly.GetName().Name, "DiccionarioDatos.csv");

                // A missing resource yields a null stream, and the StreamReader constructor throws
                // on it, which lands in the catch below.
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        String line = reader.ReadLine();

                        // The first line is parsed before the emptiness check, so a resource with
                        // no lines makes line null and Split throws; the catch then logs it and
                        // raises the fail event. Reading also stops at the first blank line,
                        // ignoring any rows after it.
                        do
                        {
                            // Fields are split on plain commas with no quoting, so a value
                            // containing a comma shifts every later column. Each row needs at
                            // least 14 fields, and fields 0, 7 and 8 must parse as integers.
                            // Because the first line is parsed as data, a header row would fail
                            // int.Parse.
                            string[] campos = line.Split(',');

                            _dictionaryMap.Add(new DictionayElement
                            {
                                IdItem = int.Parse(campos[0]),
                                Etiqueta = campos[1].Trim(),
                                Descripcion = campos[2].Trim(),
                                CampoADD = campos[3].Trim(),
                                TablaADD = campos[4].Trim(),
                                TipoDato = campos[5].Trim(),
                                Longitud = campos[6].Trim(),
                                NivelTabla = int.Parse(campos[7]),
                                Nullable = int.Parse(campos[8]),
                                Documento = campos[9].Trim(),
                                Visible = campos[10].Trim(),
                                Agrupador = campos[11].Trim(),
                                Orden = campos[12].Trim(),
                                Suma = campos[13].Trim()
                            });

                            line = reader.ReadLine();
                        }
                        while (!String.IsNullOrEmpty(line));

                        //informa que se logro completar el mapeo
                        OnLoadDictionaySuccess(this, new EventArgs());
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the failing method's name with the exception message before raising the
                // fail event.
                SaciLog.Logger.Write(new SaciLog.LogEntry(String.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, ex.Message), "Exception", 0, 1, TraceEventType.Error, "DictionaryMapContext"));
                //informa que a ocurrido un error en la carga
                OnLoadDictionaryFail(this, new EventArgs());
            }
        }

        /// <summary>
        /// Obtiene un elemento del diccionario de datos por su concepto
        /// </summary>
        /// <param name="Concept"></param>
        /// <returns></returns>
        public IDiccionarioElement GetDictionaryElement(String Concept)
        {
            // The match is ordinal and case-sensitive; the first element with that label is
            // returned, or null when none matches.
            return _dictionaryMap.Where(c => c.Etiqueta.Equals(Concept, StringComparison.Ordinal)).FirstOrDefault();
        }

        private void OnLoadDictionaySuccess(object sender, EventArgs args)
        {
            // The null check lets the load run when nothing has subscribed.
            if (OnLoadDictionaySuccessEventHandler != null)
                OnLoadDictionaySuccessEventHandler(sender, args);
        }

        private void OnLoadDictionaryFail(object sender, EventArgs args)
        {
            if (OnLoadDictionaryFailEventHandler != null)
                OnLoadDictionaryFailEventHandler(sender, args);
        }

        private void LoadTableJoin()
        {
            // Clearing first means a failure below leaves no stale relations from an earlier load.
            _tableJoinList.Clear();
            try
            {
                // With no connection string nothing is queried and neither event fires.
                if (!String.IsNullOrEmpty(_tableJoinConnectionString))
                {
                    using (SqlConnection connection = new SqlConnection(_tableJoinConnectionString))
                    {
                        connection.Open();

                        SqlCommand cmd = connection.CreateCommand();
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandText = _tableRelations;
                        IDataReader reader = cmd.ExecuteReader();

                        // Replaces the list with a new collection built from the reader rows.
                        _tableJoinList = MapDataHelper.MapDataToBusinessEntityCollection<TableJoinAttribute>(reader);
                    }
                    //informa que se logro completar el mapeo
                    OnLoadDictionaySuccess(this, new EventArgs());
                }
            }
            catch (Exception ex)
            {
                SaciLog.Logger.Write(new SaciLog.LogEntry(String.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, ex.Message), "Exception", 0, 1, TraceEventType.Error, "DictionaryMapContext"));
                //informa que a ocurrido un error en la carga
                OnLoadDictionaryFail(this, new EventArgs());
            }
        }

        public IList<TableJoinAttribute> GetTPrincipalTableJoins(String tableName)
        {
            // Returns the relations in which the table is the child side that holds the foreign
            // key, compared case-sensitively.
            return _tableJoinList.Where(t => t.TablaPadre == tableName).ToList();
        }

        /// <summary>
        /// The result keeps the order of the input names, then the query order within each table.
        /// For example, ["B","A"] yields all of B's rows followed by all of A's, and a name listed
        /// twice adds its rows twice.
        /// </summary>
        public IList<TableJoinAttribute> GetTableRelatedOrder(List<String> tables)
        {
            IList<TableJoinAttribute> tablesRef = new List<TableJoinAttribute>();

            tables.ForEach(x => {
                _tableJoinList.Where(n => n.TablaPadre == x).ToList().ForEach(y => {
                    tablesRef.Add(y);
                });
            });

            return tablesRef;
        }

        public IList<TableJoinAttribute> GetRefTableJoins(String tableName)
        {
            // Returns the relations in which the table is the referenced side of the foreign key.
            return _tableJoinList.Where(t => t.TablaReferencia == tableName).ToList();
        }

        public IDiccionarioElement getDictionaryByTable(string tableName)
        {
            // Only the first dictionary element whose TablaADD matches is returned, even when
            // several rows belong to that table.
            return _dictionaryMap.Where(c => c.TablaADD.Equals(tableName, StringComparison.Ordinal)).FirstOrDefault();
        }
        #endregion

        #region Events
        /// <summary>
        /// Both loads raise these same events, so one ConfigDictionary call can fire success twice,
        /// or success then fail, and a subscriber cannot tell which load sent it.
        /// </summary>
        public event EventHandler OnLoadDictionaySuccessEventHandler;
        public event EventHandler OnLoadDictionaryFailEventHandler;
        #endregion
    }
}
