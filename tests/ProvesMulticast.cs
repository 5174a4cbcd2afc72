// El grup multicast, llegit i escrit per un mando a l'espai de xarxa dels mandos (feines 7, 13 i 14 de jobs.md).
using System.Text.RegularExpressions;
using Xunit;

namespace GARTEVEX.Drivers.Proves
{
    public class ProvesMulticast : ProvesAmbDriver
    {
        /// <summary>
        /// Each test class has its own mandos port, multicast group and multicast port, so the
        /// drivers of different classes do not share them.
        /// </summary>
        public ProvesMulticast() : base(15130, "239.255.77.3", 15131) { }

        [Fact]
        public void MissatgesPublicsPelGrup()
        {
            // Before Iniciar, both multicast calls return 3. The listening mando joins the group
            // before the driver starts, so no frame is missed.
            Assert.Equal(3, driver.EnviarMulticastMissatgePublic("Lot 5"));
            Assert.Equal(3, driver.EnviarMulticastEsborrarMissatgesPrivats());
            MandoMulticast mando = NouMandoMulticast();
            Iniciar();
            Assert.Equal(0, driver.EnviarMulticastMissatgePublic("Lot 5 €"));
            // The euro sign does not come back as sent: the expected frame has a backslash in its
            // place.
            Assert.Equal("[PC-->IPOD#TP=02|NOM=SUBHASTA|MSG=Lot 5 \\]", mando.Llegir());
            Assert.Equal(0, driver.EnviarMulticastEsborrarMissatgesPrivats());
            Assert.Equal("[PC-->IPOD#TP=03|NOM=SUBHASTA]", mando.Llegir());
            driver.EnviarMulticastDesconnexio();
            Assert.Equal("[PC-->IPOD#TP=01|NOM=SUBHASTA]", mando.Llegir());
        }

        [Fact]
        public void AssignarNomServeiCanviaElNomDelGrup()
        {
            MandoMulticast mando = NouMandoMulticast();
            Iniciar();
            // A new service name applies to frames sent after the change.
            driver.AssignarNomServei("SALA2");
            driver.EnviarMulticastEsborrarMissatgesPrivats();
            Assert.Equal("[PC-->IPOD#TP=03|NOM=SALA2]", mando.Llegir());
        }

        [Fact]
        public void ElDriverResponLaCercaDelsMandos()
        {
            MandoMulticast mando = NouMandoMulticast();
            Iniciar();
            mando.Enviar("[IPOD-->PC#TP=00]");
            // The reply carries the IP as eight hex digits and the mandos port as four lowercase
            // hex digits: 15130 becomes "3b1a".
            Assert.Matches("^" + Regex.Escape("[PC-->IPOD#TP=00|IP=") + "[0-9a-f]{8}:" + portMandos.ToString("x4") + Regex.Escape("|NOM=SUBHASTA]") + "$", mando.Llegir());
        }
    }
}
