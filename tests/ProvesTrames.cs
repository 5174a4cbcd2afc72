// Les trames: CComanda les fa, xifra i llegeix; SocketPacket les separa (feines 19 i 20 de jobs.md).
using System.Collections;
using Xunit;

namespace GARTEVEX.Drivers.Proves
{
    public class ProvesTrames
    {
        [Fact]
        public void SocketPacketSeparaLesTrames()
        {
            SocketPacket paquet = new SocketPacket();
            // An incomplete frame is kept until its closing ']' arrives; complete frames come back
            // in order, and the unfinished tail waits for the next call.
            paquet.afegirDadesRebudes("[TP=01|NOM=C1|BO");
            Assert.False(paquet.hiHaTrames());
            paquet.afegirDadesRebudes("TO=01][TP=01|NOM=C1|BOTO=02][TP=02");
            Assert.Equal(new ArrayList { "[TP=01|NOM=C1|BOTO=01]", "[TP=01|NOM=C1|BOTO=02]" }, paquet.retornarTrames());
            paquet.afegirDadesRebudes("|NOM=C1]");
            Assert.Equal(new ArrayList { "[TP=02|NOM=C1]" }, paquet.retornarTrames());
        }

        [Fact]
        public void ComandaTornaLaTramaQueLlegeix()
        {
            CComanda llegida = new CComanda();
            Assert.True(llegida.omplirComanda("[TP=00|NOM=C1|CLAU=k|NS=SN1|V=2.1]"));
            CComanda tornada = new CComanda();
            // Reading the encrypted frame gives back the same fields in the same order, and
            // retornarTrama(false) prints it unencrypted.
            Assert.True(tornada.omplirComanda(llegida.retornarTrama(true)));
            Assert.Equal("[TP=00|NOM=C1|CLAU=k|NS=SN1|V=2.1]", tornada.retornarTrama(false));
            Assert.Equal("SN1", tornada.retornarParametre(CComanda.ClausHashTable.CLAU_NUMSERIE));
        }

        [Fact]
        public void ComandaRefusaLesTramesSenseElsCampsDelTipus()
        {
            // Each type needs certain fields: NOM alone is not enough for types 00 and 01, and
            // type 02 needs NOM.
            Assert.False(new CComanda().omplirComanda("[TP=00|NOM=C1]"));
            Assert.False(new CComanda().omplirComanda("[TP=01|NOM=C1]"));
            Assert.False(new CComanda().omplirComanda("[TP=02]"));
        }

        [Fact]
        public void XifrarIDesxifrarSonInversos()
        {
            string trama = "[TP=03|AVIS=Hola, què tal?]";
            // The key goes in braces right after '[', and desxifrarTrama reads it from there;
            // non-ASCII text survives the round trip.
            string xifrada = CComanda.xifrarTrama(trama, "A7");
            Assert.StartsWith("[{A7}", xifrada);
            Assert.Equal(trama, CComanda.desxifrarTrama(xifrada));
            // Decryption also accepts the encrypted frame in lower case.
            Assert.Equal(trama, CComanda.desxifrarTrama(xifrada.ToLower()));
        }
    }
}
