/*
 * Holds one user's data as public fields: name, password, language, a count named numCompradors,
 * device serial number and software version. The constructors only assign fields. The shorter ones
 * set the serial number and version to empty strings, and none checks its arguments.
 */
namespace GARTEVEX.Drivers
{
    class CUsuari
    {
        public string nom_usuari;
        public string password;
        public string idioma;
        public int numCompradors;
        public string numSerieDispositiu;
        public string versioSoftware;

        public CUsuari()
        {
            this.nom_usuari = string.Empty;
            this.password = string.Empty;
            this.idioma = string.Empty;
            this.numCompradors = 0;
            this.numSerieDispositiu = string.Empty;
            this.versioSoftware = string.Empty;
        }

        public CUsuari(string nom, string pass, string lang, int nc)
        {
            this.nom_usuari = nom;
            this.password = pass;
            this.idioma = lang;
            this.numCompradors = nc;
            this.numSerieDispositiu = string.Empty;
            this.versioSoftware = string.Empty;
        }

        /// <summary>
        /// This is the only overload that sets all six fields.
        /// </summary>
        public CUsuari(string nom, string pass, string lang, int nc, string ns, string v)
        {
            this.nom_usuari = nom;
            this.password = pass;
            this.idioma = lang;
            this.numCompradors = nc;
            this.numSerieDispositiu = ns;
            this.versioSoftware = v;
        }
    }
}
