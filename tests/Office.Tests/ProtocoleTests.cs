using System.Collections.Generic;
using Xunit;

namespace Office.Tests
{
    public class ProtocoleTests
    {
        [Fact]
        public void OperationInconnueOuAbsenteRepondUneErreur()
        {
            Dictionary<string, object> reponse;
            Assert.Equal(1, Appel.Lancer(new { op = "word_ouvrir" }, out reponse));
            Assert.Equal(false, reponse["ok"]);
            Assert.Equal("Opération Office inconnue", reponse["error"]);

            Assert.Equal(1, Appel.Lancer(new { source = "base.accdb" }, out reponse));
            Assert.Equal("op requis", reponse["error"]);
        }
    }
}
