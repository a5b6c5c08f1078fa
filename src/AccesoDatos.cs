using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Dynamic;
using System.Globalization;
using System.Reflection;
using System.Text;


namespace A3Bridge
{
    /// <summary>
    /// Extension helpers that turn loose values into dates, numbers and booleans, returning a
    /// default instead of throwing. They also call static finder methods by reflection.
    /// </summary>
    public static class AccesoDatos
    {
        private static Dictionary<string, OdbcConnection> connections = new Dictionary<string, OdbcConnection>();

        public static string Traduce(this string texto)
        {
            return texto;
        }

        /// <summary>
        /// The text as UTF-8, accents intact, for the error messages sent back as JSON.
        /// </summary>
        public static string ToUtf8(this string texto)
        {
            if (texto == null)
                return null;

            return Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(texto));
        }


        /// <summary>
        /// Builds a date literal for SQL text in year-month-day order, so the result does not
        /// follow the current culture's date order. For example, 2024-03-05 with the defaults gives
        /// '2024-03-05', and with separador "" it gives 20240305.
        /// </summary>
        public static string ToStringDateSQLFormat(this DateTime fecha, bool entreComillasSimples = true, string separador = "-")
        {
            string format = "yyyy" + separador + "MM" + separador + "dd";

            string resultado = fecha.ToString(format);

            if (entreComillasSimples)
                resultado = "'" + resultado + "'";

            return resultado;
        }

        /// <summary>
        /// Returns the time of day on a 24-hour clock and drops the date, so 14:05:09 becomes
        /// '14:05:09'.
        /// </summary>
        public static string ToStringHourSQLFormat(this DateTime fecha, bool entreComillasSimples = true)
        {
            string format = "HH:mm:ss";

            string resultado = fecha.ToString(format);


            if (entreComillasSimples)
                resultado = "'" + resultado + "'";

            return resultado;
        }

        /// <summary>
        /// Convert an object to a Dictionary
        /// </summary>
        public static Dictionary<string, object> ToDictionary<T>(this object obj)
        {
            var result = new Dictionary<string, object>();

            if (obj is IDictionary)
            {
                foreach (DictionaryEntry item in (IDictionary)obj)
                {
                    result.Add(item.Key.ToString(), item.Value);
                }
            } 
            else if (obj is ExpandoObject)
            {
                // An ExpandoObject exposes its members as IDictionary<string, object>. They are
                // copied into a new dictionary, so the caller never holds the expando itself.
                var expandoDict = obj as IDictionary<string, object>;
                foreach (var item in expandoDict)
                {
                    result.Add(item.Key, item.Value);
                }
            }
            else
            {
                // Properties are read from T, not from the runtime type of obj, so only members
                // visible on T are copied.
                Type type = typeof (T);
                var properties = type.GetProperties();

                foreach (var property in properties)
                {
                    var value = property.GetValue(obj, null);
                    result.Add(property.Name, value);
                }
            }

            return result;
        }


        /// <summary>
        /// Obtener expresion por default si el objeto es nulo o no puede ser convertido a Date
        /// </summary>
        public static DateTime ToDateTime(this object obj, DateTime valorPorDefecto = new DateTime())
        {
            if (obj == null)
                return valorPorDefecto;

            // A boxed DateTime is returned as is, with no round trip through text that would
            // depend on culture.
            var res = obj as DateTime?;
            if (res != null)
                return res.Value;

            DateTime fecha;
            // Any other value is parsed with the current culture, so "05/03/2024" can mean March
            // or May depending on the machine.
            if (!DateTime.TryParse(obj.ToString(), out fecha))
                fecha = valorPorDefecto;

            return fecha;
        }

        /// <summary>
        /// Obtener expresion por default si el objeto es nulo o no puede ser convertido a Int
        /// </summary>
        public static int ToInt(this object obj, int valorPorDefecto = 0)
        {
            if (obj == null)
                return valorPorDefecto;

            int num;
            string numString = obj.ToString();
            // Decimal, double and float values are rounded to whole numbers by formatting with F0,
            // which has no group separators, before parsing. Text such as "12.7" is not rounded
            // and falls back to the default.
            if (obj is decimal)
                numString = ((decimal)obj).ToString("F0");

            if (obj is double)
                numString = ((double)obj).ToString("F0");

            if (obj is float)
                numString = ((float)obj).ToString("F0");

            if (!int.TryParse(numString, out num))
                num = valorPorDefecto;

            return num;
        }

        /// <summary>
        /// Obtener expresion por default si el objeto es nulo o no puede ser convertido a decimal
        /// </summary>
        public static decimal ToDecimal(this object obj, decimal valorPorDefecto = 0)
        {
            if (obj == null)
                return valorPorDefecto;

            var d = obj as decimal?;
            if (d != null)
                return d.Value;
            decimal num;
            // Text is parsed with the current culture's separators.
            if (!decimal.TryParse(obj.ToString(), out num))
                num = valorPorDefecto;

            return num;
        }


        public static float ToFloat(this object obj, float valorPorDefecto = 0)
        {
            if (obj == null)
                return valorPorDefecto;

            var d = obj as float?;
            if (d != null)
                return d.Value;
            float num;
            if (!float.TryParse(obj.ToString(), out num))
                num = valorPorDefecto;

            return num;
        }

        /// <param name="format">N2 significa 2 decimales N0 es sin decimales</param>
        public static string ToStringNumber(this object obj, string format = "N2")
        {
            // The value is first reduced to its digits by ToNumber, then formatted with no group
            // separator, and any comma in the formatted result is replaced by a point.
            string numString = obj.ToString();
            return numString.ToNumber().ToString(format, new NumberFormatInfo { NumberGroupSeparator = "" }).Replace(',', '.');
        }

        /// <summary>
        /// Obtiene valor numerico de un string con formato numerico
        /// </summary>
        public static decimal ToNumber(this string str, bool entero = false)
        {
            // Null or text without digits gives 0, never an exception.
            if (str == null)
                return 0;

            decimal numero;

            string strNumeros = "";

            foreach (char num in str)
            {
                // Only digits, commas and points are kept. Every other character, including spaces
                // and currency signs, is dropped.
                if (num == '0' || num == '1' || num == '2' || num == '3' || num == '4' || num == '5' || num == '6' || num == '7' || num == '8' || num == '9')
                {
                    strNumeros += num;
                }
                else if (num == ',' || num == '.')
                {
                    if (entero)
                        break;

                    // Comma and point both become the current decimal separator, so "12,50" and
                    // "12.50" read alike; only the last one counts, so "1.234,50" and "1,234.50"
                    // give 1234.50. With entero, the first separator ends the read, so "12,50"
                    // gives 12.
                    strNumeros = strNumeros.Replace(NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator, "");
                    strNumeros += NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator;
                }
            }

            if (str.Length > 0)
            {
                // The sign counts only when "-" is the first character: "-5" is negative and "5-"
                // is positive.
                if (str.Substring(0, 1) == "-")
                {
                    strNumeros = "-" + strNumeros;
                }
            }

            if (!decimal.TryParse(strNumeros, out numero))
                numero = 0;

            return numero;
        }


        /// <summary>
        /// Obtener expresion por default si el objeto es nulo o no puede ser convertido a bool
        /// </summary>
        public static bool ToBoolean(this object obj, bool valorPorDefecto = false)
        {
            if (obj == null)
                return valorPorDefecto;

            // Spanish and English words are both accepted, without regard to case.
            if (obj.ToString().ToLower() == "verdadero")
                return true;

            if (obj.ToString().ToLower() == "true")
                return true;

            if (obj.ToString().ToLower() == "falso")
                return false;

            if (obj.ToString().ToLower() == "false")
                return false;

            bool _bool;
            if (!bool.TryParse(obj.ToString(), out _bool))
                _bool = valorPorDefecto;

            return _bool;
        }

        /// <summary>
        /// Invokes a public static FindAll with no arguments on TYPE or its base types. The call
        /// throws MissingMethodException when no such method exists.
        /// </summary>
        public static TYPE[] FindAll<TYPE>()
        {
            Type type = typeof(TYPE);

            // Hay que hacer un Cast[] obligado, por problemas de comparación de tipos con la devolución réflex.
            var o = (TYPE[])type.InvokeMember("FindAll", 
                                    BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod | BindingFlags.FlattenHierarchy, 
                                    null, type, new object[0]);
            return o;

        }




        /// <summary>
        /// Invokes a public static Find on TYPE or its base types, passing id as the only argument.
        /// </summary>
        public static TYPE Find<TYPE>(object id)
        {
            Type type = typeof(TYPE);
            List<object> args = new List<object>();
            args.Add(id);

            TYPE o = (TYPE)type.InvokeMember("Find",
                                    BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod | BindingFlags.FlattenHierarchy,
                                    null, type, args.ToArray());
            return o;

        }


        /// <summary>
        /// Invokes a public static TryFind on TYPE or its base types, passing id as the only
        /// argument.
        /// </summary>
        public static TYPE TryFind<TYPE>(object id)
        {
            Type type = typeof(TYPE);
            List<object> args = new List<object>();
            args.Add(id);

            TYPE o = (TYPE)type.InvokeMember("TryFind", 
                                    BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod | BindingFlags.FlattenHierarchy, 
                                    null, type, args.ToArray());
            return o;

        }

    }
}
