/*
 * Plain data holder pairing two public strings, Codi and Tecla.
 */
namespace GARTEVEX.Drivers
{
    public class CMando
    {
        public string Codi;
        public string Tecla;
        /// <summary>
        /// Sets nothing, so both fields stay null until assigned.
        /// </summary>
        public CMando()
        {

        }
    }
}
