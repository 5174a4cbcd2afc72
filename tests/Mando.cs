// Mando.cs: el mando de mà, que les proves fan i que no es reconstrueix: TCP cap al port dels mandos a
// 127.0.0.1 (des de l'espai de xarxa del PC) i UDP al grup multicast des de l'espai dels mandos (xarxa.sh).
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Xunit;

namespace GARTEVEX.Drivers.Proves
{
    public class Mando : IDisposable
    {
        private Socket _soquet;
        private SocketPacket _paquet;
        private ArrayList _trames = new ArrayList();

        public Mando(ushort port)
        {
            _soquet = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Without a timeout, a driver that never answers would block Receive forever; with it,
            // Receive throws after 5 s and the test fails.
            _soquet.ReceiveTimeout = 5000;
            _soquet.Connect(IPAddress.Loopback, port);
            // One Receive can hold part of a frame or several frames. _paquet joins the pieces,
            // and _trames keeps complete frames that have not been read yet.
            _paquet = new SocketPacket(_soquet);
        }

        public void Enviar(string trames)
        {
            _soquet.Send(Encoding.UTF8.GetBytes(trames));
        }

        // Login xifrat, com el fa un mando; torna la resposta desxifrada.
        public string Entrar(string tipus, string nom, string clau)
        {
            CComanda comanda = new CComanda();
            comanda.afegirParametre(CComanda.ClausHashTable.CLAU_TIPUSCOMANDA, tipus);
            comanda.afegirParametre(CComanda.ClausHashTable.CLAU_CODICOMPRADOR, nom);
            comanda.afegirParametre(CComanda.ClausHashTable.CLAU_PASSWORD, clau);
            comanda.afegirParametre(CComanda.ClausHashTable.CLAU_NUMSERIE, "SN-" + nom);
            comanda.afegirParametre(CComanda.ClausHashTable.CLAU_VERSIOSOFTWARE, "2.1");
            Enviar(comanda.retornarTrama(true));
            return Llegir();
        }

        // Un login d'un usuari que no existeix: quan arriba la resposta, el driver ja ha tractat tot el que el mando havia enviat abans.
        public void Sincronitzar()
        {
            Assert.Equal("[TP=00|R=N|MSG=USER ERROR]", Entrar("00", "NINGU", "x"));
        }

        // La trama següent que envia el driver, desxifrada.
        public string Llegir()
        {
            byte[] buffer = new byte[1024];
            // Reads from the socket only when no frame is queued. Extra frames from one read wait
            // for later calls.
            while (_trames.Count == 0)
            {
                int rebuts = _soquet.Receive(buffer);
                // Receive returns 0 only when the driver has closed its side, so a test waiting
                // for a reply fails here and does not loop.
                Assert.True(rebuts > 0, "el driver ha tancat la connexió");
                _paquet.afegirDadesRebudes(Encoding.UTF8.GetString(buffer, 0, rebuts));
                _trames.AddRange(_paquet.retornarTrames());
            }
            string trama = (string)_trames[0];
            _trames.RemoveAt(0);
            // Frames are queued as received and decrypted only when read.
            return CComanda.desxifrarTrama(trama);
        }

        // Cert si el driver tanca la connexió (un final ordenat o un reset).
        public bool Tancat()
        {
            try
            {
                // Returns false if data arrives instead of a close.
                return _soquet.Receive(new byte[256]) == 0;
            }
            catch (SocketException e)
            {
                // Any other error, including the 5 s receive timeout, counts as still open.
                return e.SocketErrorCode == SocketError.ConnectionReset;
            }
        }

        public void Dispose()
        {
            _soquet.Close();
        }
    }

    public class MandoMulticast : IDisposable
    {
        private UdpClient _udp;
        private IPEndPoint _grup;

        public MandoMulticast(string grup, ushort port)
        {
            _grup = new IPEndPoint(IPAddress.Parse(grup), port);
            // The socket has to be created and joined to the group inside the mandos namespace.
            // Only the receive timeout is set afterwards, from this thread.
            _udp = EspaiMandos.Executar(() =>
            {
                // Binds the port on every address of the namespace, so datagrams sent to the group
                // on that port reach it.
                UdpClient udp = new UdpClient(port);
                udp.JoinMulticastGroup(_grup.Address);
                return udp;
            });
            _udp.Client.ReceiveTimeout = 5000;
        }

        public void Enviar(string trama)
        {
            byte[] dades = Encoding.UTF8.GetBytes(trama);
            _udp.Send(dades, dades.Length, _grup);
        }

        // La trama següent del PC, desxifrada; les que el grup torna del mando mateix no compten.
        public string Llegir()
        {
            while (true)
            {
                IPEndPoint origen = null;
                string trama = CComanda.desxifrarTrama(Encoding.UTF8.GetString(_udp.Receive(ref origen)));
                if (trama.StartsWith("[PC-->IPOD#"))
                    return trama;
            }
        }

        public void Dispose()
        {
            _udp.Close();
        }
    }

    // Fa una feina en un fil propi que entra a l'espai de xarxa dels mandos (setns): els sockets que hi obre s'hi queden.
    static class EspaiMandos
    {
        /// <summary>
        /// With this nstype, setns fails unless the handle refers to a network namespace.
        /// </summary>
        private const int CLONE_NEWNET = 0x40000000;

        [DllImport("libc", SetLastError = true)]
        private static extern int setns(int fd, int nstype);

        public static T Executar<T>(Func<T> feina)
        {
            T resultat = default(T);
            Exception error = null;
            // setns moves only the calling thread, so a throwaway thread keeps the test thread and
            // the thread pool in the PC's namespace.
            Thread fil = new Thread(() =>
            {
                try
                {
                    // The namespace name comes from ESPAI_MANDOS. The handle can be closed as soon
                    // as setns returns, and the thread stays in the namespace.
                    using (SafeFileHandle espai = File.OpenHandle("/var/run/netns/" + Environment.GetEnvironmentVariable("ESPAI_MANDOS")))
                    {
                        if (setns((int)espai.DangerousGetHandle(), CLONE_NEWNET) != 0)
                            throw new IOException("setns: " + Marshal.GetLastWin32Error());
                    }
                    resultat = feina();
                }
                catch (Exception e) { error = e; }
            });
            fil.Start();
            // After Join, resultat and error are read only once the thread has finished.
            fil.Join();
            if (error != null)
                throw error;
            return resultat;
        }
    }

    // Un driver per prova, amb els ports i el grup de la classe, parat al final com el pararia l'amfitrió.
    public abstract class ProvesAmbDriver : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a fresh Driver.
        /// </summary>
        protected Driver driver = new Driver();
        protected ushort portMandos;
        protected string grup;
        protected ushort portMulticast;
        /// <summary>
        /// Holds both Mando and MandoMulticast; all are disposed after the driver stops.
        /// </summary>
        private ArrayList _mandos = new ArrayList();

        protected ProvesAmbDriver(ushort portMandos, string grup, ushort portMulticast)
        {
            this.portMandos = portMandos;
            this.grup = grup;
            this.portMulticast = portMulticast;
        }

        protected void Iniciar()
        {
            Assert.Equal(0, driver.Iniciar(portMandos, grup, portMulticast, "SUBHASTA"));
        }

        protected Mando NouMando()
        {
            Mando mando = new Mando(portMandos);
            _mandos.Add(mando);
            return mando;
        }

        // Un usuari nou, amb el seu mando ja entrat.
        protected Mando Connectar(string nom)
        {
            Assert.Equal(0, driver.AfegirUsuari(nom, "k" + nom, "CA", 1));
            Mando mando = NouMando();
            Assert.StartsWith("[TP=00|R=Y|", mando.Entrar("00", nom, "k" + nom));
            return mando;
        }

        protected MandoMulticast NouMandoMulticast()
        {
            MandoMulticast mando = new MandoMulticast(grup, portMulticast);
            _mandos.Add(mando);
            return mando;
        }

        protected ArrayList Connectats()
        {
            ArrayList llista = new ArrayList();
            Assert.Equal(0, driver.RetornarMandosConnectats(ref llista));
            return llista;
        }

        protected static void Esperar(Func<bool> condicio)
        {
            // Checks up to 100 times, 50 ms apart (about 5 s). The last check runs again so a
            // timeout fails the assert.
            for (int i = 0; i < 100 && !condicio(); i++)
                Thread.Sleep(50);
            Assert.True(condicio());
        }

        public virtual void Dispose()
        {
            // Runs even when the test has already stopped the driver; that second Parar returns 3.
            driver.Parar();
            foreach (IDisposable mando in _mandos)
                mando.Dispose();
        }
    }
}
