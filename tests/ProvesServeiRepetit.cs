// Un altre servei que ja respon al grup amb el mateix nom (feina 2 de jobs.md): el primer driver és a l'espai dels mandos.
using Xunit;

namespace GARTEVEX.Drivers.Proves
{
    public class ProvesServeiRepetit : ProvesAmbDriver
    {
        private Driver primer = new Driver();
        private Driver tercer = new Driver();

        public ProvesServeiRepetit() : base(15140, "239.255.77.4", 15141) { }

        [Fact]
        public void UnServeiAmbElMateixNomDona1()
        {
            // primer runs inside the mandos' network space, so it answers the group as a separate
            // service named SUBHASTA.
            Assert.Equal(0, EspaiMandos.Executar(() => primer.Iniciar(15142, grup, portMulticast, "SUBHASTA")));
            // A second start with the same name returns 1.
            Assert.Equal(1, tercer.Iniciar(15143, grup, portMulticast, "SUBHASTA"));
            tercer.Parar();
            // A different name starts with 0 while primer is still running.
            Assert.Equal(0, driver.Iniciar(portMandos, grup, portMulticast, "ALTRA"));
        }

        public override void Dispose()
        {
            // Parar also runs on tercer after the test already stopped it, so a second call must
            // do no harm.
            base.Dispose();
            primer.Parar();
            tercer.Parar();
        }
    }
}
