// Les crides de l'amfitrió per engegar, parar i configurar el driver (feines 1 a 6 de jobs.md).
using System.Collections;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace GARTEVEX.Drivers.Proves
{
    public class ProvesHost : ProvesAmbDriver
    {
        /// <summary>
        /// Each test class has its own mandos port, multicast group and multicast port, so the
        /// drivers of different classes do not share them.
        /// </summary>
        public ProvesHost() : base(15110, "239.255.77.1", 15111) { }

        [Fact]
        public void NomDriverDonaElNomIlaVersio()
        {
            Assert.Equal("Driver_AutMote 1.0.1.0", driver.NomDriver());
        }

        [Fact]
        public void IniciarObreElPortDelsMandosNomesUnCop()
        {
            Iniciar();
            NouMando();
            Assert.Equal(0, driver.ComprovarConnexioFisica());
            // A second Iniciar on a running driver returns 2, and a connected mando still makes
            // ComprovarConnexioFisica return 0.
            Assert.Equal(2, driver.Iniciar(portMandos, grup, portMulticast, "SUBHASTA"));
        }

        [Fact]
        public void IniciarAmbUnaIPMulticastErroniaOElPortOcupatDona1()
        {
            // An address that cannot be parsed returns 1, and the unstarted driver reports 7 for
            // the physical connection.
            Assert.Equal(1, driver.Iniciar(portMandos, "239.255.77.x", portMulticast, "SUBHASTA"));
            Assert.Equal(7, driver.ComprovarConnexioFisica());
            driver.Parar();
            // The mandos port held by another listener also makes Iniciar return 1.
            TcpListener ocupat = new TcpListener(IPAddress.Any, portMandos);
            ocupat.Start();
            try { Assert.Equal(1, driver.Iniciar(portMandos, grup, portMulticast, "SUBHASTA")); }
            finally { ocupat.Stop(); }
        }

        [Fact]
        public void PararTancaElsMandosIElCanalMulticast()
        {
            Iniciar();
            Mando mando = Connectar("C1");
            Assert.Equal(0, driver.Parar());
            Assert.True(mando.Tancat());
            // Binding a plain UdpClient to the multicast port must not throw once the driver has
            // stopped.
            new UdpClient(portMulticast).Close();
            // On a stopped driver, both AfegirUsuari and a second Parar return 3.
            Assert.Equal(3, driver.AfegirUsuari("C2", "k", "CA", 1));
            Assert.Equal(3, driver.Parar());
        }

        [Fact]
        public void AfegirUsuariSubstitueixIEsborrarUsuarisTancaElsMandos()
        {
            Iniciar();
            Assert.Equal(0, driver.AfegirUsuari("C1", "vella", "CA", 1));
            // Adding an existing user replaces its password, so the old one now gets ERROR (wrong
            // password) rather than USER ERROR (unknown user).
            Assert.Equal(0, driver.AfegirUsuari("C1", "nova", "CA", 1));
            Assert.Equal("[TP=00|R=N|MSG=ERROR]", NouMando().Entrar("00", "C1", "vella"));
            Mando mando = NouMando();
            Assert.StartsWith("[TP=00|R=Y|", mando.Entrar("00", "C1", "nova"));
            // C1 plus C2 to C250 make 250 users; the 251st is refused with 10.
            for (int i = 2; i <= 250; i++)
                Assert.Equal(0, driver.AfegirUsuari("C" + i, "k", "CA", 1));
            Assert.Equal(10, driver.AfegirUsuari("C251", "k", "CA", 1));

            driver.EsborrarUsuaris();
            // EsborrarUsuaris also closes mandos that are already logged in, and C1 becomes an
            // unknown user.
            Assert.True(mando.Tancat());
            Assert.Equal("[TP=00|R=N|MSG=USER ERROR]", NouMando().Entrar("00", "C1", "nova"));
        }

        [Fact]
        public void ElsIdiomesDonenLesParaulesDelLogin()
        {
            Iniciar();
            Assert.Equal(0, driver.AfegirParaulaIdioma("CA", "01", "COMPRA"));
            // A refused word code returns 8, as "03" does here while "01" is accepted.
            Assert.Equal(8, driver.AfegirParaulaIdioma("CA", "03", "ALTRA"));
            Assert.Equal(0, driver.AfegirUsuari("C1", "k", "CA", 1));
            Assert.Equal(0, driver.AfegirUsuari("C2", "k", "EN", 1));
            Assert.Contains("|01=COMPRA", NouMando().Entrar("00", "C1", "k"));
            // EN has no words added, so the login reply falls back to the default words for 00, 01
            // and 02.
            string perDefecte = NouMando().Entrar("00", "C2", "k");
            Assert.Contains("|00=EXIT", perDefecte);
            Assert.Contains("|01=BUY", perDefecte);
            Assert.Contains("|02=DISCONNECTED", perDefecte);

            // After EsborrarIdiomes, CA has no words either, so C3 gets the default BUY.
            driver.EsborrarIdiomes();
            Assert.Equal(0, driver.AfegirUsuari("C3", "k", "CA", 1));
            Assert.Contains("|01=BUY", NouMando().Entrar("00", "C3", "k"));
        }

        [Fact]
        public void ElsSonsDelsBotonsVanAlLogin()
        {
            Iniciar();
            Hashtable sons = new Hashtable();
            sons["01"] = "s1";
            driver.ConfigurarSonsBotons(sons);
            Assert.Equal(0, driver.AfegirUsuari("C1", "k", "CA", 1));
            // A button's sound goes in front of its word, joined by ';', giving "s1;BUY".
            Assert.Contains("|01=s1;BUY", NouMando().Entrar("00", "C1", "k"));
        }
    }
}
