/*
 * Checks that an unknown op and a request with no op both get error replies.
 */
using Xunit;

namespace Office.Tests
{
    public class ProtocoleTests
    {
        [Fact]
        public void OperationInconnueOuAbsenteRepondUneErreur()
        {
            Assert.Equal("Opération Office inconnue", Appel.Erreur(new { op = "word_ouvrir" }));
            Assert.Equal("op requis", Appel.Erreur(new { source = "base.accdb" }));
        }
    }
}
