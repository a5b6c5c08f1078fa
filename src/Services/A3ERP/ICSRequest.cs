/*
 * Wraps a Nancy request and, in the constructor, splits it into a header table and a data table.
 * For GET, five header values come from bridge_header[...] query keys and data is left empty.
 * Other methods read the JSON body, require a bridge_header attribute, parse it as the header and
 * remove it from the data. The getters return those same table instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Nancy;
using Newtonsoft.Json;

namespace A3Bridge.Services.A3ERP
{
    public class ICSRequest
    {
        private Request request = null;
        private Hashtable header = null;
        private Hashtable data = null;

        public ICSRequest(Request request)
        {
            this.request = request;
            parse();
        }

        private void parse()
        {
            // The method is compared as an exact string, so only uppercase "GET" takes the
            // query-string path.
            if ( request.Method == "GET" )
            {
                header = new Hashtable();
                header["key"] = request.Query["bridge_header[key]"];
                header["company"] = request.Query["bridge_header[company]"];
                header["version_minima_bridge"] = request.Query["bridge_header[version_minima_bridge]"];
                header["version_minima_a3"] = request.Query["bridge_header[version_minima_a3]"];
                header["omitir_mensajes_bridge"] = request.Query["bridge_header[omitir_mensajes_bridge]"];
                data = new Hashtable();
            }
            else
            {
                data = request.getJsonData();
                if (!data.ContainsKey("bridge_header"))
                {
                    // Throwing here makes construction fail, so no instance exists without a
                    // header.
                    throw new Exception("No se ha recibido el atributo obligatorio bridge_header");
                }

                // The value's ToString output is parsed again, so it must be JSON object text for
                // a Hashtable to come back.
                header = JsonConvert.DeserializeObject<Hashtable>(data["bridge_header"].ToString());
                // After removal, getData holds only the payload fields.
                data.Remove("bridge_header");
            }
        }

        public Hashtable getHeader()
        {
            return header;
        }
        public Hashtable getData()
        {
            return data;
        }
        public Request getNancyRequest()
        {
            return request;
        }
    }
}
