/*
 * Defines the Codi enumeration of result codes, with OK as 0 and each following member taking the
 * next integer. The class itself holds no state.
 */
namespace GARTEVEX.Drivers
{
    public class CCodisError
    {
        public enum Codi
        {
            OK = 0,
            ERROR_CONNEXIO,
            ERROR_DRIVER_INICIAT_ANTERIORMENT,
            ERROR_DRIVER_NO_INICIAT,
            ERROR_INSTRUCCIO_NO_DEFINIDA,
            ERROR_ENVIANT_DADES,
            ERROR_LLEGINT_DADES,
            ERROR_DISPOSITIU_NO_CONNECTAT_FISICAMENT,
            ERROR_AFEGINT_PARAULA_IDIOMA,
            ERROR_RESPOSTA_PRO,
            ERROR_MAX_USERS
        }

        public CCodisError() { }
    }
}
