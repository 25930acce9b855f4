using System.Collections.Generic;

namespace MITEVEX.Lang
{
    /// <summary>
    /// Relaciona una Enum con la posición en la traducción localizada
    /// </summary>
    public class EnumTrans<T> where T : struct
    {
        #region Members
        #endregion Members

        #region Properties
        public T Enum { get; set; }

        public string Trans { get; set; }
        #endregion Properties

        #region Ctor
        #endregion Ctor

        #region Methods
        /// <summary>
        /// Busca en la lista de Enums y traducciones el valor de la enum
        /// </summary>
        public static EnumTrans<T> Trova(List<EnumTrans<T>> list, T val)
        {
            // A null list behaves as empty. Returns the first entry whose Enum equals val, or null
            // if there is none.
            if (list != null)
            {
                foreach (EnumTrans<T> et in list)
                {
                    if (et.Enum.Equals(val))
                        return et;
                }
            }
            return null;
        }

        public static EnumTrans<T> Trova(List<EnumTrans<T>> list, string enumToEval)
        {
            if (!string.IsNullOrWhiteSpace(enumToEval))
            {
                // Enum.TryParse is case-sensitive and also accepts numeric text, so "7" parses
                // even when 7 is not a defined member.
                if (System.Enum.TryParse(enumToEval, out T val))
                    return Trova(list, val);
            }

            return null;
        }
        #endregion Methods
    }

}
