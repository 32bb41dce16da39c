using Xunit;
using ZenviNia.SQL.QM;
using ZenviNia.SQL.QM.Config.DataSources;

namespace ZenviNia.SQL.QM.Tests
{
    [Collection("Contexto")]
    public class DictionaryMapContextTests
    {
        [Fact]
        public void ConfigDictionaryCargaElDiccionarioEmbebido()
        {
            DictionaryMapContext.Instance.ConfigDictionary(new ConfigQueryDataSource());

            var guid = DictionaryMapContext.Instance.GetDictionaryElement("GuidDocument");
            Assert.Equal("documentos", guid.TablaADD);
            Assert.Equal("IdConcepto", DictionaryMapContext.Instance.getDictionaryByTable("conceptos").Etiqueta);
        }
    }
}
