// Els mandos connectats per TCP: login, botons, llistes i missatges (feines 8 a 12 i 15 a 18 de jobs.md).
using System.Collections;
using System.Threading;
using Xunit;

namespace GARTEVEX.Drivers.Proves
{
    public class ProvesMandos : ProvesAmbDriver
    {
        public ProvesMandos() : base(15120, "239.255.77.2", 15121) { }

        [Fact]
        public void LoginRespostesSegonsUsuariIClau()
        {
            Iniciar();
            // The buyer count given here, 3, comes back as NCOMP in the login reply.
            Assert.Equal(0, driver.AfegirUsuari("C1", "k", "CA", 3));
            Assert.Equal("[TP=00|R=N|MSG=ERROR]", NouMando().Entrar("00", "C1", "dolenta"));
            Assert.Equal("[TP=00|R=N|MSG=USER ERROR]", NouMando().Entrar("00", "C9", "k"));
            Mando primer = NouMando();
            Assert.StartsWith("[TP=00|R=Y|NCOMP=3|", primer.Entrar("00", "C1", "k"));

            Mando segon = NouMando();
            // A second device can log in as a user who is already connected, and messages for C1
            // then reach this newer device.
            Assert.StartsWith("[TP=00|R=Y|NCOMP=3|", segon.Entrar("00", "C1", "k"));
            Assert.Equal(0, driver.EnviarSoMando("C1", "s1"));
            Assert.Equal("[TP=07|SO=s1]", segon.Llegir());
            // A wrong password is still refused while C1 is logged in twice.
            Assert.Equal("[TP=00|R=N|MSG=ERROR]", NouMando().Entrar("00", "C1", "dolenta"));
            primer.Dispose();
            // This gives the driver time to notice that the first connection has closed; the sound
            // must still reach the second device.
            Thread.Sleep(500);
            Assert.Equal(0, driver.EnviarSoMando("C1", "s2"));
            Assert.Equal("[TP=07|SO=s2]", segon.Llegir());
        }

        [Fact]
        public void ElsBotonsArribenEnOrdreALaCua()
        {
            Iniciar();
            Mando mando = Connectar("C1");
            string codi = "cap", tecla = "cap";
            // With an empty queue the call returns 0 and leaves both values as they were, so "cap"
            // survives.
            Assert.Equal(0, driver.RetornaMando(ref codi, ref tecla));
            Assert.Equal("cap", codi);

            // The three buttons come in one send; once Sincronitzar returns, RetornaMando takes
            // the first and RetornaLlistaMandos returns the rest in order, with codis matching
            // tecles entry by entry.
            mando.Enviar("[TP=01|NOM=C1|BOTO=01][TP=01|NOM=C1|BOTO=02][TP=01|NOM=C1|BOTO=00]");
            mando.Sincronitzar();
            Assert.Equal(0, driver.RetornaMando(ref codi, ref tecla));
            Assert.Equal("C1 01", codi + " " + tecla);
            ArrayList codis = new ArrayList(), tecles = new ArrayList();
            Assert.Equal(0, driver.RetornaLlistaMandos(ref codis, ref tecles));
            Assert.Equal(new ArrayList { "02", "00" }, tecles);
            Assert.Equal(new ArrayList { "C1", "C1" }, codis);

            mando.Enviar("[TP=01|NOM=C1|BOTO=01]");
            mando.Sincronitzar();
            Assert.Equal(0, driver.BuidarCuaMandos());
            // Clearing tecles first means the empty check depends only on what this call returns
            // after BuidarCuaMandos.
            tecles.Clear();
            driver.RetornaLlistaMandos(ref codis, ref tecles);
            Assert.Empty(tecles);
        }

        [Fact]
        public void UnBotoSenseTeclaNoArribaALaCua()
        {
            Iniciar();
            Mando mando = Connectar("C1");
            // A button frame without BOTO is dropped, but the frame after it still reaches the
            // queue.
            mando.Enviar("[TP=01|NOM=C1][TP=01|NOM=C1|BOTO=02]");
            mando.Sincronitzar();
            ArrayList codis = new ArrayList(), tecles = new ArrayList();
            Assert.Equal(0, driver.RetornaLlistaMandos(ref codis, ref tecles));
            Assert.Equal(new ArrayList { "02" }, tecles);
        }

        [Fact]
        public void LlistesDeMandosConnectats()
        {
            Iniciar();
            Connectar("C1");
            Assert.Equal(new ArrayList { "C1" }, Connectats());
            ArrayList dispositius = new ArrayList();
            // Each logged device is a Hashtable whose serial and version come from the login
            // frame, which Entrar fills with "SN-" plus the name and "2.1".
            Assert.Equal(0, driver.RetornarInfoDispositiusLogats(ref dispositius));
            Hashtable info = (Hashtable)Assert.Single(dispositius);
            Assert.Equal("C1", info["USER"]);
            Assert.Equal("SN-C1", info["DEVICE_SN"]);
            Assert.Equal("2.1", info["SOFT_VERSION"]);
        }

        [Fact]
        public void MissatgesPrivats()
        {
            Iniciar();
            Mando c1 = Connectar("C1");
            Mando c2 = Connectar("C2");
            // A sound code goes in front of the text, joined by ';'; "0" means no sound, so the
            // text is sent alone. An unknown user returns 5.
            Assert.Equal(0, driver.EnviarMissatgeSocket("C1", "Hola", "s2"));
            Assert.Equal("[TP=03|AVIS=s2;Hola]", c1.Llegir());
            Assert.Equal(0, driver.EnviarMissatgeSocket("C1", "Adeu", "0"));
            Assert.Equal("[TP=03|AVIS=Adeu]", c1.Llegir());
            Assert.Equal(5, driver.EnviarMissatgeSocket("C9", "Hola", "0"));

            // The empty AVIS goes to connected mandos not in the list: C1 gets it, and C2's next
            // frame being the sound shows that C2 got nothing.
            Assert.Equal(0, driver.EnviarSocketEsborrarMissatgesPrivats(new ArrayList { "C2" }));
            Assert.Equal("[TP=03|AVIS=]", c1.Llegir());
            driver.EnviarSoMando("C2", "s3");
            Assert.Equal("[TP=07|SO=s3]", c2.Llegir());
        }

        [Fact]
        public void CanviDeColorDelBoto()
        {
            Iniciar();
            Mando c1 = Connectar("C1");
            Mando c2 = Connectar("C2");
            // The button colour is sent as two hex digits, so 255 becomes FF and 16 becomes 10,
            // and an empty sound becomes SO=0.
            Assert.Equal(0, driver.EnviarCanviColorBoto("C1", "01", 255, "FFFFFF", 1, ""));
            Assert.Equal("[TP=05|BOTO=01|CBOTO=FF|CTEXT=FFFFFF|CESTAT=1|SO=0]", c1.Llegir());
            Assert.Equal(5, driver.EnviarCanviColorBoto("C9", "01", 255, "FFFFFF", 1, ""));

            // The all-mandos version sends the same frame to each logged-in mando.
            Assert.Equal(0, driver.EnviarCanviColorBotoTothom("02", 16, "000000", 0, "s4"));
            Assert.Equal("[TP=05|BOTO=02|CBOTO=10|CTEXT=000000|CESTAT=0|SO=s4]", c1.Llegir());
            Assert.Equal("[TP=05|BOTO=02|CBOTO=10|CTEXT=000000|CESTAT=0|SO=s4]", c2.Llegir());
        }

        [Fact]
        public void SoIDesconnexioDelMando()
        {
            Iniciar();
            Mando mando = Connectar("C1");
            Assert.Equal(0, driver.EnviarSoMando("C1", "s5"));
            Assert.Equal("[TP=07|SO=s5]", mando.Llegir());
            Assert.Equal(0, driver.EnviarDesconnexioMando("C1", "s6"));
            Assert.Equal("[TP=06|SO=s6]", mando.Llegir());
        }

        [Fact]
        public void ElMandoEsDesconnecta()
        {
            Iniciar();
            Mando mando = Connectar("C1");
            // A TP=02 frame from the mando makes the driver close its connection and drop it from
            // the connected list.
            mando.Enviar("[TP=02|NOM=C1]");
            Assert.True(mando.Tancat());
            Assert.Empty(Connectats());
        }

        [Fact]
        public void ElMandoQueTancaLaConnexioSurtDeLesLlistes()
        {
            Iniciar();
            Connectar("C2").Dispose();
            ArrayList dispositius = new ArrayList();
            // The driver notices a closed connection only after a while, so Esperar polls up to
            // 100 times, 50 ms apart.
            Esperar(() => Connectats().Count == 0 && driver.RetornarInfoDispositiusLogats(ref dispositius) == 0 && dispositius.Count == 0);
        }

        [Fact]
        public void ReconnexioTancaLaConnexioVella()
        {
            Iniciar();
            Mando vell = Connectar("C1");
            Mando nou = NouMando();
            // Login type 04 is accepted without NCOMP; the old connection is closed and C1 appears
            // only once.
            string resposta = nou.Entrar("04", "C1", "kC1");
            Assert.StartsWith("[TP=00|R=Y|", resposta);
            Assert.DoesNotContain("NCOMP", resposta);
            Assert.True(vell.Tancat());
            Assert.Equal(new ArrayList { "C1" }, Connectats());
            Assert.Equal(0, driver.EnviarSoMando("C1", "s7"));
            Assert.Equal("[TP=07|SO=s7]", nou.Llegir());
            // A failed type 04 login gets a different message and leaves the working connection in
            // place, as the next sound shows.
            Assert.Equal("[TP=00|R=N|MSG=Login error.]", NouMando().Entrar("04", "C1", "dolenta"));
            Assert.Equal(0, driver.EnviarSoMando("C1", "s8"));
            Assert.Equal("[TP=07|SO=s8]", nou.Llegir());
        }
    }
}
