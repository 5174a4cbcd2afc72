/*
 * Keeps per-language tables of three words keyed by clauParaula. CLlistaIdiomes maps a language
 * name to an UnIdioma, and each UnIdioma maps a clauParaula to its text. The list is created with
 * a "DEFECTE" entry holding English words, and that entry is recreated after every clear. Words
 * are added by a two-digit code, and a language is created on first use.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace GARTEVEX.Drivers
{
    class CLlistaIdiomes
    {
        private Hashtable _idiomes = null;

        public CLlistaIdiomes()
        {
            _idiomes = new Hashtable();
            OmplirIdiomaPerDefecte();
        }

        public void esborrarIdiomes()
        {
            // Clearing must come first, because OmplirIdiomaPerDefecte adds "DEFECTE" with
            // Hashtable.Add, which throws if the entry is still present.
            _idiomes.Clear();
            OmplirIdiomaPerDefecte();
        }

        public bool afegirParaulaIdioma(string idioma, string clau, string cadena)
        {
            bool ret = true;
            UnIdioma.clauParaula key = UnIdioma.clauParaula.COMPRAR;

            // Codes "00", "01" and "02" map to ENRERA, COMPRAR and DESCONNECTAT. Any other code
            // returns false and changes nothing. Adding to "DEFECTE" overwrites a default word.
            switch (clau)
            {
                case "00":
                    key = UnIdioma.clauParaula.ENRERA;
                    break;
                case "01":
                    key = UnIdioma.clauParaula.COMPRAR;
                    break;
                case "02":
                    key = UnIdioma.clauParaula.DESCONNECTAT;
                    break;
                default:
                    ret = false;
                    break;
            }
            if (ret)
            {
                if (!_idiomes.Contains(idioma))
                    _idiomes.Add(idioma, new UnIdioma());
                ((UnIdioma)_idiomes[idioma]).afegirParaula(key, cadena);
                ret = true;
            }

            return ret;
        }

        public UnIdioma retornaIdioma(string idioma)
        {
            // Returns null for a language that was never added.
            return (UnIdioma)_idiomes[idioma];
        }

        private void OmplirIdiomaPerDefecte()
        {
            UnIdioma defecte = new UnIdioma();
            defecte.afegirParaula(UnIdioma.clauParaula.COMPRAR, "BUY");
            defecte.afegirParaula(UnIdioma.clauParaula.ENRERA, "EXIT");
            defecte.afegirParaula(UnIdioma.clauParaula.DESCONNECTAT, "DISCONNECTED");
            _idiomes.Add("DEFECTE", defecte);
        }
    }

    class UnIdioma
    {
        public enum clauParaula
        {
            ENRERA = 0,
            COMPRAR = 1,
            DESCONNECTAT = 2
        };

        private Hashtable paraules = null;

        public UnIdioma()
        {
            paraules = new Hashtable();
        }

        public void afegirParaula(clauParaula k, string cadena)
        {
            try
            {
                // Hashtable.Add throws on an existing key, and the catch then swaps in the new
                // text, so a repeated key keeps the newest word.
                paraules.Add(k, cadena);
            }
            catch
            {
                paraules.Remove(k);
                paraules.Add(k, cadena);
            }
        }

        public void esborrarDiccionari()
        {
            paraules.Clear();
        }

        public string retornarParaula(clauParaula k)
        {
            string ret = null;
            if (paraules.Contains(k))
                ret = (string)paraules[k];
            return ret;
        }

        public Hashtable retornaDiccionari()
        {
            // Returns the live table rather than a copy, so changes made by the caller affect this
            // language.
            return paraules;
        }
    }
}
