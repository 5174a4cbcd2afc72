/*
 * Holds per-connection state: the socket, a one-byte buffer, a login state, a buyer code, a
 * protocol error count and the received text. afegirDadesRebudes appends incoming text and
 * immediately cuts every complete bracketed frame out into tramesCompletes, keeping any unfinished
 * tail. retornarTrames then hands over the collected frames and clears the list. The lock on this
 * instance guards the swaps of dadesRebudes and the copy-and-clear of tramesCompletes.
 */
using System;
using System.Collections;
using System.Net.Sockets;

namespace GARTEVEX.Drivers
{
	public class SocketPacket
	{
		public Socket soquet;
        public string dadesRebudes;
        public ArrayList tramesCompletes = null;

        public byte[] dataBuffer = new byte[1];

        public enum EstatMando
        {
            DESCONNECTAT = 0,
            NO_LOGAT,
            LOGAT
        };

        public EstatMando estat;
        public string codiComprador;

        public int numErrorsProtocol = 0;

        /// <summary>
        /// All constructors start with empty text and frame buffers. Only the four-argument one
        /// sets a state other than NO_LOGAT.
        /// </summary>
        public SocketPacket()
        {
            soquet = null;
            estat = EstatMando.NO_LOGAT;
            codiComprador = string.Empty;
            dadesRebudes = string.Empty ;
            tramesCompletes = new ArrayList();

        }
        
        public SocketPacket(Socket s)
		{
			soquet = s;
            estat = EstatMando.NO_LOGAT;
            codiComprador = string.Empty;
            dadesRebudes = string.Empty;
            tramesCompletes = new ArrayList(); 
    	}

        public SocketPacket(Socket s, string codi)
		{
			soquet = s;
            estat = EstatMando.NO_LOGAT;
            codiComprador = codi;
            dadesRebudes = string.Empty;
            tramesCompletes = new ArrayList(); 
		}

        public SocketPacket(Socket s, string codi, EstatMando e)
        {
            soquet = s;
            estat = e;
            codiComprador = codi;
            dadesRebudes = string.Empty;
            tramesCompletes = new ArrayList(); 
        }

        public void afegirDadesRebudes(string rebut)
        {
            this.dadesRebudes += rebut;

            separarTrames();
        }

        public void afegirTramaCompleta(string trama)
        {
            this.tramesCompletes.Add(trama);
        }

        public void esborrarDadesRebudes()
        {
            this.dadesRebudes = string.Empty;
        }

        public void esborrarTramesDisponibles()
        {
            this.tramesCompletes.Clear();
        }

        public bool hiHaTrames()
        {
            return tramesCompletes.Count > 0;
        }

        /// <summary>
        /// Takes the buffer out under the lock, parses it unlocked, then puts the leftover back in
        /// front of anything appended in the meantime, so the received order is kept.
        /// </summary>
        private void separarTrames()
        {
            int indexObrirTrama = 0;
            int indexTancarTrama = 0;

            string auxRebut;

            lock (this)
            {
                auxRebut = this.dadesRebudes;
                this.dadesRebudes = string.Empty;
            }

            // Text in front of a completed frame is discarded. Example: "xx[A][B" yields "[A]" and
            // leaves "[B" buffered for the next call.
            while (auxRebut.Contains("[") && auxRebut.Contains("]"))
            {
                indexObrirTrama = auxRebut.IndexOf("[");
                indexTancarTrama = auxRebut.IndexOf("]", indexObrirTrama);
                // A ']' that appears only before the first '[' ends the loop, so "]x[" stays
                // buffered whole.
                if (indexTancarTrama < 0)
                    break;

                if (indexObrirTrama < indexTancarTrama && indexObrirTrama >= 0 && indexTancarTrama > 0)
                    this.tramesCompletes.Add(auxRebut.Substring(indexObrirTrama, indexTancarTrama - indexObrirTrama + 1));

                auxRebut = auxRebut.Substring(indexTancarTrama + 1);
            }

            lock (this)
            {
                this.dadesRebudes = auxRebut + this.dadesRebudes;
            }
        }

        public ArrayList retornarTrames()
        {
            ArrayList ret = null;

            lock (this)
            {
                // Copies and clears under the same lock, and the caller owns the returned list.
                ret = new ArrayList(this.tramesCompletes);
                this.tramesCompletes.Clear();
            }

            return ret;
        }
	}
}
