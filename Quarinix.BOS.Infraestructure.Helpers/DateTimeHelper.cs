using System;
using System.Globalization;

namespace Quarinix.BOS.Infraestructure.Helpers
{
    /// <summary>
    /// Clase que provee instrucciones de uso general para el manejo de fechas e intervalos (spans) de Date Time.
    /// </summary>
    public class DateTimeHelper
    {
        #region "Instancia"

        /// <summary>
        /// Atributo privado que almacena una referencia a la instancia del helper.
        /// </summary>
        private static DateTimeHelper m_Instancia = null;

        /// <summary>
        /// Constructor privado para la clase como un "single pattern".
        /// </summary>
        private DateTimeHelper()
        {
        }

        /// <summary>
        /// Propiedad que obtiene la instancia única de la clase como un "single pattern".
        /// </summary>
        public static DateTimeHelper Instancia
        {
            get
            {
                if (m_Instancia == null)
                {
                    m_Instancia = new DateTimeHelper();
                }
                return m_Instancia;
            }
        }
        #endregion

        #region "Funciones Time Span"

        /// <summary>
        /// Función que obtiene una fecha dado una fecha en notación ISO 8601.
        /// </summary>
        /// <param name="date">
        /// Fecha que contiene una string convertible con formato ISO 8601 (o básico o extendido).
        /// </param>
        /// <returns>
        /// Objeto de tipo DateTime (.NET) con el valor de la fecha en formato System o UTC.
        /// </returns>
        public DateTime toDateISO(string date)
        {
            string _date;
            // The position of "T" tells the two forms apart. In basic form the eight digits
            // yyyyMMdd put it at index 8. In extended form yyyy-MM-dd puts it at index 10. Text
            // without a "T" is a date alone, and all of it is the date part.
            int tIndex = date.IndexOf("T");
            if (tIndex < 0) tIndex = date.Length;
            _date = date.Substring(0, tIndex);
            if (tIndex == 8)
            {
                return DateTime.ParseExact(_date, "yyyyMMdd", CultureInfo.InvariantCulture);
            }
            else
            {
                return DateTime.ParseExact(_date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
        }
        #endregion


    }
}
