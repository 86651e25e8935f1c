namespace QUAVIREX.NFSe.Business
{
    /// <summary>
    /// Indica se Th deve finalizar
    /// </summary>
    public class ThreadId
    {
        private bool _finalizar;

        /// <summary>
        /// Indica se Th deve finalizar
        /// </summary>
        /// <returns> finalizar </returns>
        public bool finalizar
        {
            get
            {
                return _finalizar;
            }
            set
            {
                _finalizar = value;
            }
        }
    }
}
