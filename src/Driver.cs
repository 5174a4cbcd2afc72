/*
 * Runs a network driver that serves handheld remote units. A UDP multicast channel announces the
 * service and answers discovery probes, while a TCP listener accepts each unit, checks its login
 * against a user table and queues the button presses it reports. Iniciar builds the shared tables,
 * starts a background multicast thread and starts the asynchronous accept loop. The caller then
 * loads users, language words and button sounds, polls presses with RetornaMando or
 * RetornaLlistaMandos, and pushes notices, sounds and button colours back to units. Frames are
 * bracketed text with pipe-separated KEY=value fields, encrypted by CComanda.xifrarTrama with a
 * fresh key from CComanda.nouAleatori; shared tables and multicast queues are guarded by locking
 * the driver instance, while the press queue locks on itself.
 */
using System;
using System.Collections;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace GARTEVEX.Drivers
{
    public class Driver
    {
        private enum _campsLlistaUsers
        {
            USER=0,
            PASSWD = 1,
            LANG=2
        }

        #region Atributes i camps
        private const string NOM_DRIVER="Driver_AutMote";
        /// <summary>
        /// Milliseconds the multicast thread sleeps on each pass; EnviarMulticastDesconnexio also
        /// waits this long so the loop can pick up its frame.
        /// </summary>
        private const int TEMPS_ESPERA_THREAD_MULTICAST=10;
        private const int MULTICAST_TTL = 10;
        /// <summary>
        /// Upper bound on entries in the user table; AfegirUsuari refuses new users once this many
        /// are stored, and it also sizes the socket table.
        /// </summary>
        private const int MAX_CLIENTS=250;
        /// <summary>
        /// Sound value meaning no sound: passed to EnviarMissatgeSocket, it makes the notice frame
        /// carry no sound prefix.
        /// </summary>
        private const string SENSE_SO = "0";
        private bool _inicialitzat=false;
        /// <summary>
        /// Stop flag read by the multicast thread under the instance lock at the end of each pass;
        /// TancarSocketMulticast sets it and then joins the thread.
        /// </summary>
        private bool _finalitzar=true;
        System.Text.UTF8Encoding encoding = null;
        private string _nomServei = "??";
        private string _ipServeiHex = string.Empty;
        private Thread _threadMulticast = null;
        /// <summary>
        /// Multicast frames waiting to be sent; the thread takes the oldest one on each pass.
        /// </summary>
        private ArrayList _arrayEnviamentsMulticast = null; 
        /// <summary>
        /// Decrypted multicast frames that have been received but not yet handled.
        /// </summary>
        private ArrayList _arrayRebutsMulticast = null;
        private UdpClient _socketMulticast = null;
        private IPEndPoint _remoteEPMulticast = null;
        private string _IPMulticast = string.Empty;
        private ushort _portMulticast = 0;
        /// <summary>
        /// True while the multicast thread loop is running; the public multicast senders refuse to
        /// queue frames while it is false.
        /// </summary>
        private bool _connectatMulticast = false;
        /// <summary>
        /// Receive callback created once by WaitForData and reused for every client socket.
        /// </summary>
        public AsyncCallback _pfnWorkerCallBack = null;

        private Socket _socketPpal = null;
        /// <summary>
        /// Maps a logged-in user code to that unit's connected socket; guarded by locking the
        /// driver instance.
        /// </summary>
        private Hashtable _socketsMandos = null;
        private ushort _portMandos = 0;
        /// <summary>
        /// FIFO of CMando button presses, filled by the receive callbacks and drained by
        /// RetornaMando or RetornaLlistaMandos; locked on itself.
        /// </summary>
        private ArrayList _llistaMandos = null;
        /// <summary>
        /// Maps a user code to its CUsuari, holding password, language, buyer count and the device
        /// details recorded at login.
        /// </summary>
        private Hashtable _llistaUsers = null;
        private CLlistaIdiomes _llistaIdiomes = null;
        /// <summary>
        /// Maps a word code to the sound text placed before that word in login replies.
        /// </summary>
        private Hashtable _llistaSonsBotons=null;

        #endregion Atributs i camps

        #region Constructors

        /// <summary>
        /// Leaves the driver uninitialized; most other methods do nothing useful until Iniciar has
        /// run.
        /// </summary>
        public Driver()
        {
            _inicialitzat=false;
            _finalitzar=false;

        }

        #endregion Constructors

        #region Metodes_Publics
        #region Metodes_Inicialitzacio_Drivers

        /// <summary>
        /// Returns the driver name followed by a space and the executing assembly's four-part
        /// version.
        /// </summary>
        public string NomDriver()
        {
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            Version v = asm.GetName().Version;
            return NOM_DRIVER+" "+v.ToString();
        }

        /// <summary>
        /// Starts the driver once: it stores the ports, creates the shared tables, computes the hex
        /// service address, and starts the multicast channel and the TCP listener. It returns
        /// ERROR_CONNEXIO if either start fails, but _inicialitzat stays true, so Parar must be
        /// called before trying again. A second call without Parar returns
        /// ERROR_DRIVER_INICIAT_ANTERIORMENT.
        /// </summary>
        public int Iniciar(ushort portMandos, string IPMulticast, ushort portMulticast,string nomServei)
        {
            CCodisError.Codi miCodiError = CCodisError.Codi.OK;

            if (!_inicialitzat)
            {
                _IPMulticast = IPMulticast;
                _portMandos = portMandos;
                _portMulticast = portMulticast;

                _llistaMandos = new ArrayList();
                _socketsMandos = new Hashtable(MAX_CLIENTS);
                _llistaUsers = new Hashtable();
                _llistaIdiomes=new CLlistaIdiomes();

                _inicialitzat = true;
                _nomServei=nomServei;
                _llistaSonsBotons=new Hashtable();

                // GetLocalIP picks the first IPv4 address of the host; each dotted part is parsed
                // and printed as two hex digits.
                string ipLocal=GetLocalIP();
                string[] tokens = ipLocal.Split('.');

                _ipServeiHex=string.Empty;
                foreach(string temp in tokens)
                    _ipServeiHex+=string.Format("{0:X2}",int.Parse(temp)).ToLower();

                // Multicast is started before the TCP listener, and that start includes a blocking
                // two-second probe for another service using the same name.
                if (!EngegarSocketMulticast(_IPMulticast, _portMulticast))
                    miCodiError = CCodisError.Codi.ERROR_CONNEXIO;

                if (!EngegarServidorEscoltarMandos(_portMandos))
                {
                    if (miCodiError == CCodisError.Codi.OK) _inicialitzat = true;
                    miCodiError = CCodisError.Codi.ERROR_CONNEXIO;
                }
            }
            else
                miCodiError = CCodisError.Codi.ERROR_DRIVER_INICIAT_ANTERIORMENT;

            return (int)miCodiError;

        }

        /// <summary>
        /// Shuts the driver down so that Iniciar can be called again; it returns
        /// ERROR_DRIVER_NO_INICIAT if the driver was not running.
        /// </summary>
        public int Parar()
        {
            CCodisError.Codi miCodiError = CCodisError.Codi.OK;

            if (_inicialitzat)
            {
                TancarSocketMulticast();
                // Closing the listener ends the accept loop, because OnClientConnect then catches
                // ObjectDisposedException.
                CloseSockets();
                // Must run before _inicialitzat is cleared, since BuidarCuaMandos only empties the
                // queue while the driver is initialized.
                BuidarCuaMandos();
                _inicialitzat = false;
                _llistaUsers.Clear();
                _llistaIdiomes.esborrarIdiomes();
                _llistaMandos.Clear();
            }
            else
            {
                miCodiError = CCodisError.Codi.ERROR_DRIVER_NO_INICIAT;
            }

            return (int)miCodiError;
        }

        /// <summary>
        /// Adds or replaces a user. The old entry is removed before the capacity check, so
        /// replacing works even when the table is full: with 250 users stored, re-adding one of
        /// them succeeds, while a new 251st name gets ERROR_MAX_USERS.
        /// </summary>
        public int AfegirUsuari(string user, string clau, string idioma,int numCompradors)
        {
            CCodisError.Codi miCodiError = CCodisError.Codi.OK;

            if (_inicialitzat)
            {
                lock (this)
                {
                    if (_llistaUsers.Contains(user)) _llistaUsers.Remove(user);
                    if (_llistaUsers.Count < MAX_CLIENTS)
                        _llistaUsers.Add(user, new CUsuari(user, clau, idioma,numCompradors));
                    else
                        miCodiError = CCodisError.Codi.ERROR_MAX_USERS;
                }
            }
            else
            {
                miCodiError = CCodisError.Codi.ERROR_DRIVER_NO_INICIAT;
            }

            return (int)miCodiError;

        }

        /// <summary>
        /// Clears the user table and closes every connected unit socket. Their pending receives
        /// then end, and the cleanup in OnDataReceived finds the socket map already empty.
        /// </summary>
        public void EsborrarUsuaris()
        {
            if (_inicialitzat)
            {
                _llistaUsers.Clear();
                lock (this)
                {
                    if (_socketsMandos.Count > 0)
                    {
                        foreach (Socket temp in _socketsMandos.Values)
                        {
                            if (temp != null) temp.Close();
                        }
                    }
                    _socketsMandos.Clear();
                }
            }

        }

            /// <summary>
            /// Replaces the caller's list contents with the codes of users that currently hold a
            /// socket; the list is cleared even when the driver is not initialized.
            /// </summary>
            public int RetornarMandosConnectats(ref ArrayList llistaConnectats)
        {
            int miCodiError = (int)CCodisError.Codi.OK;

            llistaConnectats.Clear();
            if (_inicialitzat)
            {
                lock (this)
                {
                    foreach (string codi in _socketsMandos.Keys)
                    {
                        llistaConnectats.Add(codi);
                    }
                }
            }
            else
                miCodiError = (int)CCodisError.Codi.ERROR_DRIVER_NO_INICIAT;


            return miCodiError;
        }
        /// <summary>
        /// Builds one Hashtable per connected user with keys USER, DEVICE_SN and SOFT_VERSION; the
        /// last two come from the CUsuari record as filled in at login.
        /// </summary>
        public int RetornarInfoDispositiusLogats(ref ArrayList llistaDispositius)
        {
            int miCodiError = (int)CCodisError.Codi.OK;

            llistaDispositius.Clear();
            if (_inicialitzat)
            {
                Hashtable taulaParametres;
                lock (this)
                {
                    foreach (string codi in _socketsMandos.Keys)
                    {
                        taulaParametres = new Hashtable();
                        taulaParametres["USER"] = codi;
                        taulaParametres["DEVICE_SN"] = ((CUsuari)_llistaUsers[codi]).numSerieDispositiu;
                        taulaParametres["SOFT_VERSION"] = ((CUsuari)_llistaUsers[codi]).versioSoftware;
                        llistaDispositius.Add(taulaParametres);
                    }
                }
            }
            else
                miCodiError = (int)CCodisError.Codi.ERROR_DRIVER_NO_INICIAT;


            return miCodiError;
        }


        /// <summary>
        /// Delegates to CLlistaIdiomes and maps a false result to ERROR_AFEGINT_PARAULA_IDIOMA.
        /// </summary>
        public int AfegirParaulaIdioma(string idioma, string clau, string cadena)
        {
            CCodisError.Codi miCodiError = CCodisError.Codi.OK;

            if (_inicialitzat)
            {
                if (!_llistaIdiomes.afegirParaulaIdioma(idioma, clau, cadena))
                    miCodiError = CCodisError.Codi.ERROR_AFEGINT_PARAULA_IDIOMA;
            }
            else
            {
                miCodiError = CCodisError.Codi.ERROR_DRIVER_NO_INICIAT;
            }

            return (int)miCodiError;


        }

        public void EsborrarIdiomes()
        {
            if(_inicialitzat)_llistaIdiomes.esborrarIdiomes();
        }

        public void AssignarNomServei(string nom)
        {
            _nomServei=nom;
        }

        /// <summary>
        /// Rebuilds the word-code-to-sound table from the caller keys "00", "01" and "02", which
        /// map to ENRERA, COMPRAR and DESCONNECTAT; other keys are ignored. The table is created by
        /// Iniciar, so call this after Iniciar.
        /// </summary>
        public void ConfigurarSonsBotons(Hashtable sonsBotons)
        {
            _llistaSonsBotons.Clear();
            foreach(string clau in sonsBotons.Keys)
            {
                switch(clau)
                {
                	case "00":
                        _llistaSonsBotons.Add((int)UnIdioma.clauParaula.ENRERA,sonsBotons[clau]);
                        break;
                    case "01":
                        _llistaSonsBotons.Add((int)UnIdioma.clauParaula.COMPRAR,sonsBotons[clau]);
                        break;
                    case "02":
                        _llistaSonsBotons.Add((int)UnIdioma.clauParaula.DESCONNECTAT,sonsBotons[clau]);
                        break;
                	default:
                	break;
                }
            }

        }
        #endregion Metodes_Inicialitzacio_Drivers
        #region Metodes_Servei_Mandos

        /// <summary>
        /// Discards every queued button press.
        /// </summary>
        public int BuidarCuaMandos()
        {
            CCodisError.Codi miCodiError = CCodisError.Codi.OK;

            if (_inicialitzat)
            {
                lock (_llistaMandos)
                {
                    _llistaMandos.Clear();
                }
            }
            else
                miCodiError = CCodisError.Codi.ERROR_DRIVER_NO_INICIAT;

            return (int)miCodiError;
        }

        /// <summary>
        /// Pops the oldest queued press into codi and tecla. With an empty queue it still returns
        /// OK and leaves both arguments unchanged, so callers should preset them to detect that
        /// case.
        /// </summary>
        public int RetornaMando(ref string codi, ref string tecla)
        {
            CCodisError.Codi miCodiError = CCodisError.Codi.OK;
            CMando miMando = null;

            if (_inicialitzat)
            {
                lock (_llistaMandos)
                {
                    if (_llistaMandos.Count > 0)
                    {
                        miMando = (CMando)_llistaMandos[0];
                        _llistaMandos.RemoveAt(0);
                        codi = miMando.Codi;
                        tecla = miMando.Tecla;
                    }
                }
            }
            else
                miCodiError = CCodisError.Codi.ERROR_DRIVER_NO_INICIAT;

            return (int)miCodiError;
        }

        /// <summary>
        /// Appends all queued presses to the caller's lists in arrival order, keeping codis[i]
        /// paired with tecles[i]. It then empties the queue inside the same lock, so no press is
        /// lost or returned twice; the caller's lists are not cleared first.
        /// </summary>
        public int RetornaLlistaMandos(ref ArrayList llistaCodis, ref ArrayList llistaTecles)
        {
            CCodisError.Codi miCodiError = CCodisError.Codi.OK;
            CMando miMando = null;

            if (_inicialitzat)
            {
                lock (_llistaMandos)
                {
                    if (_llistaMandos.Count > 0)
                    {
                        for (int i = 0; i < _llistaMandos.Count; i++)
                        {
                            miMando = (CMando)_llistaMandos[i];
                            llistaCodis.Add(miMando.Codi);
                            llistaTecles.Add(miMando.Tecla);
                        }
                        _llistaMandos.Clear();
                    }
                }
            }
            else
                miCodiError = CCodisError.Codi.ERROR_DRIVER_NO_INICIAT;

            return (int)miCodiError;
        }

        /// <summary>
        /// Sends a sound frame [TP=07|SO=...] straight to one unit, encrypted and lowercased. The
        /// result starts as ERROR_DRIVER_NO_INICIAT and becomes OK only after a send, so an unknown
        /// or unconnected destination also returns that code.
        /// </summary>
        public int EnviarSoMando(string destinatari,string so)
        {
            CCodisError.Codi miCodiError = CCodisError.Codi.ERROR_DRIVER_NO_INICIAT;

            if (_inicialitzat)
            {
                try
                {
                    string textXifrat = CComanda.xifrarTrama("[TP=07|SO=" + so + "]", string.Format("{0:X2}", CComanda.nouAleatori())).ToLower();
                    Socket soquetMando = (Socket)_socketsMandos[destinatari];
                    if (soquetMando != null)
                    {
                        if (soquetMando.Connected)
                        {
                            soquetMando.Send(System.Text.Encoding.UTF8.GetBytes(textXifrat));
                            miCodiError = CCodisError.Codi.OK;
                        }
                    }
                }
                catch (SocketException )
                {
                    miCodiError = CCodisError.Codi.ERROR_CONNEXIO;
                }
            }
            return (int)miCodiError;
        }
        /// <summary>
        /// Follows the same path as EnviarSoMando but with frame type 06, sending a disconnect
        /// frame with a sound to one unit.
        /// </summary>
        public int EnviarDesconnexioMando(string destinatari, string so)
        {
            CCodisError.Codi miCodiError = CCodisError.Codi.ERROR_DRIVER_NO_INICIAT;

            if (_inicialitzat)
            {
                try
                {
                    string textXifrat = CComanda.xifrarTrama("[TP=06|SO=" + so + "]", string.Format("{0:X2}", CComanda.nouAleatori())).ToLower();
                    Socket soquetMando = (Socket)_socketsMandos[destinatari];
                    if (soquetMando != null)
                    {
                        if (soquetMando.Connected)
                        {
                            soquetMando.Send(System.Text.Encoding.UTF8.GetBytes(textXifrat));
                            miCodiError = CCodisError.Codi.OK;
                        }
                    }
                }
                catch (SocketException )
                {
                    miCodiError = CCodisError.Codi.ERROR_CONNEXIO;
                }
            }
            return (int)miCodiError;
        }
        #endregion Metodes_Servei_Mandos
      #region Metodes_Enviament_Multicast

        /// <summary>
        /// Queues a public message frame tagged with the service name, after replacing each '€' in
        /// the message; the multicast thread encrypts and sends it later. It fails with
        /// ERROR_DISPOSITIU_NO_CONNECTAT_FISICAMENT when the thread is not running.
        /// </summary>
        public int EnviarMulticastMissatgePublic(string missatge)
        {
            CCodisError.Codi miCodiError = CCodisError.Codi.OK;

            if (_inicialitzat)
            {
                if (ComprovarConnexioMulticast())
                {
                    lock (this)
                    {
                        _arrayEnviamentsMulticast.Add("[PC-->IPOD#TP=02|NOM=" + _nomServei + "|MSG=" + substituirCaractersEspecials(missatge) + "]");
                    }
                }
                else
                    miCodiError = CCodisError.Codi.ERROR_DISPOSITIU_NO_CONNECTAT_FISICAMENT;
            }
            else
                miCodiError = CCodisError.Codi.ERROR_DRIVER_NO_INICIAT;

            return (int)miCodiError;
        }

        /// <summary>
        /// Queues a type 03 multicast frame carrying only the service name, under the same
        /// conditions as the public message.
        /// </summary>
        public int EnviarMulticastEsborrarMissatgesPrivats()
        {

            CCodisError.Codi miCodiError = CCodisError.Codi.OK;

            if (_inicialitzat)
            {
                if (ComprovarConnexioMulticast())
                {
                    lock (this)
                    {
                        _arrayEnviamentsMulticast.Add("[PC-->IPOD#TP=03|NOM=" + _nomServei + "]");
                    }
                }
                else
                    miCodiError = CCodisError.Codi.ERROR_DISPOSITIU_NO_CONNECTAT_FISICAMENT;
            }
            else
                miCodiError = CCodisError.Codi.ERROR_DRIVER_NO_INICIAT;

            return (int)miCodiError;

        }

        /// <summary>
        /// Sends an empty notice over TCP to every registered user not listed in excepcions.
        /// Failures for individual users, including users without a socket, do not change the
        /// result.
        /// </summary>
        public int EnviarSocketEsborrarMissatgesPrivats(ArrayList excepcions)
        {
            CCodisError.Codi miCodiError = CCodisError.Codi.OK;

            if (_inicialitzat)
            {
                foreach (string temp in _llistaUsers.Keys)
                {
                    if (!excepcions.Contains(temp))
                        EnviarMissatgeSocket(temp, "", SENSE_SO);
                }
            }
            else
                miCodiError = CCodisError.Codi.ERROR_DRIVER_NO_INICIAT;

            return (int)miCodiError;

        }


        /// <summary>
        /// Queues a type 01 frame with the service name and sleeps one thread period so the
        /// multicast loop can take it; it does not check initialization.
        /// </summary>
        public void EnviarMulticastDesconnexio()
        {
                _arrayEnviamentsMulticast.Add("[PC-->IPOD#TP=01|NOM=" + _nomServei + "]");
                Thread.Sleep(TEMPS_ESPERA_THREAD_MULTICAST);
        }


        #endregion Metodes_Enviament_Multicast
        #region Metodes_Enviament_Socket

        /// <summary>
        /// Sends a notice frame to one logged-in unit. With so = "3" and dades = "Hi" the frame is
        /// [TP=03|AVIS=3;Hi], and with so equal to SENSE_SO it is [TP=03|AVIS=Hi]. Unknown users
        /// and socket errors give ERROR_ENVIANT_DADES.
        /// </summary>
        public int EnviarMissatgeSocket(string codiUsuari, string dades, string so)
        {
            CCodisError.Codi miCodiError = CCodisError.Codi.OK;
            string senseXifrar;

            if (_inicialitzat)
            {
                lock (this)
                {
                    if (_socketsMandos.ContainsKey(codiUsuari))
                    {
                        senseXifrar = string.Empty;
                        if (so != SENSE_SO)
                            senseXifrar = "[TP=03|AVIS=" + so + ";" + dades + "]";
                        else
                            senseXifrar = "[TP=03|AVIS=" + dades + "]";
                        if (!EnviarMissatgeMando(senseXifrar, codiUsuari))
                            miCodiError = CCodisError.Codi.ERROR_ENVIANT_DADES;

                    }
                    else
                        miCodiError = CCodisError.Codi.ERROR_ENVIANT_DADES;
                }
            }
            else
                miCodiError = CCodisError.Codi.ERROR_DRIVER_NO_INICIAT;

            return (int)miCodiError;
        }
        /// <summary>
        /// Sends a button-colour frame to one unit. The button colour and state are printed in hex,
        /// so colorBoto 255 becomes FF and estat 10 becomes A, while colorText goes as given. An
        /// empty so is replaced by SENSE_SO.
        /// </summary>
        public int EnviarCanviColorBoto(string codiUsuari, string clauBoto, int colorBoto, string colorText, int estat, string so)
        {
            CCodisError.Codi miCodiError = CCodisError.Codi.OK;

            if (_inicialitzat)
            {
                lock (this)
                {
                    if (_socketsMandos.ContainsKey(codiUsuari))
                    {
                        if (so == "") so = SENSE_SO;
                        if (!EnviarMissatgeMando("[TP=05|BOTO=" +
                                                clauBoto + "|CBOTO=" + string.Format("{0:X2}", colorBoto) + "|CTEXT=" + colorText + "|CESTAT=" + string.Format("{0:X1}",estat) + "|SO=" + so + "]", codiUsuari))
                            miCodiError = CCodisError.Codi.ERROR_ENVIANT_DADES;
                    }
                    else
                        miCodiError = CCodisError.Codi.ERROR_ENVIANT_DADES;
                }
            }
            else
                miCodiError = CCodisError.Codi.ERROR_DRIVER_NO_INICIAT;

            return (int)miCodiError;
        }

        /// <summary>
        /// Sends the same colour frame to every connected unit, with so sent as given; the result
        /// is ERROR_ENVIANT_DADES if any send fails.
        /// </summary>
        public int EnviarCanviColorBotoTothom(string clauBoto, int colorBoto, string colorText, int estat, string so)
        {
            CCodisError.Codi miCodiError = CCodisError.Codi.OK;

            if (_inicialitzat)
            {
                foreach(string user in _socketsMandos.Keys)
                {
                    if (!EnviarMissatgeMando("[TP=05|BOTO=" +
                                                clauBoto + "|CBOTO=" + string.Format("{0:X2}", colorBoto) + "|CTEXT=" + colorText + "|CESTAT=" + string.Format("{0:X1}",estat) + "|SO=" + so + "]", user))
                        miCodiError = CCodisError.Codi.ERROR_ENVIANT_DADES;
                }
            }
            else
                miCodiError = CCodisError.Codi.ERROR_DRIVER_NO_INICIAT;

            return (int)miCodiError;
        }

        #endregion Metodes_Enviament_Socket

        #region Metodes_ComprovacionsConnexions
        /// <summary>
        /// Reports OK only while the multicast thread loop is running.
        /// </summary>
        public int ComprovarConnexioFisica()
        {
            CCodisError.Codi miCodiError = CCodisError.Codi.OK;

            if (_inicialitzat)
            {
                if (!_connectatMulticast)
                    miCodiError = CCodisError.Codi.ERROR_DISPOSITIU_NO_CONNECTAT_FISICAMENT;

            }
            else
                miCodiError = CCodisError.Codi.ERROR_DRIVER_NO_INICIAT;
            return (int)miCodiError;
        }
        #endregion Metodes_ComprovacionsConnexions
        #endregion Metodes_Publics
  
        #region Metodes_Privats

        /// <summary>
        /// Returns the first IPv4 address in the local host's DNS entry as dotted text, or null
        /// when it has none.
        /// </summary>
        private string GetLocalIP()
	{
		string localIP=null;
		IPHostEntry host;
		host = Dns.GetHostEntry(Dns.GetHostName());
		
        foreach (IPAddress ip in host.AddressList)
        {
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
			    localIP = ip.ToString();
			    break;
            }
		}
		return localIP;
	}

        /// <summary>
        /// Copies the message, replacing every '€' with a backslash; for example "5€" becomes "5\".
        /// </summary>
        private string substituirCaractersEspecials(string missatge)
        {
            string temp = string.Empty;
            char caracter;
            char[] caracters = missatge.ToCharArray();
            for (int i = 0; i < caracters.Length; i++)
            {
                caracter = caracters[i];
                if (caracter == '€')
                    temp += '\\';
                else
                    temp += caracter.ToString();
            }
            return temp;
        }
        /// <summary>
        /// Parses the group address, binds a UdpClient on the group's port, joins the group with
        /// the TTL constant and creates both queues, which the duplicate-name probe needs. The
        /// thread is started only when no other service answers with this name; otherwise the
        /// socket is closed and false is returned. An address that does not parse also returns
        /// false.
        /// </summary>
        private bool EngegarSocketMulticast(string ip, int port)
        {
            encoding = new System.Text.UTF8Encoding();
            bool val = true;
            IPAddress ipaddress = null;

            if (!IPAddress.TryParse(ip, out ipaddress))
            {
                val = false;
                _socketMulticast = null;
            }
            else
            {
                _remoteEPMulticast = new IPEndPoint(ipaddress, port);
                _socketMulticast = new UdpClient(port);
                _socketMulticast.JoinMulticastGroup(ipaddress, MULTICAST_TTL);
                _arrayEnviamentsMulticast = new ArrayList();
                _arrayRebutsMulticast = new ArrayList();

                // Runs before the thread exists, so the probe's sends and reads do not compete
                // with the loop.
                if (!existeixenSubhastesRepetides())
                {
                    //Crear el thread d'escolta de missatges
                    _threadMulticast = new Thread(new ThreadStart(ThreadMulticast));
                    //Comença l'execució del thread
                    _finalitzar = false;
                    _threadMulticast.Start();
                }
                else
                {
                    val = false;
                    _socketMulticast.Close();
                    _socketMulticast = null;
                }
            }

            return val;
        }

        /// <summary>
        /// Sets the stop flag under the lock, lets Join wait for the loop to finish its current
        /// pass, and only then closes the socket, so a normal stop never leaves the loop using a
        /// closed socket.
        /// </summary>
        private void TancarSocketMulticast()
        {
            lock (this)
            {
                _finalitzar = true;
            }
            if (_threadMulticast != null) _threadMulticast.Join();
            _threadMulticast = null;
            if (_socketMulticast != null) _socketMulticast.Close();
            _socketMulticast = null;
            _connectatMulticast = false;
        }

        /// <summary>
        /// Each pass reads at most one datagram, handles every received frame, sends at most one
        /// queued frame and then sleeps, so queued frames leave at no more than one per pass. The
        /// stop flag is copied under the lock at the end of the pass.
        /// </summary>
        private void ThreadMulticast()
        {
            bool finalitzar = false;


            _connectatMulticast = true;
            while (!finalitzar)
            {
                LlegirDadesMulticast();
                TractarDadesRebudesMulticast();
                EnviarDadesMulticast();
                Thread.Sleep(TEMPS_ESPERA_THREAD_MULTICAST);
                lock (this)
                {
                    finalitzar = _finalitzar;
                }
            }
            _connectatMulticast = false;
        }

        /// <summary>
        /// Peeks at the oldest queued frame under the lock, encrypts and sends it outside the lock,
        /// then removes it. The frame is removed even when sending throws, and false is returned in
        /// that case; with an empty queue nothing happens and true is returned.
        /// </summary>
        private bool EnviarDadesMulticast()
        {
            bool val = true;
            string enviament = string.Empty;

            lock (this)
            {
                if (_arrayEnviamentsMulticast.Count > 0)
                    enviament = (string)_arrayEnviamentsMulticast[0];
                else
                    enviament = null;
            }
            if (enviament != null)
            {
                try
                {
                    Byte[] buffer;
                    enviament = CComanda.xifrarTrama(enviament, string.Format("{0:X2}", CComanda.nouAleatori())).ToLower();
                    buffer = encoding.GetBytes(enviament);
                    _socketMulticast.Send(buffer, buffer.Length, _remoteEPMulticast);
                }
                catch (Exception) { val = false; }
                lock (this)
                {
                    _arrayEnviamentsMulticast.RemoveAt(0);
                }
            }
            return val;
        }

        /// <summary>
        /// Receives one datagram only when data is waiting, so Receive never blocks the loop, and
        /// stores its decrypted text.
        /// </summary>
        private bool LlegirDadesMulticast()
        {

            IPEndPoint remoteIPEndPoint = new IPEndPoint(IPAddress.Any, 0);
            if (_socketMulticast.Available > 0)
            {
                Byte[] receiveBuffer = _socketMulticast.Receive(ref remoteIPEndPoint);

                lock (this)
                {
                    _arrayRebutsMulticast.Add(CComanda.desxifrarTrama(encoding.GetString(receiveBuffer)));
                }
            }

            return true;
        }

        /// <summary>
        /// Keeps only the first discovery probe in the received list and removes later copies. For
        /// [A, P, B, P, P], with P the probe, the first P stays and the search from the next index
        /// removes the other two, leaving [A, P, B].
        /// </summary>
        private void FiltrarLlistaRebutsMulticast()
        {
            int primer,idx;
            //Eliminar les repeticions
            if (_arrayRebutsMulticast.Count > 1)
            {
                primer = _arrayRebutsMulticast.IndexOf("[IPOD-->PC#TP=00]");
                if (primer >= 0)
                {
                    lock (this)
                    {
                        idx = primer + 1;
                        // The search starts after the first match, so IndexOf returns either a
                        // later index, which is above zero, or -1, which ends the loop.
                        while ((idx = _arrayRebutsMulticast.IndexOf("[IPOD-->PC#TP=00]", idx)) > 0)
                            _arrayRebutsMulticast.RemoveAt(idx);
                    }
                }
            }
        }

        /// <summary>
        /// Sends one discovery probe, waits two seconds, reads every waiting datagram and scans the
        /// replies. Returns true when a reply starting with [PC--&gt;IPOD#TP=00|IP= names the same
        /// service as _nomServei. The received list is emptied in every case.
        /// </summary>
        private bool existeixenSubhastesRepetides()
        {
            bool val=false;

            _arrayEnviamentsMulticast.Add("[IPOD-->PC#TP=00]");
            EnviarDadesMulticast();
            System.Threading.Thread.Sleep(2000);
            while (_socketMulticast.Available > 0) LlegirDadesMulticast();

            FiltrarLlistaRebutsMulticast();
            string trama = string.Empty;
            while (_arrayRebutsMulticast.Count > 0)
            {
                trama = ((string)_arrayRebutsMulticast[0]);
                // Frames of 25 characters or fewer are skipped, which also keeps Substring(0, 20)
                // in range.
                if (trama.Length > 25)
                {
                    if (trama.Substring(0, 20) == "[PC-->IPOD#TP=00|IP=")
                    {
                        int posIniciNom = trama.IndexOf("|NOM=")+5;
                        int posFinalNom = trama.IndexOf("]");
                        // When |NOM= is missing, IndexOf gives -1 and the start becomes 4, so
                        // posIniciNom > 4 rejects it; the start must also lie before the closing
                        // bracket.
                        if (posIniciNom < posFinalNom && posIniciNom>4)
                        {
                            string nomProposat = trama.Substring(posIniciNom, posFinalNom - posIniciNom);
                            if (nomProposat == _nomServei)
                                val = true;
                        }
                    }
                }
                lock (this)
                {_arrayRebutsMulticast.RemoveAt(0);}
            }
            return val;
        }

        /// <summary>
        /// Answers each discovery probe with the hex service address, the TCP port as four
        /// lowercase hex digits, and the name. Port 5000 gives 1388, so a reply reads
        /// [PC--&gt;IPOD#TP=00|IP=c0a8010a:1388|NOM=name]; every other received frame is discarded.
        /// </summary>
        private bool TractarDadesRebudesMulticast()
        {
            bool val = true;

            FiltrarLlistaRebutsMulticast();
            string trama = string.Empty;
            while (_arrayRebutsMulticast.Count > 0)
            {
                trama = ((string)_arrayRebutsMulticast[0]);
                if (trama == "[IPOD-->PC#TP=00]")
                {
                    _arrayEnviamentsMulticast.Add("[PC-->IPOD#TP=00|IP=" + _ipServeiHex + ":" + string.Format("{0:X4}", _portMandos).ToLower() + "|NOM=" + _nomServei + "]");
                }

                lock (this)
                {
                    _arrayRebutsMulticast.RemoveAt(0);
                }
            }
            return val;
        }

        /// <summary>
        /// Reads the running flag under the same lock the thread uses.
        /// </summary>
        private bool ComprovarConnexioMulticast()
        {
            bool val = false;
            lock (this)
            {
                val = _connectatMulticast;
            }

            return val;
        }


        /// <summary>
        /// Returns true only when the text starts with '[' and ends with ']'.
        /// </summary>
        private bool parsejarTramaSocket(string trama, ref CComanda comanda)
        {
            bool val = false;

            if (trama.Substring(0, 1) != "[" || trama.Substring(trama.Length - 1, 1) != "]")
            {
                val = false;
                comanda = null;
            }
            else
            {
                val = true;
                string contingutTrama;

                contingutTrama = trama.Substring(1, trama.Length - 2);

                string[] parametres = contingutTrama.Split(',');
            }

            return val;
        }

        /// <summary>
        /// Binds a TCP socket on every local address at the given port, listens with a backlog of 4
        /// and starts the asynchronous accept loop in OnClientConnect; a SocketException gives
        /// false.
        /// </summary>
        private bool EngegarServidorEscoltarMandos(int port)
        {
            bool val = true;

            try
            {
                _socketPpal = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint _miIPLocal = new IPEndPoint(IPAddress.Any, port);
                _socketPpal.Bind(_miIPLocal);
                _socketPpal.Listen(4);
                _socketPpal.BeginAccept(new AsyncCallback(OnClientConnect), null);
            }
            catch (SocketException ) { val = false; }
            return val;
        }

        /// <summary>
        /// Sends a message to every connected unit. The keys are copied to an array first, so the
        /// map can change during sending without breaking the loop.
        /// </summary>
        private bool EnviarMissatgeMando(string missatge)
        {
            bool val = true;
            try
            {
                string[] temp = new string[_socketsMandos.Count];
                _socketsMandos.Keys.CopyTo(temp, 0);
                foreach (string tempKey in temp)
                    EnviarMissatgeMando(missatge, tempKey);
            }
            catch (SocketException ) { val = false; }
            return val;
        }

        /// <summary>
        /// Replaces each '€', encrypts with a fresh key from nouAleatori, lowercases the text and
        /// sends it as UTF-8 if the user has a connected socket. Returns false only on
        /// SocketException, so a missing or disconnected socket still returns true.
        /// </summary>
        private bool EnviarMissatgeMando(string missatge, string destinatari)
        {
            bool val = true;

            try
            {
                string enviamentXifrat = CComanda.xifrarTrama(substituirCaractersEspecials(missatge), string.Format("{0:X2}", CComanda.nouAleatori())).ToLower();
                Socket soquetMando = (Socket)_socketsMandos[destinatari];
                if (soquetMando != null)
                {
                    if (soquetMando.Connected)
                        soquetMando.Send(System.Text.Encoding.UTF8.GetBytes(enviamentXifrat));
                }
            }
            catch (SocketException ) { val = false; }
            return val;
        }

        /// <summary>
        /// Closes the listener and every unit socket; the map entries are left in place.
        /// </summary>
        private void CloseSockets()
        {
            if (_socketPpal != null)
            {
                _socketPpal.Close();
                _socketPpal = null;
            }

            if (_socketsMandos.Count > 0)
            {
                foreach (Socket temp in _socketsMandos.Values)
                {
                    if (temp != null)
                        temp.Close();
                }
            }
        }

        /// <summary>
        /// Handles every complete frame held by the packet, parsing each into a CComanda and
        /// dispatching on its type: login, button press, disconnect or reconnect. Unknown types
        /// make the result false, and frames that fail to parse are skipped. A disconnect sets s to
        /// null so OnDataReceived stops receiving on it.
        /// </summary>
        private bool TractaSocket(ref SocketPacket s)
        {
            bool val = true;

            string enviament;
            CComanda comanda = null;
            if (s.hiHaTrames())
            {
                foreach (string trama in s.retornarTrames())
                {
                    comanda = new CComanda();
                    if (comanda.omplirComanda(trama))
                    {
                        switch (int.Parse((string)comanda.retornarParametre(CComanda.ClausHashTable.CLAU_TIPUSCOMANDA)))
                        {
                            case (int)CComanda.TipusComanda.COMANDA_LOGIN:
                                // comprovarUsuari returns 0 for a valid user with no socket, 3 for
                                // a valid user already connected, 1 for a wrong password and 2 for
                                // an unknown user.
                                int result = comprovarUsuari((string)comanda.retornarParametre(CComanda.ClausHashTable.CLAU_CODICOMPRADOR), (string)comanda.retornarParametre(CComanda.ClausHashTable.CLAU_PASSWORD));
                                if (result==0 || result==3)
                                {
                                    // For a user who is already connected, the old socket entry is
                                    // removed after a short pause so the Add below does not hit a
                                    // duplicate key; the old socket is not closed here.
                                    if (result == 3)
                                    {
                                        Thread.Sleep(200);
                                        lock (this)
                                        {
                                            _socketsMandos.Remove((string)comanda.retornarParametre(CComanda.ClausHashTable.CLAU_CODICOMPRADOR));
                                        }
                                    }
                                    lock (this)
                                    {
                                        _socketsMandos.Add((string)comanda.retornarParametre(CComanda.ClausHashTable.CLAU_CODICOMPRADOR), s.soquet);
                                        s.codiComprador = (string)comanda.retornarParametre(CComanda.ClausHashTable.CLAU_CODICOMPRADOR);
                                        (((CUsuari)_llistaUsers[(string)comanda.retornarParametre(CComanda.ClausHashTable.CLAU_CODICOMPRADOR)])).numSerieDispositiu = (string)comanda.retornarParametre(CComanda.ClausHashTable.CLAU_NUMSERIE);
                                        (((CUsuari)_llistaUsers[(string)comanda.retornarParametre(CComanda.ClausHashTable.CLAU_CODICOMPRADOR)])).versioSoftware = (string)comanda.retornarParametre(CComanda.ClausHashTable.CLAU_VERSIOSOFTWARE);
                                    }

                                    // The success reply carries the buyer count and one |XX=text
                                    // field per word of the user's language, where XX is the word
                                    // code in two hex digits. A configured sound for that code
                                    // goes first, followed by ';'. An unknown language falls back
                                    // to DEFECTE.
                                    enviament = "[TP=00|R=Y|NCOMP=" + (((CUsuari)_llistaUsers[(string)comanda.retornarParametre(CComanda.ClausHashTable.CLAU_CODICOMPRADOR)])).numCompradors.ToString();
                                    UnIdioma idioma=_llistaIdiomes.retornaIdioma((((CUsuari)_llistaUsers[(string)comanda.retornarParametre(CComanda.ClausHashTable.CLAU_CODICOMPRADOR)])).idioma);
                                    if (idioma == null)
                                        idioma=_llistaIdiomes.retornaIdioma("DEFECTE");
                                    foreach(int codiParaula in idioma.retornaDiccionari().Keys)
                                    {
                                        enviament += string.Format("|{0:X2}=",codiParaula);
                                        if (_llistaSonsBotons.Contains(codiParaula))
                                            enviament += _llistaSonsBotons[codiParaula] + ";";
                                        enviament += idioma.retornarParaula((UnIdioma.clauParaula)codiParaula);
                                    }
                                    enviament += "]";
                                    enviament = CComanda.xifrarTrama(enviament,string.Format("{0:X2}",CComanda.nouAleatori())).ToLower();
                                    s.soquet.Send(System.Text.Encoding.UTF8.GetBytes(enviament));
                                }
                                else
                                {
                                    // Failure replies are encrypted but not lowercased; results 1
                                    // and 2 send different messages.
                                    if (result == 1)
                                    {
                                        enviament = "[TP=00|R=N|MSG=ERROR]";
                                        enviament=CComanda.xifrarTrama(enviament,string.Format("{0:X2}",CComanda.nouAleatori()));
                                        s.soquet.Send(System.Text.Encoding.UTF8.GetBytes(enviament));
                                    }
                                    else
                                    {
                                        if (result == 2)
                                        {
                                            enviament = "[TP=00|R=N|MSG=USER ERROR]";
                                            enviament=CComanda.xifrarTrama(enviament,string.Format("{0:X2}",CComanda.nouAleatori()));
                                            s.soquet.Send(System.Text.Encoding.UTF8.GetBytes(enviament));
                                        }
                                    }
                                }
                                
                                break;
                            case (int)CComanda.TipusComanda.COMANDA_COMPRAR:
                                // Queues the press with the sender's user code and button for the
                                // polling methods.
                                CMando mando = new CMando();
                                mando.Codi = (string)comanda.retornarParametre(CComanda.ClausHashTable.CLAU_CODICOMPRADOR);
                                mando.Tecla = (string)comanda.retornarParametre(CComanda.ClausHashTable.CLAU_BOTOPREMUT);
                                lock (_llistaMandos)
                                { _llistaMandos.Add(mando); }
                                break;
                            case (int)CComanda.TipusComanda.COMANDA_DESCONNECTAR:
                                // Removes the entry by the code given in the frame, closes the
                                // socket and clears s through ref so no further receive is
                                // started.
                                lock (this)
                                {
                                    _socketsMandos.Remove(comanda.retornarParametre(CComanda.ClausHashTable.CLAU_CODICOMPRADOR));
                                }
                                s.soquet.Close();
                                s = null;
                                break;
                            case (int)CComanda.TipusComanda.COMANDA_RECONNEXIO:
                                // If the user is valid and already connected, the old socket is
                                // closed and removed, so the following check returns 0 and the new
                                // socket can be registered.
                                lock (this)
                                {
                                    if (comprovarUsuari((string)comanda.retornarParametre(CComanda.ClausHashTable.CLAU_CODICOMPRADOR), (string)comanda.retornarParametre(CComanda.ClausHashTable.CLAU_PASSWORD)) == 3)
                                    {
                                        ((Socket)_socketsMandos[(string)comanda.retornarParametre(CComanda.ClausHashTable.CLAU_CODICOMPRADOR)]).Close();
                                        _socketsMandos.Remove((string)comanda.retornarParametre(CComanda.ClausHashTable.CLAU_CODICOMPRADOR));
                                    }
                                }
                                comanda.afegirParametre(CComanda.ClausHashTable.CLAU_TIPUSCOMANDA, string.Format("{0:00}", (int)CComanda.TipusComanda.COMANDA_LOGIN));
                                if (comprovarUsuari((string)comanda.retornarParametre(CComanda.ClausHashTable.CLAU_CODICOMPRADOR), (string)comanda.retornarParametre(CComanda.ClausHashTable.CLAU_PASSWORD)) == 0)
                                {
                                    //Usuari and password correcte
                                    lock (this)
                                    {
                                        _socketsMandos.Add((string)comanda.retornarParametre(CComanda.ClausHashTable.CLAU_CODICOMPRADOR), s.soquet);
                                        s.codiComprador = (string)comanda.retornarParametre(CComanda.ClausHashTable.CLAU_CODICOMPRADOR);
                                    }
                                    // The reconnect reply lists the language words without the
                                    // buyer count or button sounds.
                                    enviament = "[TP=00|R=Y";
                                    UnIdioma idioma=_llistaIdiomes.retornaIdioma((((CUsuari)_llistaUsers[(string)comanda.retornarParametre(CComanda.ClausHashTable.CLAU_CODICOMPRADOR)])).idioma);
                                    if (idioma == null)
                                        idioma=_llistaIdiomes.retornaIdioma("DEFECTE");

                                    foreach(int codiParaula in idioma.retornaDiccionari().Keys)
                                    {
                                        enviament += string.Format("|{0:X2}=",codiParaula);
                                        enviament += idioma.retornarParaula((UnIdioma.clauParaula)codiParaula);
                                    }
                                    enviament += "]";
                                    enviament=CComanda.xifrarTrama(enviament,string.Format("{0:X2}",CComanda.nouAleatori())).ToLower();
                                    s.soquet.Send(System.Text.Encoding.UTF8.GetBytes(enviament));
                                }
                                else
                                {
                                    // Any result other than 0 gets the same rejection frame.
                                    enviament = "[TP=00|R=N|MSG=Login error.]";
                                    enviament=CComanda.xifrarTrama(enviament,string.Format("{0:X2}",CComanda.nouAleatori()));
                                    s.soquet.Send(System.Text.Encoding.UTF8.GetBytes(enviament));
                                }
                                break;
                            default:
                                val = false;
                                break;
                        }
                    }
                }
            }
            return val;
        }
        /// <summary>
        /// Checks a login against the tables under the lock. A valid user already in the socket map
        /// gives 3, a name not in the user table gives 2, a wrong password gives 1, and any other
        /// case gives 0.
        /// </summary>
        private int comprovarUsuari(string usuari, string passwd)
        {
            int val = 0;
            lock (this)
            {
                if (_socketsMandos.ContainsKey(usuari) && _llistaUsers.ContainsKey(usuari) && ((CUsuari)_llistaUsers[usuari]).password == passwd)
                    val = 3;
                else
                {
                    if (!_llistaUsers.ContainsKey(usuari))
                        val = 2;
                    else
                    {
                        if ((((CUsuari)_llistaUsers[usuari]).password != passwd))
                            val = 1;
                    }
                }
            }
            return val;
        }

        /// <summary>
        /// Completes an accept, wraps the new socket in a SocketPacket, starts its receive and
        /// posts the next accept. Closing the listener makes EndAccept throw
        /// ObjectDisposedException, which ends the loop; a reset or aborted connection re-arms the
        /// accept, and any other error ends it.
        /// </summary>
        public void OnClientConnect(IAsyncResult asyn)
        {
            try
            {
                Socket workerSocket = _socketPpal.EndAccept(asyn);
                SocketPacket theSocPkt = new SocketPacket(workerSocket);
                WaitForData(theSocPkt);
                _socketPpal.BeginAccept(new AsyncCallback(OnClientConnect), null);
            }
            catch (ObjectDisposedException ) {}
            catch (SocketException e)
            {
                if (e.SocketErrorCode == SocketError.ConnectionReset || e.SocketErrorCode == SocketError.ConnectionAborted)
                    _socketPpal.BeginAccept(new AsyncCallback(OnClientConnect), null);
            }
            catch {}
        }

        /// <summary>
        /// Starts an asynchronous receive into the packet's buffer, passing the packet as state so
        /// OnDataReceived can find it.
        /// </summary>
        public void WaitForData(SocketPacket s)
        {
            try
            {
                if (_pfnWorkerCallBack == null) {
                    _pfnWorkerCallBack = new AsyncCallback(OnDataReceived);
                }
                s.soquet.BeginReceive(s.dataBuffer, 0, s.dataBuffer.Length, SocketFlags.None, _pfnWorkerCallBack, s);
            }
            catch (SocketException ) { }
        }

        /// <summary>
        /// Decodes the received bytes as UTF-8, appends them to the packet, handles the complete
        /// frames, and re-arms the receive unless the packet was cleared. A zero-byte read means
        /// the peer closed; the map entry is removed only while it still holds this same socket, so
        /// a newer login for the same code keeps its socket.
        /// </summary>
        public void OnDataReceived(IAsyncResult asyn)
        {
            
            SocketPacket s = (SocketPacket)asyn.AsyncState;
            int iRx = 0;

            try
            {
                iRx = s.soquet.EndReceive(asyn);
                if (iRx > 0)
                {
                    // UTF-8 never yields more characters than bytes, so iRx + 1 slots are enough;
                    // only the first charLen characters are kept.
                    char[] chars = new char[iRx + 1];
                    System.Text.Decoder d = System.Text.Encoding.UTF8.GetDecoder();
                    int charLen = d.GetChars(s.dataBuffer, 0, iRx, chars, 0);
                    s.afegirDadesRebudes(new System.String(chars).Substring(0,charLen));
                    TractaSocket(ref s);
                    if (s != null) WaitForData(s);
                }
                else
                {
                    lock (this)
                    {
                        if ((Socket)_socketsMandos[s.codiComprador] == s.soquet) _socketsMandos.Remove(s.codiComprador);
                    }
                }
            }
            catch (ObjectDisposedException ) 
            {
                // A disposed socket is cleaned up the same way as a closed connection.
                lock (this)
                {
                    if ((Socket)_socketsMandos[s.codiComprador] == s.soquet) _socketsMandos.Remove(s.codiComprador);
                }
            }
            catch (SocketException ) {
            }
        }

        #endregion Metodes_Pirvats
    }
}
