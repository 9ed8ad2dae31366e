using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
namespace Quarinix.BOS.Infraestructure.Helpers
{
    /// <summary>
    /// MD5 helpers over the UTF-8 bytes of a string. The same text in another encoding hashes
    /// differently, so both ends must use UTF-8.
    /// </summary>
    public class MD5Helper
    {

        /// <summary>
        /// Función que genera un hash a partir de un string dado en base a un objeto ya instanciado del algoritmo de dispersión de MD5.
        /// </summary>
        /// <param name="md5Hash">
        /// Objeto abstracto de dispersión MD5.
        /// </param>
        /// <param name="input">
        /// String a procesar.
        /// </param>
        /// <returns>
        /// String que contiene el hash en base 16 (hexadecimal).
        /// </returns>
        static string GetMd5Hash(MD5 md5Hash, string input)
        {

            // Convert the input string to a byte array and compute the hash.
            byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                // "x2" gives two lowercase hex digits per byte, so the 16-byte digest becomes a
                // 32-character string.
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }

        /// <summary>
        /// Función que genera un string de 128 bits a partir de un input dado.
        /// </summary>
        /// <param name="input">
        /// String a procesar por un algoritmo de dispersión MD5 (que en este caso genera una representación hexadecimal) de 128 bits.
        /// </param>
        /// <returns>
        /// String que contiene una representación del hash generado.
        /// </returns>
        public static string generarMd5Hash(string input)
        {

            // Create a new instance of the MD5CryptoServiceProvider object.
            MD5 md5Hash = MD5.Create();

            // Call the GetMd5Hash function.
            return GetMd5Hash(md5Hash, input);

        }

        /// <summary>
        /// Función que compara un string de entrada (input) y lo compara contra un hash dado.
        /// </summary>
        /// <param name="md5Hash">
        /// Objeto abstracto de dispersión MD5.
        /// </param>
        /// <param name="input">
        /// String a comparar.
        /// </param>
        /// <param name="hash">
        /// Hash técnicamente es una representación hexadecimal de la dispersión para poder garantizar la integridad
        /// del input.
        /// </param>
        /// <returns>
        /// Verdadero si el contenido del hash es igual al del input, Falso si no lo es.
        /// </returns>
        static bool VerifyMd5Hash(MD5 md5Hash, string input, string hash)
        {
            // Hash the input.
            string hashOfInput = GetMd5Hash(md5Hash, input);

            // Create a StringComparer an compare the hashes.
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;


            // Ordinal and case-insensitive, so a reference hash in uppercase hex still matches the
            // lowercase output of GetMd5Hash.
            if (comparer.Compare(hashOfInput, hash) == 0)
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Función que toma un string de entrada (input) y lo compara con un hash de referencia (el hash es una dispersión
        /// del string de entrada). 
        /// </summary>
        /// <param name="input">
        /// String de entrada que se procesará.
        /// </param>
        /// <param name="hash">
        /// Hash previamente generado para realizar la comparación.
        /// </param>
        /// <returns>
        /// Verdadero si el contenido del hash es igual al del input, Falso si no lo es.
        /// </returns>
        public static bool validarMd5Hash(string input, string hash)
        {
            // Crear una nueva instancia del algoritmo de dispersión de MD5.
            MD5 md5Hash = MD5.Create();


            // Compara el hash del input con el hash de referencia.
            return VerifyMd5Hash(md5Hash, input, hash);
        }



    }
}
