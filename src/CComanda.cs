/*
 * Parses, validates, builds and optionally encrypts text command frames of the form
 * [NAME=value|NAME=value]. omplirComanda takes a received frame, decrypts it with desxifrarTrama
 * when it carries a {hh} key header, stores the recognised fields in a Hashtable keyed by
 * ClausHashTable, and checks that the command type has its required fields. retornarTrama goes the
 * other way: it assembles a frame from the stored fields and, if asked, passes it to xifrarTrama
 * with a fresh random key from nouAleatori. The cipher chains each character to the previous plain
 * character and doubles the key byte at every step, so a frame can only be decoded from its start.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace GARTEVEX.Drivers
{
    public class CComanda
    {
        /// <summary>
        /// Shared by every instance and used only by nouAleatori to pick encryption keys.
        /// </summary>
        private static Random aleatori = new Random();
        public enum TipusComanda
        {
            COMANDA_LOGIN = 0,
            COMANDA_COMPRAR = 1,
            COMANDA_DESCONNECTAR = 2,
            COMANDA_ENVIARMISSATGE = 3,
            COMANDA_RECONNEXIO = 4
        };
        public enum ClausHashTable
        {
            CLAU_TIPUSCOMANDA = 0,
            CLAU_CODICOMPRADOR = 1,
            CLAU_PASSWORD = 2,
            CLAU_NUMSERIE = 3,
            CLAU_VERSIOSOFTWARE = 4,
            CLAU_BOTOPREMUT = 5
        };

        /// <summary>
        /// Holds one command's fields by ClausHashTable key. Values parsed from a frame are
        /// strings, and retornarTrama needs the type entry to be a string of digits.
        /// </summary>
        private Hashtable _parametresComanda;

        /// <summary>
        /// Decodes a frame laid out as '[', '{', two hex key digits, '}', then two hex digits per
        /// character, then ']'. The key arrives as clauStr and is not read from the frame here. The
        /// header test reads indexes 1 and 4, so input shorter than five characters throws, and
        /// input without the header comes back unchanged.
        /// </summary>
        public static string desxifrarTrama(string cadena, string clauStr)
        {
            string ret = string.Empty;

            if (cadena[1] == '{' && cadena[4] == '}')
            {
                int clau = Convert.ToInt32(clauStr, 16);
                ret = "[";
                int charAnt = clau;

                // Starts after the '}' at index 5 and stops before the final ']', reading one hex
                // pair for each encoded character.
                for (int i = 5; i < cadena.Length - 2; i += 2)
                {
                    // Undoes the encryption in reverse order: XOR with the current key byte first,
                    // then subtract the previous plain character, wrapping into 0..255. Example
                    // with key 0x10 and previous value 16: pair 74 is 116, 116 XOR 16 = 100, and
                    // 100 - 16 = 84, which is 'T'.
                    int myChar = Convert.ToInt32(cadena.Substring(i, 2), 16);
                    int charJustRebut = (myChar ^ clau);

                    charJustRebut -= charAnt;
                    if (charJustRebut < 0)
                        charJustRebut += 256;

                    // Uses the same key schedule as xifrarTrama: double the key and subtract 255
                    // when it goes over 255, so 200 becomes 145. Both sides must advance it once
                    // per character to stay in step.
                    clau = clau * 2;
                    if (clau > 255)
                        clau -= 255;

                    ret += Convert.ToChar(charJustRebut);
                    // Chains on the decoded character, which matches charAnt = charJustRebut in
                    // xifrarTrama.
                    charAnt = charJustRebut;
                }
                // Restores the closing bracket so the result has the '[' ... ']' shape that
                // omplirComanda checks for.
                ret += "]";
            }
            else
                ret = cadena;

            return ret;
        }

        /// <summary>
        /// Reads the two hex digits between '{' and '}' as the key and passes them to the
        /// two-argument overload. A plain frame is returned as it is.
        /// </summary>
        public static string desxifrarTrama(string cadena)
        {
            string ret;
            if (cadena[1] == '{' && cadena[4] == '}')
            {
                string clauDesxifrarPerLaTrama = cadena.Substring(2, 2);
                ret = desxifrarTrama(cadena, clauDesxifrarPerLaTrama);
            }
            else
            {
                ret = cadena;
            }
            return ret;
        }

        /// <summary>
        /// Encrypts a bracketed frame. The first and last characters are taken to be the brackets:
        /// they are not encoded but replaced by '[{key}' and ']'. clauStr must be valid hex,
        /// because Convert.ToInt32 with base 16 throws otherwise. Each inner character becomes two
        /// uppercase hex digits, so with a two-digit key a frame of n characters becomes 2n+2
        /// characters.
        /// </summary>
        public static string xifrarTrama(string cadena, string clauStr)
        {
            string ret = "[{" + clauStr + "}";
            int clau = Convert.ToInt32(clauStr, 16);
            int charAnt = clau;

            for (int i = 1; i < cadena.Length - 1; i++)
            {
                int charJustRebut = cadena[i];

                // Adds the previous plain character (the key itself for the first one) modulo 256,
                // then XORs the sum with the current key byte. Example: key 0x10 and 'T' (84) give
                // (84 + 16) % 256 = 100, and 100 XOR 16 = 116, which is written as 74.
                int myChar = (charJustRebut + charAnt) % 256;
                myChar = myChar ^ clau;

                clau = clau * 2;
                if (clau > 255)
                    clau -= 255;

                ret += string.Format("{0:X2}", myChar);
                // The next character is chained to this plain character, not to the encrypted
                // output.
                charAnt = charJustRebut;
            }
            ret += "]";

            return ret;
        }

        /// <summary>
        /// Random.Next excludes its upper bound, so keys range from 1 to 254 and always format as
        /// two hex digits. Doubling and subtracting 255 then keeps every later key byte within 1 to
        /// 254 as well.
        /// </summary>
        public static int nouAleatori()
        {
            return aleatori.Next(1, 255);
        }
        
        public CComanda() 
        {
            _parametresComanda = new Hashtable();
        }

        /// <summary>
        /// Replaces any existing value for the key, so setting it twice keeps only the latest
        /// value.
        /// </summary>
        public void afegirParametre(ClausHashTable k, object valor)
        {
            if (_parametresComanda.Contains(k))
                _parametresComanda.Remove(k);
            _parametresComanda.Add(k, valor);
        }

        /// <summary>
        /// Returns null when the key has not been set.
        /// </summary>
        public object retornarParametre(ClausHashTable k)
        {
            object ret = null;
            if(_parametresComanda.ContainsKey(k))
                ret = _parametresComanda[k];
            return ret;
        }

        /// <summary>
        /// Fills this instance from a received frame, encrypted or plain. Returns true only if the
        /// frame is bracketed, its TP field is a known command and that command's required fields
        /// are present. Fields are stored with Hashtable.Add, so a field repeated in the frame, or
        /// one already set on this instance, throws ArgumentException.
        /// </summary>
        public bool omplirComanda(string cadena)
        {
            bool ret = false;
            string cadDesxifrada = desxifrarTrama(cadena);
            if(cadDesxifrada[0] == '[' && cadDesxifrada[cadDesxifrada.Length - 1] == ']')
            {
                // Strips the outer brackets and splits the rest into NAME=value tokens. A token
                // with more than one '=' splits into more than two parts and is not stored.
                string[] sTokensComandes = cadDesxifrada.Substring(1, cadDesxifrada.Length - 2).Split('|');
                foreach (string cInstruccio in sTokensComandes)
                {
                    string[] sTokensInstruccions = cInstruccio.Split('=');
                    if (sTokensInstruccions.Length == 2)
                    {
                        // Field names not listed here are skipped without error.
                        switch (sTokensInstruccions[0])
                        {
                            case "TP":
                                _parametresComanda.Add(ClausHashTable.CLAU_TIPUSCOMANDA, sTokensInstruccions[1]);
                                break;
                            case "NOM":
                                _parametresComanda.Add(ClausHashTable.CLAU_CODICOMPRADOR, sTokensInstruccions[1]);
                                break;
                            case "CLAU":
                                _parametresComanda.Add(ClausHashTable.CLAU_PASSWORD, sTokensInstruccions[1]);
                                break;
                            case "BOTO":
                                _parametresComanda.Add(ClausHashTable.CLAU_BOTOPREMUT, sTokensInstruccions[1]);
                                break;
                            case "NS":
                                _parametresComanda.Add(ClausHashTable.CLAU_NUMSERIE, sTokensInstruccions[1]);
                                break;
                            case "V":
                                _parametresComanda.Add(ClausHashTable.CLAU_VERSIOSOFTWARE, sTokensInstruccions[1]);
                                break;

                        }
                        ret = true;
                    }
                    else
                        ret = false;

                }
                if (ret && _parametresComanda.Contains(ClausHashTable.CLAU_TIPUSCOMANDA))
                {
                    ret = false;
                    // TP must be a decimal integer, because int.Parse throws on anything else.
                    // Required fields by type: login and reconnection need NOM, CLAU, NS and V;
                    // purchase needs NOM and BOTO; disconnection needs NOM.
                    switch (int.Parse((string)_parametresComanda[ClausHashTable.CLAU_TIPUSCOMANDA]))
                    {
                        case (int)TipusComanda.COMANDA_LOGIN:
                            if(_parametresComanda.Contains(ClausHashTable.CLAU_CODICOMPRADOR) && _parametresComanda.Contains(ClausHashTable.CLAU_PASSWORD) && _parametresComanda.Contains(ClausHashTable.CLAU_NUMSERIE) && _parametresComanda.Contains(ClausHashTable.CLAU_VERSIOSOFTWARE))
                                ret = true;
                            break;

                        case (int)TipusComanda.COMANDA_COMPRAR:
                             if(_parametresComanda.Contains(ClausHashTable.CLAU_CODICOMPRADOR) && _parametresComanda.Contains(ClausHashTable.CLAU_BOTOPREMUT))
                                ret = true;
                             break;

                        case (int)TipusComanda.COMANDA_DESCONNECTAR:
                            if(_parametresComanda.Contains(ClausHashTable.CLAU_CODICOMPRADOR))
                                ret = true;
                            break;

                        case (int)TipusComanda.COMANDA_RECONNEXIO:
                            if(_parametresComanda.Contains(ClausHashTable.CLAU_CODICOMPRADOR) && _parametresComanda.Contains(ClausHashTable.CLAU_PASSWORD) && _parametresComanda.Contains(ClausHashTable.CLAU_NUMSERIE) && _parametresComanda.Contains(ClausHashTable.CLAU_VERSIOSOFTWARE))
                                ret = true;
                            break;

                        // Any other type number, including COMANDA_ENVIARMISSATGE, is rejected.
                        default:
                             ret = false;
                             break;
                    }

                }
                else
                    ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Builds the plain frame for the stored command type in the same NAME=value layout that
        /// omplirComanda parses, and encrypts it when xifrat is true. Returns null when a required
        /// field checked here is missing or the type has no frame layout.
        /// </summary>
        public string retornarTrama(bool xifrat)
        {
            string ret = string.Empty;
            if (_parametresComanda.Contains(ClausHashTable.CLAU_TIPUSCOMANDA))
            {
                // The stored type value is cast to string, so it must have been set as a string
                // such as "0". omplirComanda always stores strings.
                switch (int.Parse((string)_parametresComanda[ClausHashTable.CLAU_TIPUSCOMANDA]))
                {
                    case (int)TipusComanda.COMANDA_LOGIN:
                        if (_parametresComanda.Contains(ClausHashTable.CLAU_CODICOMPRADOR) && _parametresComanda.Contains(ClausHashTable.CLAU_PASSWORD) && _parametresComanda.Contains(ClausHashTable.CLAU_NUMSERIE) && _parametresComanda.Contains(ClausHashTable.CLAU_VERSIOSOFTWARE))
                            ret = "[TP=" + _parametresComanda[ClausHashTable.CLAU_TIPUSCOMANDA] + "|NOM=" + _parametresComanda[ClausHashTable.CLAU_CODICOMPRADOR] + "|CLAU=" + _parametresComanda[ClausHashTable.CLAU_PASSWORD] + "|NS=" + _parametresComanda[ClausHashTable.CLAU_NUMSERIE] + "|V=" + _parametresComanda[ClausHashTable.CLAU_VERSIOSOFTWARE] + "]";
                        else
                            ret = null;
                        break;

                    case (int)TipusComanda.COMANDA_COMPRAR:
                        if (_parametresComanda.Contains(ClausHashTable.CLAU_CODICOMPRADOR) && _parametresComanda.Contains(ClausHashTable.CLAU_BOTOPREMUT))
                            ret = "[TP=" + _parametresComanda[ClausHashTable.CLAU_TIPUSCOMANDA] + "|NOM=" + _parametresComanda[ClausHashTable.CLAU_CODICOMPRADOR] + "|BOTO=" + _parametresComanda[ClausHashTable.CLAU_BOTOPREMUT]+ "]";    
                        else
                            ret = null;
                        break;

                    case (int)TipusComanda.COMANDA_DESCONNECTAR:
                        if (_parametresComanda.Contains(ClausHashTable.CLAU_CODICOMPRADOR))
                            ret = "[TP=" + _parametresComanda[ClausHashTable.CLAU_TIPUSCOMANDA] + "|NOM=" + _parametresComanda[ClausHashTable.CLAU_CODICOMPRADOR] + "]";   
                        else
                            ret = null;
                        break;

                    case (int)TipusComanda.COMANDA_RECONNEXIO:
                        if (_parametresComanda.Contains(ClausHashTable.CLAU_CODICOMPRADOR))
                            ret = "[TP=" + _parametresComanda[ClausHashTable.CLAU_TIPUSCOMANDA] + "|NOM=" + _parametresComanda[ClausHashTable.CLAU_CODICOMPRADOR] + "|CLAU=" + _parametresComanda[ClausHashTable.CLAU_PASSWORD] + "|NS=" + _parametresComanda[ClausHashTable.CLAU_NUMSERIE] + "|V=" + _parametresComanda[ClausHashTable.CLAU_VERSIOSOFTWARE] + "]";
                        else
                            ret = null;
                        break;

                    default:
                        ret = null;
                        break;
                    
                }
            }

            // With no TP entry, ret is still the empty string rather than null. With xifrat true
            // this step still runs, and the result is only the key header and the closing bracket.
            if (xifrat && ret != null)
                ret = xifrarTrama(ret, string.Format("{0:X2}", nouAleatori()));

            return ret;
        }

    }

}
