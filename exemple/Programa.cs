// Programa d'exemple: fa el paper del programa de subhastes (l'amfitrió) que crida el driver, i res més.
// Ús: dotnet run --project exemple -- PORT_MANDOS IP_MULTICAST PORT_MULTICAST NOM_SERVEI USUARI:CLAU:IDIOMA:COMPRADORS...
using System;
using System.Threading;
using GARTEVEX.Drivers;

namespace GARTEVEX.Drivers.Exemple
{
    class Programa
    {
        /// <summary>
        /// One driver is shared by Main, which starts and stops it, and by the listener thread,
        /// which only polls it for buttons.
        /// </summary>
        private static Driver driver = new Driver();

        static int Main(string[] args)
        {
            // The first four arguments are required; users are optional, so four arguments start a
            // driver with no users, and fewer end with exit code 2.
            if (args.Length < 4)
            {
                Console.Error.WriteLine("Ús: exemple PORT_MANDOS IP_MULTICAST PORT_MULTICAST NOM_SERVEI USUARI:CLAU:IDIOMA:COMPRADORS...");
                return 2;
            }
            Console.WriteLine(driver.NomDriver());
            int codi = driver.Iniciar(ushort.Parse(args[0]), args[1], ushort.Parse(args[2]), args[3]);
            Console.WriteLine("Iniciar: " + codi);
            // On any non-zero start code the program still calls Parar before leaving with exit
            // code 1.
            if (codi != 0)
            {
                driver.Parar();
                return 1;
            }
            for (int i = 4; i < args.Length; i++)
            {
                // Each user argument splits on ':' into user, password, language and buyer count,
                // e.g. "C1:k1:CA:2"; fewer than four fields or a non-numeric count throws, and
                // extra fields are ignored.
                string[] camps = args[i].Split(':');
                Console.WriteLine("AfegirUsuari " + camps[0] + ": " + driver.AfegirUsuari(camps[0], camps[1], camps[2], int.Parse(camps[3])));
            }

            Thread escolta = new Thread(EscoltarMandos);
            // As a background thread, the endless loop does not keep the process alive once Main
            // returns.
            escolta.IsBackground = true;
            escolta.Start();
            // Pressing Enter ends the run: the disconnection goes out to the multicast group
            // before Parar.
            Console.ReadLine();
            driver.EnviarMulticastDesconnexio();
            driver.Parar();
            return 0;
        }

        // Escriu cada botó premut, "codi tecla", quan arriba.
        private static void EscoltarMandos()
        {
            while (true)
            {
                // Both are reset on every turn because RetornaMando returns 0 and leaves them
                // unchanged when the queue is empty, so only a non-null code means a button
                // arrived.
                string codi = null, tecla = null;
                if (driver.RetornaMando(ref codi, ref tecla) == 0 && codi != null)
                    Console.WriteLine(codi + " " + tecla);
                else
                    Thread.Sleep(50);
            }
        }
    }
}
