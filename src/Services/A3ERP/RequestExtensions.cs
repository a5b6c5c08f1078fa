using System;
using System.Collections;
using Nancy;
using Nancy.Extensions;
using Newtonsoft.Json;

namespace A3Bridge.Services.A3ERP
{
    /// <summary>
    /// Reads the query string and the JSON body of a Nancy request.
    /// </summary>
    public static class RequestExtensions
    {
        /// <summary>
        /// The query-string value converted to the default's type, or the default when absent.
        /// </summary>
        public static T GetValue<T>(this Request request, string clave, T valorPorDefecto)
        {
            object valor = request.Query[clave];
            if (valor == null)
            {
                return valorPorDefecto;
            }
            return (T)Convert.ChangeType(valor.ToString(), typeof(T));
        }

        /// <summary>
        /// The body's JSON object as a Hashtable; an empty body gives an empty table.
        /// </summary>
        public static Hashtable getJsonData(this Request request)
        {
            string json = request.Body.AsString();
            if (json.Trim() == "")
            {
                return new Hashtable();
            }
            return JsonConvert.DeserializeObject<Hashtable>(json);
        }
    }
}
