/*
 * Connects incoming requests to an A3ERP company through the a3ERPActiveXNET link and a database
 * connection opened from that link. Each request should first pass checkEnlace. It parses the
 * request header, starts or restarts the link and the Conexion for the wanted company, and checks
 * the minimum versions. The header it stores supplies OmitirMensajes to most later entity calls.
 * Write methods open a master or document, copy the request data into it field by field and return
 * a Resultado. Read methods build SQL for FindRows, which returns a page of rows as JSON in an
 * ElementosResultado; the change feeds read REPLOG for edits and deletions since a log id or a
 * date.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Data;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace A3Bridge.Services.A3ERP
{
    /// <summary>
    /// One shared object, reached through Instance, holds the link, the database connection and the
    /// last request header. Every request served through it therefore works on the same company
    /// session, and a later checkEnlace replaces the header that earlier calls read.
    /// </summary>
    public class A3ERPSingleton
    {
        /// <summary>
        /// The live a3ERPActiveXNET link. It is null until inicializaA3ERP builds it, and it is set
        /// back to null whenever the link is stopped or fails to start, which is the condition
        /// inicializaA3ERP tests before building a new one.
        /// </summary>
        private a3ERPActiveXNET.Enlace enlace = null;
        /// <summary>
        /// Database connection opened from the link's own connection data. FindRows and the direct
        /// queries (unit IDs, REPLOG dates) run through it, so it can only be used after a company
        /// has been started; failed starts leave it null.
        /// </summary>
        private Conexion cn = null;
        /// <summary>
        /// Header of the request most recently checked by checkEnlace. Most master and document
        /// methods read its omitir_mensajes_bridge, so calling them before any checkEnlace makes
        /// them fail on a null header, which their catch turns into ok=false.
        /// </summary>
        private Header request_header = null;
        /// <summary>
        /// Outcome of a single write or delete: ok tells success, returnValue carries the code or
        /// id produced, and error_message holds the failure text, already passed through ToUtf8. On
        /// the link start and stop paths, error_message also carries a status text on success.
        /// </summary>
        public class Resultado
        {
            public bool ok { get; set; }
            public string returnValue { get; set; }
            /// <summary>
            /// Accounting account read back after saving a Clientes or PROVEED record, "0" for the
            /// other masters handled by creaOActualizaEntidadMaestro, and left null by every other
            /// method.
            /// </summary>
            public string cuenta { get; set; }
            public string error_message { get; set; }
            public string user_message { get; set; }
            /// <summary>
            /// Filled only by the document methods (invoice, delivery note, journal entry). The
            /// other methods either add the trace to error_message or leave it out.
            /// </summary>
            public string stack_trace { get; set; }
        }

        /// <summary>
        /// Outcome of a read: returnValue is a JSON array of rows, each a map from column name to
        /// text, and it stays null when the query fails. moreResults tells whether another page
        /// exists.
        /// </summary>
        public class ElementosResultado
        {
            public bool ok { get; set; }
            /// <summary>
            /// True when the query returned one row beyond the requested page. FindRows fetches
            /// that extra row only to learn this and never includes it in returnValue.
            /// </summary>
            public bool moreResults { get; set; }
            public string returnValue { get; set; }
            public string error_message { get; set; }
            /// <summary>
            /// For change feeds, the JSON array of REPLOG key columns (IDREG1 to IDREG9) of the
            /// rows deleted since the last sync. Plain reads leave it null.
            /// </summary>
            public string deletedElements { get; set; }
        }

        /// <summary>
        /// Per-request settings taken from the bridge_header Hashtable. The constructor throws on
        /// any missing required entry, and because checkEnlace builds it first, a bad header stops
        /// the request before the link is touched.
        /// </summary>
        public class Header
        {
            public string key { get; set; }
            public string empresa { get; set; }
            public string version_minima_bridge { get; set; }
            public string version_minima_a3 { get; set; }
            public bool omitir_mensajes_bridge { get; set; }

            public Header(Hashtable header)
            {
                // key and company must both be present as keys. A missing entry throws with the
                // name of the absent attribute, and company is checked only after key.
                if (!header.ContainsKey("key"))
                {
                    throw new Exception("El atributo bridge_header no continene key");
                }
                key = header["key"].ToString();

                if (!header.ContainsKey("company"))
                {
                    throw new Exception("El atributo bridge_header no continene company");
                }
                // An empty company later means two things: checkEnlace keeps whichever company the
                // link has open, and inicializaConexionConEmpresa lets A3ERP pick the company.
                empresa = "";
                try
                {
                    empresa = header["company"].ToString();
                }
                catch (InvalidCastException)
                {
                }

                // Both minimum versions must be present. Their dotted text is split and parsed as
                // integers later in checkEnlace, so each part must be numeric there.
                if (!header.ContainsKey("version_minima_bridge"))
                {
                    throw new Exception("El atributo bridge_header no contiene version_minima_bridge");
                }
                if (!header.ContainsKey("version_minima_a3"))
                {
                    throw new Exception("El atributo bridge_header no contiene version_minima_a3");
                }

                version_minima_bridge = "";
                try
                {
                    // An empty version throws a plain Exception. The InvalidCastException handler
                    // below does not match it, so the constructor fails with that message.
                    if (header["version_minima_bridge"].ToString() == "")
                    {
                        throw new Exception("El atributo bridge_header ha devuelto una versión minima del bridge no valida");
                    }
                    version_minima_bridge = header["version_minima_bridge"].ToString();
                }
                catch (InvalidCastException)
                {
                }

                version_minima_a3 = "";
                try
                {
                    // Same rule as for the bridge version: the key must exist and its text must
                    // not be empty.
                    if (header["version_minima_a3"].ToString() == "")
                    {
                        throw new Exception("El atributo bridge_header ha devuelto una versión minima de A3ERP no valida");
                    }
                    version_minima_a3 = header["version_minima_a3"].ToString();
                }
                catch (InvalidCastException)
                {
                }

                // Defaults to true. A missing key reads as null from the Hashtable, and null or
                // empty keeps true. Otherwise only the exact text "1" gives true, so "0", "true"
                // or "T" give false.
                omitir_mensajes_bridge = true;
                try
                {
                    if (header["omitir_mensajes_bridge"] == null || header["omitir_mensajes_bridge"].ToString() == "")
                    {
                        omitir_mensajes_bridge = true;
                    }
                    else
                    {
                        omitir_mensajes_bridge = header["omitir_mensajes_bridge"].ToString() == "1";
                    }
                    ICSSingleton.Instance.Log("Omitir mensajes: " + omitir_mensajes_bridge.ToString());
                }
                catch (InvalidCastException)
                {
                }
            }

            public bool checkCredentials()
            {
                return true;
            }
        }

        public A3ERPSingleton()
        {

        }

        /// <summary>
        /// Prepares the link for one request in a fixed order. It parses the header, restarts the
        /// link if it is missing or inactive, and switches company when the header names another
        /// one. It then checks the bridge version and the A3ERP version. Any failure reaches the
        /// caller as an exception, not as a Resultado.
        /// </summary>
        public void checkEnlace(Hashtable header)
        {
            //Comprobar si el header contiene la clave de api, es parte del esquema de seguridad del Bridge
            this.request_header = new Header(header);
            request_header.checkCredentials();
            // Shared by both version checks. The bridge check throws whenever it sets this flag,
            // so the flag is still false when the A3ERP check starts.
            bool necesario_actualizar = false;

            try
            {
                // Both conditions throw on purpose, so the catch below handles a missing link and
                // an inactive link the same way: stop, then start again.
                if (enlace == null)
                {
                    throw new Exception("No está iniciado el enlace con A3ERP");
                }
                if (enlace.Estado == a3ERPActiveXNET.EstadoEnlace.estNOACTIVO)
                {
                    throw new Exception("El enlace con A3ERP no está activo");
                }
            }
            catch (Exception ex)
            {
                //No está iniciado el enlace. Se inicia
                ICSSingleton.Instance.Log(ex.Message + "\nDeteniendo e iniciando de nuevo el enlace");
                // Stopping first sets enlace to null, and inicializaA3ERP builds a link only when
                // enlace is null. Without this step an inactive link would be kept and reported as
                // started.
                this.stopA3ERP();
                Resultado resultado_inicializa = this.inicializaA3ERP(request_header.empresa);
                if (!resultado_inicializa.ok)
                {
                    // The restart failure and the reason the restart was needed are joined into
                    // one message.
                    throw new Exception(resultado_inicializa.error_message + " " + ex.Message);
                }
            }

            try
            {
                // A company switch happens only when the active company differs from the header's
                // and the header names one. An empty company keeps whatever is open.
                if (enlace.EmpresaActiva != request_header.empresa)
                {
                    if (request_header.empresa.Equals("") == false)
                    {
                        ICSSingleton.Instance.Log("Cambiando la empresa de trabajo de " + enlace.EmpresaActiva + " a " + request_header.empresa);
                        // Logs in again and reopens cn for the new company. If this throws, it has
                        // already dropped enlace and cn, so the catch below rebuilds everything.
                        this.inicializaConexionConEmpresa(request_header.empresa);
                    }
                }
            }
            catch (Exception ex)
            {
                //Está iniciada con otra empresa porque la clave del header se ha utilizado en otra conexión
                //Detengo de nuevo y la inicio
                this.stopA3ERP();
                // After a failed switch, stopA3ERP finds enlace already null and only reports
                // success. inicializaA3ERP then starts a fresh link on the header's company, and a
                // failure of that start is thrown with both messages.
                Resultado resultado = this.inicializaA3ERP(request_header.empresa);
                if (!resultado.ok)
                {
                    throw new Exception(resultado.error_message + " " + ex.Message);
                }
            }
            try
            {
                //Comprobar la compatibilidad de versiones entre Bridge y A3ERP
                string[] version_minima_bridge = request_header.version_minima_bridge.Split(new Char[] { '.' });
                // Only the first two dotted parts count for the bridge: the major part, then the
                // minor part.
                string[] actual_version_bridge = Constants.VERSION_BRIDGE.Split(new Char[] { '.' });

                // Example: a minimum of "3.4" against a bridge version of "3.2" ties on the major
                // part 3, then 4 > 2 sets necesario_actualizar. A minimum of "2.9" against "3.0"
                // passes on the major part alone.
                if (int.Parse(version_minima_bridge[0]) > int.Parse(actual_version_bridge[0]))
                {
                    necesario_actualizar = true;
                }
                else if (int.Parse(version_minima_bridge[0]) == int.Parse(actual_version_bridge[0]))
                {
                    if (int.Parse(version_minima_bridge[1]) > int.Parse(actual_version_bridge[1]))
                    {
                        necesario_actualizar = true;
                    }
                }
                if (necesario_actualizar)
                {
                    string message = " La versión mínima requerida del conector de A3 con esta versión de ICS es la " + request_header.version_minima_bridge + ", pero el conector tiene la versión " + Constants.VERSION_BRIDGE + ". Es necesario actualizar el conector.. ";
                    ICSSingleton.Instance.Log("A3Bridge:" + message);
                    throw new Exception(message);
                }
            }
            catch (Exception ex)
            {
                // Rethrowing only the message turns the version exception, and any parse error
                // such as a non-numeric part, into a plain Exception with the same text.
                throw new Exception(ex.Message);
            }

            try
            {
                //version de A3
                string[] version_minima_a3 = request_header.version_minima_a3.Split(new Char[] { '.' });
                // version_a3 is built once by inicializaA3ERP as VERSION.REVISION.PARCHE from the
                // system VERSION table, so it has three dotted parts.
                string[] actual_version_a3 = version_a3.Split(new Char[] { '.' });

                if (int.Parse(version_minima_a3[0]) > int.Parse(actual_version_a3[0]))
                {
                    necesario_actualizar = true;
                }
                else if (int.Parse(version_minima_a3[0]) == int.Parse(actual_version_a3[0]))
                {
                    if (int.Parse(version_minima_a3[1]) > int.Parse(actual_version_a3[1]))
                    {
                        necesario_actualizar = true;
                    }
                    else if (int.Parse(version_minima_a3[1]) == int.Parse(actual_version_a3[1]))
                    {
                        if (int.Parse(version_minima_a3[2]) > int.Parse(actual_version_a3[2]))
                        {
                            necesario_actualizar = true;
                        }
                        else if (int.Parse(version_minima_a3[2]) == int.Parse(actual_version_a3[2]))
                        {
                            // VERSION.REVISION.PARCHE may give only three parts: a missing fourth counts as 0
                            if (int.Parse(version_minima_a3[3]) > (actual_version_a3.Length > 3 ? int.Parse(actual_version_a3[3]) : 0))
                            {
                                necesario_actualizar = true;
                            }
                        }
                    }
                }
                if (necesario_actualizar)
                {
                    string message = " La versión mínima requerida de A3ERP con esta versión de ICS es la " + request_header.version_minima_a3 + ", pero A3ERP tiene la versión " + version_a3 + ". Es necesario actualizar A3ERP.. ";
                    ICSSingleton.Instance.Log("A3Bridge:" + message);
                    throw new Exception(message);
                }
            }
            catch (Exception ex)
            {
                // As in the bridge check, the rethrow keeps only the message, so a parse error of
                // either version string surfaces as a plain Exception.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Reads a request value. With obligatorio set, an absent key throws with the parameter
        /// name. Otherwise the stored object is cast straight to T, so a value of another runtime
        /// type throws InvalidCastException, and an absent key yields null for a reference T.
        /// </summary>
        private T getValue<T>(Hashtable data, String clave, T valorDefecto = default(T),
                              bool obligatorio = false)
        {
            if ((!data.ContainsKey(clave)) && obligatorio)
            {
                throw new Exception("El parámetro " + clave + " es obligatorio y no se ha indicado");
            }
            return (T)data[clave];
        }

        /// <summary>
        /// Doubles every single quote so a value stays inside its SQL string literal: it's becomes
        /// it''s. Null is returned as null, which string concatenation then adds as nothing.
        /// </summary>
        private static string EscapeSql(string valor)
        {
            return valor == null ? null : valor.Replace("'", "''");
        }

        /// <summary>
        /// Upserts a master keyed by a code taken from the request; ean() uses it for ALTERNA. The
        /// record is found by that code and edited, or created when absent. Every request key,
        /// including the code field, is then written to it.
        /// </summary>
        public Resultado creaOActualizaEntidadConCodigoCompartido(ICSRequest request, String maestro, String campo_codigo)
        {
            a3ERPActiveXNET.Maestro entidad = new a3ERPActiveXNET.Maestro();

            try
            {
                // The catch and finally below compare Estado with estSINESTADO before calling
                // Cancelar or Acabar, so cleanup only runs on a master that got past this point.
                entidad.Iniciar(maestro);
                entidad.OmitirMensajes = request_header.omitir_mensajes_bridge;
                Hashtable data = request.getData();

                // The code key must exist (obligatorio), and an empty value is refused just below,
                // so a record is never created or searched with an empty code.
                String codigo_valor = getValue<String>(data, campo_codigo, "", true);
                if (codigo_valor == "")
                {
                    throw new Exception("No se ha recibido el código del maestro " + maestro + " (campo" + campo_codigo + ")");
                }

                if (!entidad.Buscar(codigo_valor))
                {
                    entidad.Nuevo();
                }
                else
                {
                    entidad.Edita();
                }

                foreach (string key in data.Keys)
                {

                    // getValue casts each value to String, so every request value must already be
                    // a string. The request's keys are used unchanged as field names.
                    entidad[key] = getValue<String>(data, key, "", true);

                }
                entidad.Guarda(true);
                return new Resultado()
                {
                    returnValue = codigo_valor,
                    ok = true
                };
            }
            catch (Exception ex)
            {
                string err_msg = ex.Message;
                // Cancelar discards the pending new or edited record. If Cancelar also fails, its
                // message is appended after a <br>, so both errors reach the caller.
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    try
                    {
                        entidad.Cancelar();
                    }
                    catch (Exception cancelEx)
                    {
                        err_msg += "<br>Error al cancelar el maestro: " + cancelEx.Message;
                    }
                }

                // Failures come back as ok=false instead of an exception, so callers must check
                // ok.
                return new Resultado()
                {
                    error_message = err_msg.ToUtf8(),
                    ok = false
                };
            }
            finally
            {
                // Acabar closes the master on the success path and the failure path alike,
                // whenever it left estSINESTADO.
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    entidad.Acabar();
                }

                entidad = null;
            }
        }

        /// <summary>
        /// Deletes the record with the given code. A code that is not found still returns ok=true
        /// with that code, so deleting twice is not an error.
        /// </summary>
        public Resultado DeleteConCodigoCompartido(String codigo_a3erp, String maestro, String campo_codigo)
        {
            a3ERPActiveXNET.Maestro entidad = new a3ERPActiveXNET.Maestro();

            try
            {
                entidad.Iniciar(maestro);
                entidad.OmitirMensajes = request_header.omitir_mensajes_bridge;
                if (entidad.Buscar(codigo_a3erp))
                {
                    entidad.Borrar();
                }

                return new Resultado()
                {
                    returnValue = codigo_a3erp,
                    ok = true
                };
            }
            catch (Exception ex)
            {
                string err_msg = ex.Message;
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    try
                    {
                        entidad.Cancelar();
                    }
                    catch (Exception cancelEx)
                    {
                        err_msg += "<br>Error al cancelar el maestro: " + cancelEx.Message;
                    }
                }

                // Unlike the upserts, this error text carries the stack trace after the message.
                return new Resultado()
                {
                    error_message = (err_msg + " " + ex.StackTrace).ToUtf8(),
                    ok = false
                };
            }
            finally
            {
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    entidad.Acabar();
                }

                entidad = null;
            }
        }  

        /// <summary>
        /// Generic upsert for masters with a numeric code. An empty or null code creates a record
        /// numbered by NuevoCodigoNum, while a given code must already exist. Every other request
        /// key is then copied and the record is saved.
        /// </summary>
        public Resultado creaOActualizaEntidadMaestro(ICSRequest request, String maestro, String campo_codigo)
        {
            a3ERPActiveXNET.Maestro entidad = new a3ERPActiveXNET.Maestro();

            try
            {
                entidad.Iniciar(maestro);
                entidad.OmitirMensajes = request_header.omitir_mensajes_bridge;
                Hashtable data = request.getData();

                String codigo_valor = getValue<String>(data, campo_codigo, "", true);
                // A null code only occurs when the key is present with a null value, since an
                // absent key already made getValue throw.
                if (codigo_valor == "" || codigo_valor == null)
                {
                    // Nuevo must come before NuevoCodigoNum and the assignment, so the generated
                    // code lands on the new record. That generated code is also what the caller
                    // gets back.
                    entidad.Nuevo();
                    codigo_valor = entidad.NuevoCodigoNum();
                    entidad[campo_codigo] = codigo_valor;
                }
                else
                {
                    // A given code that is not found is an error here, unlike in
                    // creaOActualizaEntidadConCodigoCompartido, which would create the record.
                    if (!entidad.Buscar(codigo_valor))
                    {
                        throw new Exception("No se encuentra el maestro " + maestro + " con código de a3ERP " + codigo_valor);
                    }
                    else
                    {
                        entidad.Edita();
                    }
                }

                foreach (string key in data.Keys)
                {

                    // The code field is skipped so the request's empty value cannot overwrite the
                    // generated code.
                    if (!key.Equals(campo_codigo))
                    {
                        entidad[key] = getValue<String>(data, key, "", true);
                    }

                }
                entidad.Guarda(true);
                string cuenta = "0";
                // Only customers and suppliers return their CUENTA. It is read after Guarda, so it
                // reflects the saved record.
                if (maestro == "Clientes" || maestro == "PROVEED")
                {
                    cuenta = entidad["CUENTA"];
                }
                return new Resultado()
                {
                    returnValue = codigo_valor,
                    ok = true,
                    cuenta = cuenta
                };
            }
            catch (Exception ex)
            {
                string err_msg = ex.Message;
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    try
                    {
                        entidad.Cancelar();
                    }
                    catch (Exception cancelEx)
                    {
                        err_msg += "<br>Error al cancelar el maestro: " + cancelEx.Message;
                    }
                }

                return new Resultado()
                {
                    error_message = err_msg.ToUtf8(),
                    ok = false
                };
            }
            finally
            {
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    entidad.Acabar();
                }

                entidad = null;
            }
        }

        /// <summary>
        /// Create-only path for BANCOS, FORMAPAG and DOCUPAGO. A request that carries a code
        /// returns that code at once without reading or changing the record. Without a code, a new
        /// record is filled, numbered and saved.
        /// </summary>
        public Resultado creaOActualizaFormaPagoDocumentoPago(ICSRequest request, String maestro, String campo_codigo)
        {
            a3ERPActiveXNET.Maestro entidad = new a3ERPActiveXNET.Maestro();

            try
            {
                entidad.Iniciar(maestro);
                entidad.OmitirMensajes = request_header.omitir_mensajes_bridge;
                Hashtable data = request.getData();

                String codigo_valor = getValue<String>(data, campo_codigo, "", true);
                if (codigo_valor == "" || codigo_valor == null)
                {
                    entidad.Nuevo();
                }
                else
                {
                    // Early return: no request field is applied to an existing record. finally
                    // still runs and closes the master opened by Iniciar.
                    return new Resultado()
                    {
                        returnValue = codigo_valor,
                        ok = true
                    };
                }

                foreach (string key in data.Keys)
                {

                    if (!key.Equals(campo_codigo))
                    {
                        entidad[key] = getValue<String>(data, key, "", true);
                    }
                }
                // Here the number is taken after the other fields are set and just before Guarda,
                // the reverse of the order in creaOActualizaEntidadMaestro.
                codigo_valor = entidad.NuevoCodigoNum();
                entidad[campo_codigo] = codigo_valor;
                entidad.Guarda(true);
                return new Resultado
                {
                    returnValue = codigo_valor,
                    ok = true
                };
            }
            catch (Exception ex)
            {
                string err_msg = ex.Message;
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    try
                    {
                        entidad.Cancelar();
                    }
                    catch (Exception cancelEx)
                    {
                        err_msg += "<br>Error al cancelar el maestro: " + cancelEx.Message;
                    }
                }

                return new Resultado()
                {
                    error_message = err_msg.ToUtf8(),
                    ok = false
                };
            }
            finally
            {
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    entidad.Acabar();
                }

                entidad = null;
            }
        }

        /// <summary>
        /// Upserts a FAMILIAS row keyed by the pair (FICHERO, CODFAM). It returns the row's numeric
        /// ID, not its code.
        /// </summary>
        public Resultado creaOActualizaEntidadFamilia(ICSRequest request, String maestro)
        {
            a3ERPActiveXNET.Maestro entidad = new a3ERPActiveXNET.Maestro();

            try
            {
                entidad.Iniciar(maestro);
                entidad.OmitirMensajes = request_header.omitir_mensajes_bridge;
                Hashtable data = request.getData();

                // Both keys are required. FICHERO picks the group of families: getFamilias reads
                // the 'Estadis' group and getTiposClientes the 'DescCli' group.
                string codigo_valor = getValue<String>(data, "CODFAM", "", true).ToString();
                string fichero_valor = getValue<String>(data, "FICHERO", "", true).ToString();

                if (codigo_valor == "")
                {
                    throw new Exception("Es obligatorio indicar el atributo CODFAM para crear o modificar una familia");
                }

                // For the two-part key, Buscar receives an array in the order FICHERO, then
                // CODFAM.
                if (entidad.Buscar(new object[] { fichero_valor, codigo_valor }))
                {
                    entidad.Edita();
                }
                else
                {
                    entidad.Nuevo();
                }

                foreach (string key in data.Keys)
                {

                    // ID is never written from the request; the saved row's ID is read back after
                    // Guarda instead.
                    if (key.Equals("ID"))
                    {
                        continue;
                    }
                    entidad[key] = getValue<String>(data, key, "", true);
                }
                // Guarda(false) here, whereas the code-based upserts above pass true.
                entidad.Guarda(false);

                // Read after Guarda, so a newly created row already carries its ID.
                int id = entidad.get_AsInteger("ID");

                return new Resultado()
                {
                    returnValue = id.ToString(),
                    ok = true
                };
            }
            catch (Exception ex)
            {
                string err_msg = ex.Message;
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    try
                    {
                        entidad.Cancelar();
                    }
                    catch (Exception cancelEx)
                    {
                        err_msg += "<br>Error al cancelar el maestro: " + cancelEx.Message;
                    }
                }

                return new Resultado()
                {
                    error_message = err_msg.ToUtf8(),
                    ok = false
                };
            }
            finally
            {
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    entidad.Acabar();
                }

                entidad = null;
            }
        }


        /// <summary>
        /// Upserts a unit of measure identified by its ABREVIATURA and returns its ID as text. An
        /// unknown abbreviation creates a row; a known one is edited.
        /// </summary>
        public Resultado creaOActualizaEntidadUnidadMedida(ICSRequest request, String maestro, String campo_codigo, string campo_descripcion = "", string descripcion_entidad = "")
        {
            a3ERPActiveXNET.Maestro entidad = new a3ERPActiveXNET.Maestro();

            try
            {
                entidad.Iniciar(maestro);
                entidad.OmitirMensajes = request_header.omitir_mensajes_bridge;
                Hashtable data = request.getData();

                // ID must be present as a key. AccesoDatos.ToInt is given 0 as its default. The
                // value is only returned to the caller and is never written to the record.
                int codigo_valor = AccesoDatos.ToInt(getValue<String>(data, "ID", "", true), 0);
                bool updateOrCreate = true;
                // The abbreviation key is required; it drives both the lookup and, on the update
                // path, the master search.
                string abreviatura = getValue<String>(data, "ABREVIATURA", "", true);
                // Looks the abbreviation up through cn with a separate query, before the master
                // enters Nuevo or Edita. An empty JSON array, "[]", means no row has that
                // abbreviation.
                var antigua_um = this.getUnidadMedidaPorAbreviatura(abreviatura);
                if (antigua_um.returnValue == "[]")
                {//create
                    updateOrCreate = false;
                }

                if (!updateOrCreate)
                {

                    entidad.Nuevo();
                    // A newly created unit always takes the MAX(ID) path below, whatever ID the
                    // request sent.
                    codigo_valor = 0;

                    // AsignaDatosUM copies every key except ID, so the request's ABREVIATURA is
                    // written too.
                    AsignaDatosUM(campo_codigo, entidad, data);
                    entidad.Guarda(false);

                }
                else
                {
                    // The update path also searches the master by abbreviation, so the
                    // abbreviation, not the ID, identifies the row being edited.
                    entidad.Buscar(abreviatura);
                    entidad.Edita();
                    AsignaDatosUM(campo_codigo, entidad, data);
                    entidad.Guarda(true);
                }

                // After a create, or when the request ID reads as 0, the result is the highest ID
                // in __TIPOSUNIDADES after the save, taken as the new row's ID. For example, if
                // the highest ID was 7 and the insert got 8, "8" is returned.
                if (codigo_valor == 0)
                {
                    DataTable directivas = cn.Buscar("select MAX(ID) as ID from __TIPOSUNIDADES");
                    // MAX returns a single row, so the loop runs once and leaves codigo_valor with
                    // that value.
                    foreach (DataRow dr in directivas.Rows)
                    {
                        codigo_valor = AccesoDatos.ToInt(dr["ID"], 0);
                    }
                }

                return new Resultado()
                {
                    returnValue = codigo_valor.ToString(),
                    ok = true
                };
            }
            catch (Exception ex)
            {
                string err_msg = ex.Message;
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    try
                    {
                        entidad.Cancelar();
                    }
                    catch (Exception cancelEx)
                    {
                        err_msg += "<br>Error al cancelar el maestro: " + cancelEx.Message;
                    }
                }

                return new Resultado()
                {
                    error_message = err_msg.ToUtf8(),
                    ok = false
                };
            }
            finally
            {
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    entidad.Acabar();
                }

                entidad = null;
            }
        }

        /// <summary>
        /// Same upsert as creaOActualizaEntidadFamilia on the FAMILIAS master, with the same
        /// (FICHERO, CODFAM) key and ID handling; only the error text differs. Client types live
        /// there under FICHERO 'DescCli'.
        /// </summary>
        public Resultado creaOActualizaEntidadTipoCliente(ICSRequest request, String maestro)
        {
            a3ERPActiveXNET.Maestro entidad = new a3ERPActiveXNET.Maestro();

            try
            {
                entidad.Iniciar(maestro);
                entidad.OmitirMensajes = request_header.omitir_mensajes_bridge;
                Hashtable data = request.getData();

                var codigo_valor = getValue<String>(data, "CODFAM", "", true).ToString();
                var fichero_valor = getValue<String>(data, "FICHERO", "", true).ToString();

                if (codigo_valor == "")
                {
                    throw new Exception("Es obligatorio indicar el atributo CODFAM para crear o modificar un Tipo de cliente");
                }

                // The two-part key follows the same FICHERO-then-CODFAM order as the family
                // upsert.
                if (entidad.Buscar(new object[] { fichero_valor, codigo_valor }))
                {
                    entidad.Edita();
                }
                else
                {
                    entidad.Nuevo();
                }

                foreach (string key in data.Keys)
                {

                    if (key.Equals("ID"))
                    {
                        continue;
                    }
                    entidad[key] = getValue<String>(data, key, "", true);
                }
                entidad.Guarda(false);

                int id = entidad.get_AsInteger("ID");

                return new Resultado()
                {
                    returnValue = id.ToString(),
                    ok = true
                };
            }
            catch (Exception ex)
            {
                string err_msg = ex.Message;
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    try
                    {
                        entidad.Cancelar();
                    }
                    catch (Exception cancelEx)
                    {
                        err_msg += "<br>Error al cancelar el maestro: " + cancelEx.Message;
                    }
                }

                return new Resultado()
                {
                    error_message = err_msg.ToUtf8(),
                    ok = false
                };
            }
            finally
            {
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    entidad.Acabar();
                }

                entidad = null;
            }
        }

        /// <summary>
        /// Marks a record obsolete by setting OBSOLETO to "T". An unknown code leaves the master
        /// out of edit mode, so nothing is saved and ok=true is still returned.
        /// </summary>
        public Resultado setElementoObsoleto(string codigo_a3erp, String maestro, String campo_codigo)
        {
            a3ERPActiveXNET.Maestro entidad = new a3ERPActiveXNET.Maestro();

            try
            {
                entidad.Iniciar(maestro);
                entidad.OmitirMensajes = request_header.omitir_mensajes_bridge;

                if (entidad.Buscar(codigo_a3erp))
                {
                    entidad.Edita();
                }


                // Testing the edit state instead of Buscar's result is what turns the not-found
                // case into a silent success.
                if (entidad.Estado == a3ERPActiveXNET.EstadoEntidad.estEDICION)
                {
                    entidad["OBSOLETO"] = "T";
                    entidad.Guarda(true);
                }

                return new Resultado()
                {
                    returnValue = codigo_a3erp,
                    ok = true
                };
            }
            catch (Exception ex)
            {
                string err_msg = ex.Message;
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    try
                    {
                        entidad.Cancelar();
                    }
                    catch (Exception cancelEx)
                    {
                        err_msg += "<br>Error al cancelar el maestro: " + cancelEx.Message;
                    }
                }

                return new Resultado()
                {
                    error_message = err_msg.ToUtf8(),
                    ok = false
                };
            }
            finally
            {
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    entidad.Acabar();
                }

                entidad = null;
            }
        }

        /// <summary>
        /// Reverses setElementoObsoleto and also sets TPVTACTIL to "T". As there, an unknown code
        /// is a silent success.
        /// </summary>
        public Resultado reactivarElementoObsoleto(string codigo_a3erp, String maestro, String campo_codigo)
        {
            a3ERPActiveXNET.Maestro entidad = new a3ERPActiveXNET.Maestro();

            try
            {
                entidad.Iniciar(maestro);
                entidad.OmitirMensajes = request_header.omitir_mensajes_bridge;

                if (entidad.Buscar(codigo_a3erp))
                {
                    entidad.Edita();
                }


                if (entidad.Estado == a3ERPActiveXNET.EstadoEntidad.estEDICION)
                {
                    entidad["OBSOLETO"] = "F";
                    entidad["TPVTACTIL"] = "T";
                    entidad.Guarda(true);
                }

                return new Resultado()
                {
                    returnValue = codigo_a3erp,
                    ok = true
                };
            }
            catch (Exception ex)
            {
                // Here the only cleanup on failure is finally's Acabar. The error text includes
                // the stack trace.
                return new Resultado()
                {
                    error_message = (ex.Message + " " + ex.StackTrace).ToUtf8(),
                    ok = false
                };
            }
            finally
            {
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    entidad.Acabar();
                }

                entidad = null;
            }
        }

        /// <summary>
        /// Sets BLOQUEADO to "T" on a found record. Not-found and cleanup behave as in
        /// reactivarElementoObsoleto.
        /// </summary>
        public Resultado setElementoBloqueado(string codigo_a3erp, String maestro, String campo_codigo)
        {
            a3ERPActiveXNET.Maestro entidad = new a3ERPActiveXNET.Maestro();

            try
            {
                entidad.Iniciar(maestro);
                entidad.OmitirMensajes = request_header.omitir_mensajes_bridge;

                if (entidad.Buscar(codigo_a3erp))
                {
                    entidad.Edita();
                }


                if (entidad.Estado == a3ERPActiveXNET.EstadoEntidad.estEDICION)
                {
                    entidad["BLOQUEADO"] = "T";
                    entidad.Guarda(true);
                }

                return new Resultado()
                {
                    returnValue = codigo_a3erp,
                    ok = true
                };
            }
            catch (Exception ex)
            {
                return new Resultado()
                {
                    error_message = (ex.Message + " " + ex.StackTrace).ToUtf8(),
                    ok = false
                };
            }
            finally
            {
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    entidad.Acabar();
                }

                entidad = null;
            }
        }

        /// <summary>
        /// Sets BLOQUEADO back to "F"; the counterpart of setElementoBloqueado.
        /// </summary>
        public Resultado reactivarElementoBloqueado(string codigo_a3erp, String maestro, String campo_codigo)
        {
            a3ERPActiveXNET.Maestro entidad = new a3ERPActiveXNET.Maestro();

            try
            {
                entidad.Iniciar(maestro);
                entidad.OmitirMensajes = request_header.omitir_mensajes_bridge;

                if (entidad.Buscar(codigo_a3erp))
                {
                    entidad.Edita();
                }


                if (entidad.Estado == a3ERPActiveXNET.EstadoEntidad.estEDICION)
                {
                    entidad["BLOQUEADO"] = "F";
                    entidad.Guarda(true);
                }

                return new Resultado()
                {
                    returnValue = codigo_a3erp,
                    ok = true
                };
            }
            catch (Exception ex)
            {
                return new Resultado()
                {
                    error_message = (ex.Message + " " + ex.StackTrace).ToUtf8(),
                    ok = false
                };
            }
            finally
            {
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    entidad.Acabar();
                }

                entidad = null;
            }
        }

        /// <summary>
        /// Sets TPVTACTIL to "T". reactivaTarifa and reactivaTarifaVenta use it as their
        /// reactivation.
        /// </summary>
        public Resultado setCheckedElementoTpvtactil(string codigo_a3erp, String maestro, String campo_codigo)
        {
            a3ERPActiveXNET.Maestro entidad = new a3ERPActiveXNET.Maestro();

            try
            {
                entidad.Iniciar(maestro);
                entidad.OmitirMensajes = request_header.omitir_mensajes_bridge;

                if (entidad.Buscar(codigo_a3erp))
                {
                    entidad.Edita();
                }


                if (entidad.Estado == a3ERPActiveXNET.EstadoEntidad.estEDICION)
                {
                    entidad["TPVTACTIL"] = "T";
                    entidad.Guarda(true);
                }

                return new Resultado()
                {
                    returnValue = codigo_a3erp,
                    ok = true
                };
            }
            catch (Exception ex)
            {
                return new Resultado()
                {
                    error_message = (ex.Message + " " + ex.StackTrace).ToUtf8(),
                    ok = false
                };
            }
            finally
            {
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    entidad.Acabar();
                }

                entidad = null;
            }
        }

        /// <summary>
        /// Sets TPVTACTIL to "F". bajaTarifa and bajaTarifaVenta use it as their removal, so
        /// OBSOLETO is not touched for tariffs.
        /// </summary>
        public Resultado setUncheckedElementoTpvtactil(string codigo_a3erp, String maestro, String campo_codigo)
        {
            a3ERPActiveXNET.Maestro entidad = new a3ERPActiveXNET.Maestro();

            try
            {
                entidad.Iniciar(maestro);
                entidad.OmitirMensajes = request_header.omitir_mensajes_bridge;

                if (entidad.Buscar(codigo_a3erp))
                {
                    entidad.Edita();
                }


                if (entidad.Estado == a3ERPActiveXNET.EstadoEntidad.estEDICION)
                {
                    entidad["TPVTACTIL"] = "F";
                    entidad.Guarda(true);
                }

                return new Resultado()
                {
                    returnValue = codigo_a3erp,
                    ok = true
                };
            }
            catch (Exception ex)
            {
                return new Resultado()
                {
                    error_message = (ex.Message + " " + ex.StackTrace).ToUtf8(),
                    ok = false
                };
            }
            finally
            {
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    entidad.Acabar();
                }

                entidad = null;
            }
        }

        /// <summary>
        /// Country upsert with the same code rules as creaOActualizaEntidadMaestro. Only NOMPAIS
        /// and CODIGONIF are copied from the request; every other key is ignored.
        /// </summary>
        public Resultado creaOActualizaEntidadPais(ICSRequest request, String maestro, String campo_codigo)
        {
            a3ERPActiveXNET.Maestro entidad = new a3ERPActiveXNET.Maestro();

            try
            {
                entidad.Iniciar(maestro);
                entidad.OmitirMensajes = request_header.omitir_mensajes_bridge;
                Hashtable data = request.getData();

                String codigo_valor = getValue<String>(data, campo_codigo, "", true);
                if (codigo_valor == "" || codigo_valor == null)
                {
                    entidad.Nuevo();
                    codigo_valor = entidad.NuevoCodigoNum();
                    entidad[campo_codigo] = codigo_valor;
                }
                else
                {
                    if (!entidad.Buscar(codigo_valor))
                    {
                        throw new Exception("No se encuentra el maestro " + maestro + " con código de a3ERP " + codigo_valor);

                    }
                    else
                    {
                        entidad.Edita();

                    }
                }

                foreach (string key in data.Keys)
                {
                    if (!key.Equals(campo_codigo))
                    {
                        if (key.Equals("NOMPAIS") || key.Equals("CODIGONIF"))
                        {
                            entidad[key] = getValue<String>(data, key, "", true);
                        }
                    }

                }
                entidad.Guarda(true);
                return new Resultado()
                {
                    returnValue = codigo_valor,
                    ok = true
                };
            }
            catch (Exception ex)
            {
                string err_msg = ex.Message;
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    try
                    {
                        entidad.Cancelar();
                    }
                    catch (Exception cancelEx)
                    {
                        err_msg += "<br>Error al cancelar el maestro: " + cancelEx.Message;
                    }
                }

                return new Resultado()
                {
                    error_message = err_msg.ToUtf8(),
                    ok = false
                };
            }
            finally
            {
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    entidad.Acabar();
                }

                entidad = null;
            }
        }

        /// <summary>
        /// Resolves a country to its ID without writing anything: first by the code field, then by
        /// the CODISO3166A2 value. No match throws, and the call returns ok=false.
        /// </summary>
        public Resultado getEntidadPaisPorISO(ICSRequest request, String maestro, String campo_codigo)
        {
            a3ERPActiveXNET.Maestro entidad = new a3ERPActiveXNET.Maestro();

            try
            {
                entidad.Iniciar(maestro);
                entidad.OmitirMensajes = request_header.omitir_mensajes_bridge;
                Hashtable data = request.getData();

                String codigo_valor = getValue<String>(data, campo_codigo, "", true);
                // Buscar runs first, even for an empty code. A miss, an empty code or a null code
                // all fall through to the ISO search.
                if ((!entidad.Buscar(codigo_valor)) || codigo_valor == "" || codigo_valor == null)
                {
                    // CODISO3166A2 is required only when this fallback runs. If that key is
                    // absent, getValue throws and the call returns ok=false.
                    if (entidad.Buscar(this.getValue<String>(data, "CODISO3166A2", "", true)))
                    {
                        return new Resultado()
                        {
                            returnValue = entidad["ID"],
                            ok = true
                        };
                    }
                    throw new Exception("No se encuentra el maestro " + maestro + " con código de a3ERP " + codigo_valor);
                }
                // ID is returned as the master's field text; pais() passes this value back to the
                // caller.
                return new Resultado
                {
                    returnValue = entidad["ID"],
                    ok = true
                };
            }
            catch (Exception ex)
            {
                // Both the message and the stack trace go into error_message, joined by <br>.
                string err_msg = ex.Message + "<br>" + ex.StackTrace;
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    try
                    {
                        entidad.Cancelar();
                    }
                    catch (Exception cancelEx)
                    {
                        err_msg += "<br>Error al cancelar el maestro: " + cancelEx.Message;
                    }
                }

                return new Resultado()
                {
                    error_message = err_msg.ToUtf8(),
                    ok = false
                };
            }
            finally
            {
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    entidad.Acabar();
                }

                entidad = null;
            }
        }

        /// <summary>
        /// Province upsert with creaOActualizaEntidadMaestro's code rules. Both the code field and
        /// ID are skipped when fields are copied.
        /// </summary>
        public Resultado creaOActualizaEntidadProvincia(ICSRequest request, String maestro, String campo_codigo)
        {
            a3ERPActiveXNET.Maestro entidad = new a3ERPActiveXNET.Maestro();

            try
            {
                entidad.Iniciar(maestro);
                entidad.OmitirMensajes = request_header.omitir_mensajes_bridge;
                Hashtable data = request.getData();

                String codigo_valor = getValue<String>(data, campo_codigo, "", true);
                if (codigo_valor == "" || codigo_valor == null)
                {
                    entidad.Nuevo();
                    codigo_valor = entidad.NuevoCodigoNum();
                    entidad[campo_codigo] = codigo_valor;
                }
                else
                {
                    if (!entidad.Buscar(codigo_valor))
                    {
                        throw new Exception("No se encuentra el maestro " + maestro + " con código de a3ERP " + codigo_valor);

                    }
                    else
                    {
                        entidad.Edita();

                    }
                }

                foreach (string key in data.Keys)
                {
                    if (!key.Equals(campo_codigo))
                    {
                        if (key.Equals("ID"))
                        {
                            continue;
                        }
                        entidad[key] = getValue<String>(data, key, "", true);
                    }

                }
                entidad.Guarda(true);
                return new Resultado()
                {
                    returnValue = codigo_valor,
                    ok = true
                };
            }
            catch (Exception ex)
            {
                string err_msg = ex.Message;
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    try
                    {
                        entidad.Cancelar();
                    }
                    catch (Exception cancelEx)
                    {
                        err_msg += "<br>Error al cancelar el maestro: " + cancelEx.Message;
                    }
                }

                return new Resultado()
                {
                    error_message = err_msg.ToUtf8(),
                    ok = false
                };
            }
            finally
            {
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    entidad.Acabar();
                }

                entidad = null;
            }
        }

        /// <summary>
        /// Always refuses. It opens the master and throws, so the result is ok=false with a message
        /// saying warehouses must be deleted in A3. Nothing is read or deleted.
        /// </summary>
        public Resultado EliminarAlmacen(String codigo_a3erp, String maestro, String campo_codigo)
        {
            var entidad = new a3ERPActiveXNET.Maestro();

            try
            {
                entidad.Iniciar(maestro);
                entidad.OmitirMensajes = request_header.omitir_mensajes_bridge;

                throw new Exception("El almacén debe ser eliminado en A3");
            }
            catch (Exception ex)
            {
                return new Resultado()
                {
                    error_message = ex.Message.ToUtf8(),
                    ok = false
                };
            }
            finally
            {
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    entidad.Acabar();
                }

                entidad = null;
            }
        }

        /// <summary>
        /// Refuses in the same way. Both TARIFAS and TARIFAVE deletions come here, and both get the
        /// same message.
        /// </summary>
        public Resultado EliminarTarifa(String codigo_a3erp, String maestro, String campo_codigo)
        {
            var entidad = new a3ERPActiveXNET.Maestro();

            try
            {
                entidad.Iniciar(maestro);
                entidad.OmitirMensajes = request_header.omitir_mensajes_bridge;

                throw new Exception("La tarifa debe ser eliminado en A3");
            }
            catch (Exception ex)
            {
                return new Resultado()
                {
                    error_message = ex.Message.ToUtf8(),
                    ok = false
                };
            }
            finally
            {
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    entidad.Acabar();
                }

                entidad = null;
            }
        }

        /// <summary>
        /// Refuses in the same way for special prices. It does not read request_header, so it
        /// behaves the same before any checkEnlace.
        /// </summary>
        public Resultado EliminarPrecioEspecialCli(string codigo_a3erp, String maestro, String campo_codigo)
        {
            var entidad = new a3ERPActiveXNET.Maestro();

            try
            {
                entidad.Iniciar(maestro);

                throw new Exception("El precio especial del cliente debe ser eliminado en A3");
            }
            catch (Exception ex)
            {
                return new Resultado()
                {
                    error_message = ex.Message.ToUtf8(),
                    ok = false
                };
            }
            finally
            {
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    entidad.Acabar();
                }

                entidad = null;
            }
        }

        /// <summary>
        /// Refuses in the same way for customer discounts, also without reading request_header.
        /// </summary>
        public Resultado EliminarDescuentoCli(string codigo_a3erp, String maestro, String campo_codigo)
        {
            var entidad = new a3ERPActiveXNET.Maestro();

            try
            {
                entidad.Iniciar(maestro);

                throw new Exception("El descuento/s del cliente debe ser eliminado en A3");
            }
            catch (Exception ex)
            {
                return new Resultado()
                {
                    error_message = ex.Message.ToUtf8(),
                    ok = false
                };
            }
            finally
            {
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    entidad.Acabar();
                }

                entidad = null;
            }
        }


        /// <summary>
        /// Warehouses use the numbered upsert, with CODALM as the code field.
        /// </summary>
        public Resultado almacen(ICSRequest request)
        {
            return this.creaOActualizaEntidadMaestro(request, "ALMACEN", "CODALM");
        }

        /// <summary>
        /// Returns pages of 10 warehouses ordered by CODALM. where is raw SQL, added as it is.
        /// </summary>
        public ElementosResultado getAlmacenes(string where = "", int offset = 0)
        {
            return this.obtenerRegistros("ALMACEN", "CODALM", offset, 10, where);
        }

        /// <summary>
        /// The change feed pattern shared by every ...Modificados method. It reads REPLOG rows for
        /// the table that are not deletions ('BOR'), joins them to the table on the logged key and
        /// filters them with setWhereRepFecha. Deletions are collected separately into
        /// deletedElements.
        /// </summary>
        public ElementosResultado getAlmacenesModificados(string fecha_ultima_actualizacion_a3, string idrep_ultima_sincronizacion_a3, int offset = 0)
        {
            // IDREP_REPLOG puts each row's log id next to the table's own columns.
            string fields = "ALMACEN.*, REPLOG.IDREP AS IDREP_REPLOG";
            string joins = "INNER JOIN ALMACEN ON REPLOG.IDREG1 = ALMACEN.CODALM ";
            string where = "REPLOG.MOVIMIENTO != 'BOR' and REPLOG.TABLA = 'ALMACEN' ";
            where += setWhereRepFecha(fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            ElementosResultado result = null;
            // Rows are ordered by REPLOG.IDREP first, so pages follow log order. A record changed
            // several times appears once per log row.
            result = FindRows("REPLOG", "REPLOG.IDREP, ALMACEN.CODALM", offset, 30, where, fields, joins);

            // Deletions are fetched even when the main query failed, in which case FindRows has
            // returned ok=false with a null returnValue.
            result.deletedElements = FindDeletedElements("ALMACEN", fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            return result;
        }

        public ElementosResultado getAlmacen(string codigo)
        {
            // Single lookup by exact code; the code is quote-escaped before it goes into the
            // literal.
            return this.obtenerRegistros("ALMACEN", "CODALM", 0, 10, "CODALM = '" + EscapeSql(codigo) + "'");
        }

        /// <summary>
        /// Warehouse deletion is always refused; see EliminarAlmacen.
        /// </summary>
        public Resultado EliminaAlmacen(string id)
        {
            return this.EliminarAlmacen(id, "ALMACEN", "CODALM");
        }



        /// <summary>
        /// Articles use the numbered upsert on CODART.
        /// </summary>
        public Resultado articulo(ICSRequest request)
        {
            return this.creaOActualizaEntidadMaestro(request, "Articulo", "CODART");
        }

        /// <summary>
        /// Articles use FindRows' ROW_NUMBER paging, so the database returns only the requested
        /// page plus one row.
        /// </summary>
        public ElementosResultado getArticulos(string where = "", int offset = 0)
        {
            return this.obtenerRegistros("Articulo", "CODART", offset, limit: 10, where: where, usar_sistema_paginacion_optimizado: true);
        }

        public ElementosResultado getArticulo(string codigo)
        {
            return this.obtenerRegistros("Articulo", "CODART", 0, limit: 10, where: "CODART = '" + EscapeSql(codigo) + "'");
        }

        /// <summary>
        /// Removing an article sets OBSOLETO; the record is not deleted.
        /// </summary>
        public Resultado bajaArticulo(string id)
        {
            return this.setElementoObsoleto(id, "Articulo", "CODART");
        }

        /// <summary>
        /// Reactivation clears OBSOLETO and also sets TPVTACTIL.
        /// </summary>
        public Resultado reactivarArticulo(string id)
        {
            return this.reactivarElementoObsoleto(id, "Articulo", "CODART");
        }

        /// <summary>
        /// The same feed as getAlmacenesModificados, with 15 rows a page. This one is wrapped in a
        /// try that returns ok=false with the stack trace.
        /// </summary>
        public ElementosResultado getArticulosModificados(string fecha_ultima_actualizacion_a3, string idrep_ultima_sincronizacion_a3, int offset = 0)
        {
            try
            {
                string fields = "Articulo.*, REPLOG.IDREP AS IDREP_REPLOG";
                string joins = "INNER JOIN Articulo ON REPLOG.IDREG1 = Articulo.CODART ";
                string where = "REPLOG.MOVIMIENTO != 'BOR' and REPLOG.TABLA = 'Articulo' ";
                where += setWhereRepFecha(fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
                ElementosResultado result = null;
                result = FindRows("REPLOG", "REPLOG.IDREP, Articulo.CODART", offset, 15, where, fields, joins);

                result.deletedElements = FindDeletedElements("Articulo", fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
                return result;
            }
            catch (Exception x)
            {
                return new ElementosResultado()
                {
                    error_message = (x.Message + " " + x.StackTrace).ToUtf8(),
                    ok = false
                };
            }
        }

        /// <summary>
        /// Returns the first 50 DATOSCON rows ordered by BALANCE; the request argument is not read.
        /// </summary>
        public ElementosResultado getDatosContables(ICSRequest request)
        {
            return this.obtenerRegistros("DATOSCON", "BALANCE", 0, 50);
        }



        /// <summary>
        /// Banks are create-only: a request with a CODBAN gets that code back and changes nothing.
        /// </summary>
        public Resultado banco(ICSRequest request)
        {
            return this.creaOActualizaFormaPagoDocumentoPago(request, "BANCOS", "CODBAN");
        }

        /// <summary>
        /// The positional false keeps the TOP-based paging, which is also the default.
        /// </summary>
        public ElementosResultado getBancos(string where = "", int offset = 0)
        {
            return this.obtenerRegistros("BANCOS", "CODBAN", offset, 30, where, false);
        }

        public ElementosResultado getBanco(string codigo)
        {
            return this.obtenerRegistros("BANCOS", "CODBAN", 0, 30, "CODBAN = '" + EscapeSql(codigo) + "'");
        }

        /// <summary>
        /// Removing a bank marks it obsolete.
        /// </summary>
        public Resultado bajaBanco(string id)
        {
            return this.setElementoObsoleto(id, "BANCOS", "CODBAN");
        }

        /// <summary>
        /// Bank feed, 30 rows a page.
        /// </summary>
        public ElementosResultado getBancosModificados(string fecha_ultima_actualizacion_a3, string idrep_ultima_sincronizacion_a3, int offset = 0)
        {
            string fields = "BANCOS.*, REPLOG.IDREP AS IDREP_REPLOG";
            string joins = "INNER JOIN BANCOS ON REPLOG.IDREG1 = BANCOS.CODBAN ";
            string where = "REPLOG.MOVIMIENTO != 'BOR' and REPLOG.TABLA = 'BANCOS' ";
            where += setWhereRepFecha(fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);

            ElementosResultado result = null;
            result = FindRows("REPLOG", "REPLOG.IDREP, BANCOS.CODBAN", offset, 30, where, fields, joins);

            result.deletedElements = FindDeletedElements("BANCOS", fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            return result;
        }




        /// <summary>
        /// Customers use the numbered upsert and also get their CUENTA back.
        /// </summary>
        public Resultado cliente(ICSRequest request)
        {
            return this.creaOActualizaEntidadMaestro(request, "Clientes", "CODCLI");
        }

        public ElementosResultado getClientes(string where = "", int offset = 0)
        {
            // The positional true turns on ROW_NUMBER paging for customers.
            return this.obtenerRegistros("Clientes", "CODCLI", offset, 10, where, true);
        }

        public ElementosResultado getCliente(string codigo)
        {
            return this.obtenerRegistros("Clientes", "CODCLI", 0, limit: 10, where: "CODCLI = '" + EscapeSql(codigo) + "'");
        }

        /// <summary>
        /// Removing a customer marks it obsolete.
        /// </summary>
        public Resultado bajaCliente(string id)
        {
            return this.setElementoObsoleto(id, "Clientes", "CODCLI");
        }

        /// <summary>
        /// Reactivating a customer clears OBSOLETO and sets TPVTACTIL.
        /// </summary>
        public Resultado reactivaCliente(string id)
        {
            return this.reactivarElementoObsoleto(id, "Clientes", "CODCLI");
        }

        /// <summary>
        /// Customer feed, 15 rows a page.
        /// </summary>
        public ElementosResultado getClientesModificados(string fecha_ultima_actualizacion_a3, string idrep_ultima_sincronizacion_a3, int offset = 0)
        {
            string fields = "Clientes.*, REPLOG.IDREP AS IDREP_REPLOG";
            string joins = "INNER JOIN Clientes ON REPLOG.IDREG1 = Clientes.CODCLI ";
            string where = "REPLOG.MOVIMIENTO != 'BOR' and REPLOG.TABLA = 'Clientes' ";
            where += setWhereRepFecha(fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            ElementosResultado result = null;
            result = FindRows("REPLOG", "REPLOG.IDREP, Clientes.CODCLI", offset, limit: 15, where: where, fields: fields, joins: joins);

            result.deletedElements = FindDeletedElements("Clientes", fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            return result;
        }


        /*******************************************************EAN************************************************/
        public Resultado ean(ICSRequest request)
        {
            // EAN codes are upserted on ALTERNA by CODALT and created when unknown, since the
            // barcode itself is the key.
            return this.creaOActualizaEntidadConCodigoCompartido(request, "ALTERNA", "CODALT");
        }

        public ElementosResultado getCodigosEan(string where = "", int offset = 0)
        {
            // Reads go through obtenerCodigosEAN, which lists fixed columns and trims CODART.
            return this.obtenerCodigosEAN("ALTERNA", "CODALT", offset, 50, where);
        }

        public ElementosResultado getCodigoEan(string codigo)
        {
            // Both sides are compared trimmed, so stored leading or trailing spaces do not block a
            // match.
            return this.obtenerCodigosEAN("ALTERNA", "CODALT", 0, 50, "LTRIM(RTRIM(LTRIM(CODALT))) = '" + EscapeSql(codigo.Trim()) + "'");
        }

        /// <summary>
        /// Deletes the barcode outright; an unknown code still returns ok=true.
        /// </summary>
        public Resultado deleteEAN(String id)
        {
            return this.DeleteConCodigoCompartido(id, "ALTERNA", "CODALT");
        }

        /// <summary>
        /// EAN feed: the columns are listed explicitly, the join compares trimmed codes, and
        /// REPLOG.IDREGANT1 comes along with each row.
        /// </summary>
        public ElementosResultado getEANModificados(string fecha_ultima_actualizacion_a3, string idrep_ultima_sincronizacion_a3, int offset = 0)
        {
            string fields = "ALTERNA.AUTOMATICO, ALTERNA.CODALT, RTRIM(LTRIM(ALTERNA.CODART)) AS CODART, ALTERNA.CODFAMTALLAH, ALTERNA.CODFAMTALLAV, ALTERNA.CODTALLAH, ALTERNA.CODTALLAV, ALTERNA.EXPORTADOBALANZA, REPLOG.IDREGANT1, REPLOG.IDREP AS IDREP_REPLOG";
            string joins = "INNER JOIN ALTERNA ON RTRIM(LTRIM(REPLOG.IDREG1)) = RTRIM(LTRIM(ALTERNA.CODALT)) ";
            string where = "REPLOG.MOVIMIENTO != 'BOR' and REPLOG.TABLA = 'ALTERNA' ";
            where += setWhereRepFecha(fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            ElementosResultado result = null;
            // Ordered by log id, then by the trimmed code.
            result = FindRows("REPLOG", "REPLOG.IDREP, LTRIM(RTRIM(LTRIM(ALTERNA.CODALT)))", offset, 30, where, fields, joins);

            result.deletedElements = FindDeletedElements("ALTERNA", fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            return result;
        }

        /*******************************************************Divisas************************************************/
        public ElementosResultado getDivisas(string where = "", int offset = 0)
        {
            // This class offers only reads for MONEDAS: a list, a feed and a single lookup.
            return this.obtenerRegistros("MONEDAS", "CODMON", offset, 10, where, false);
        }

        public ElementosResultado getDivisasModificadas(string fecha_ultima_actualizacion_a3, string idrep_ultima_sincronizacion_a3, int offset = 0)
        {
            string fields = "MONEDAS.*, REPLOG.IDREP AS IDREP_REPLOG";
            string joins = "INNER JOIN MONEDAS ON REPLOG.IDREG1 = MONEDAS.CODMON ";
            string where = "REPLOG.MOVIMIENTO != 'BOR' and REPLOG.TABLA = 'MONEDAS' ";
            where += setWhereRepFecha(fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            ElementosResultado result = null;
            result = FindRows("REPLOG", "REPLOG.IDREP, MONEDAS.CODMON", offset, limit: 30, where: where, fields: fields, joins: joins);

            result.deletedElements = FindDeletedElements("MONEDAS", fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            return result;
        }

        public ElementosResultado getDivisa(string codigo)
        {
            return this.obtenerRegistros("MONEDAS", "CODMON", 0, 10, "CODMON = '" + EscapeSql(codigo) + "'");
        }

        /*******************************************************Empresas************************************************/

        public ElementosResultado getEmpresas(string where = "", int offset = 0)
        {
            // Companies can be listed before any checkEnlace, so the link is started here on
            // whatever company A3ERP selects. If that fails, cn stays null and the query below
            // returns ok=false.
            if (this.enlace == null || this.cn == null)
            {
                this.inicializaA3ERP();
            }
            // The company list lives in the A3ERP$SISTEMA database, reached by its three-part name
            // through the company connection.
            return this.obtenerEmpresas("A3ERP$SISTEMA.dbo.EMPRESAS", "IDEMPRESA", offset, 10, where);
        }
        public ElementosResultado obtenerEmpresas(string maestro, string order_by, int offset, int limit = 50, string where = "")
        {
            try
            {
                // FindRows already turns its own failures into ok=false; the catch here covers
                // anything thrown outside it.
                return FindRows(maestro, order_by, offset, limit, where);
            }
            catch (Exception ex)
            {
                return new ElementosResultado()
                {
                    error_message = ex.Message.ToUtf8(),
                    ok = false
                };
            }
        }


        /*******************************************************Familias************************************************/

        public Resultado familia(ICSRequest request)
        {
            // Families go to the FAMILIAS master under the pair (FICHERO, CODFAM).
            return this.creaOActualizaEntidadFamilia(request, "FAMILIAS");
        }

        /// <summary>
        /// Restricts the list to FICHERO = 'Estadis', joined after the caller's where with " and "
        /// when there is one. For example, "CODFAM = 'A'" becomes "CODFAM = 'A' and FICHERO =
        /// 'Estadis' ". The caller's text is not wrapped in parentheses, so SQL's AND-before-OR
        /// precedence applies to it.
        /// </summary>
        public ElementosResultado getFamilias(string where = "", int offset = 0)
        {
            where += (where == "" ? "" : " and ") + "FICHERO = 'Estadis' ";
            return this.obtenerRegistros("FAMILIAS", "ID", offset, 10, where);
        }

        public ElementosResultado getFamilia(string codigo)
        {
            // Lookup by ID alone, with no FICHERO filter, so it can also return a client-type row.
            return this.obtenerRegistros("FAMILIAS", "ID", 0, 10, "ID = '" + EscapeSql(codigo) + "'");
        }

        public Resultado bajaFamilia(string id)
        {
            // Removing a family marks it obsolete by ID.
            return setElementoObsoleto(id, "FAMILIAS", "ID");
        }

        /// <summary>
        /// Joins on IDREG2 = CODFAM and keeps IDREG1 = 'Estadis'. In the log for FAMILIAS, the
        /// first key is FICHERO and the second is CODFAM, the same pair Buscar uses in the upsert.
        /// </summary>
        public ElementosResultado getFamiliasModificadas(string fecha_ultima_actualizacion_a3, string idrep_ultima_sincronizacion_a3, int offset = 0)
        {
            string fields = "FAMILIAS.*, REPLOG.IDREP AS IDREP_REPLOG";
            string joins = "INNER JOIN FAMILIAS ON REPLOG.IDREG2 = FAMILIAS.CODFAM ";
            string where = "REPLOG.MOVIMIENTO != 'BOR' and REPLOG.TABLA = 'FAMILIAS' AND REPLOG.IDREG1='Estadis' ";
            where += setWhereRepFecha(fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            ElementosResultado result = null;
            result = FindRows("REPLOG", "REPLOG.IDREP, FAMILIAS.ID", offset, 30, where, fields, joins);

            // Deletions come from FindDeletedFamiliesElements, which has no FICHERO filter, so
            // deleted rows of every group are returned. Each row's IDREG1 carries its group.
            result.deletedElements = FindDeletedFamiliesElements("FAMILIAS", fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            return result;
        }



        /********************************************************************************************************/
        public Resultado formaPago(ICSRequest request)
        {
            // Payment methods are create-only and numbered on FORPAG.
            return this.creaOActualizaFormaPagoDocumentoPago(request, "FORMAPAG", "FORPAG");
        }

        public ElementosResultado getFormasPago(string where = "", int offset = 0)
        {
            return this.obtenerRegistros("FORMAPAG", "FORPAG", offset, 30, where, false);
        }

        public ElementosResultado getFormaPago(string codigo)
        {
            return this.obtenerRegistros("FORMAPAG", "FORPAG", 0, 30, "FORPAG = '" + EscapeSql(codigo) + "'");
        }

        public Resultado bajaFormaPago(string id)
        {
            return setElementoObsoleto(id, "FORMAPAG", "FORPAG");
        }

        public ElementosResultado getFormasPagoModificadas(string fecha_ultima_actualizacion_a3, string idrep_ultima_sincronizacion_a3, int offset = 0)
        {
            string fields = "FORMAPAG.*, REPLOG.IDREP AS IDREP_REPLOG";
            string joins = "INNER JOIN FORMAPAG ON REPLOG.IDREG1 = FORMAPAG.FORPAG ";
            string where = "REPLOG.MOVIMIENTO != 'BOR' and REPLOG.TABLA = 'FORMAPAG' ";
            where += setWhereRepFecha(fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            ElementosResultado result = null;
            result = FindRows("REPLOG", "REPLOG.IDREP, FORMAPAG.FORPAG", offset, 30, where, fields, joins);

            result.deletedElements = FindDeletedElements("FORMAPAG", fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            return result;
        }

        public Resultado documentoPago(ICSRequest request)
        {
            // Payment documents are create-only and numbered on DOCPAG.
            return this.creaOActualizaFormaPagoDocumentoPago(request, "DOCUPAGO", "DOCPAG");
        }

        public ElementosResultado getDocumentosPago(string where = "", int offset = 0)
        {
            return this.obtenerRegistros("DOCUPAGO", "DOCPAG", offset, 30, where, false);
        }

        public ElementosResultado getDocumentoPago(string codigo)
        {
            return this.obtenerRegistros("DOCUPAGO", "DOCPAG", 0, 30, "DOCPAG = '" + EscapeSql(codigo) + "'");
        }

        public Resultado bajaDocumentoPago(string id)
        {
            return setElementoObsoleto(id, "DOCUPAGO", "DOCPAG");
        }

        public ElementosResultado getDocumentosPagoModificados(string fecha_ultima_actualizacion_a3, string idrep_ultima_sincronizacion_a3, int offset = 0)
        {
            string fields = "DOCUPAGO.*, REPLOG.IDREP AS IDREP_REPLOG";
            string joins = "INNER JOIN DOCUPAGO ON REPLOG.IDREG1 = DOCUPAGO.DOCPAG ";
            string where = "REPLOG.MOVIMIENTO != 'BOR' and REPLOG.TABLA = 'DOCUPAGO' ";
            where += setWhereRepFecha(fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            ElementosResultado result = null;
            result = FindRows("REPLOG", "REPLOG.IDREP, DOCUPAGO.DOCPAG", offset, 30, where, fields, joins);

            result.deletedElements = FindDeletedElements("DOCUPAGO", fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            return result;
        }



        /// <summary>
        /// Country requests only resolve an existing country's ID through getEntidadPaisPorISO;
        /// nothing is written.
        /// </summary>
        public Resultado pais(ICSRequest request)
        {
            return this.getEntidadPaisPorISO(request, "PAISES", "CODPAIS");
        }

        public ElementosResultado getPaises(string where = "", int offset = 0)
        {
            // Countries are paged by ID, while the feed below joins and orders by CODPAIS.
            return this.obtenerRegistros("PAISES", "ID", offset, 10, where);
        }

        public ElementosResultado getPaisesModificados(string fecha_ultima_actualizacion_a3, string idrep_ultima_sincronizacion_a3, int offset = 0)
        {
            string fields = "PAISES.*, REPLOG.IDREP AS IDREP_REPLOG";
            string joins = "INNER JOIN PAISES ON REPLOG.IDREG1 = PAISES.CODPAIS ";
            string where = "REPLOG.MOVIMIENTO != 'BOR' and REPLOG.TABLA = 'PAISES' ";
            where += setWhereRepFecha(fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            ElementosResultado result = null;
            result = FindRows("REPLOG", "REPLOG.IDREP, PAISES.CODPAIS", offset, 30, where, fields, joins);

            result.deletedElements = FindDeletedElements("PAISES", fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            return result;
        }

        public ElementosResultado getPais(string codigo)
        {
            return this.obtenerRegistros("PAISES", "ID", 0, 10, "ID = '" + EscapeSql(codigo) + "'");
        }



        public ElementosResultado getPoblaciones(string where = "", int offset = 0)
        {
            // Postal codes come from the POSTAL table of A3ERP$SISTEMA, ordered by CODIGO.
            return this.obtenerMunicipios("A3ERP$SISTEMA.dbo.POSTAL", "CODIGO", offset, 10, where);
        }

        public Resultado proveedor(ICSRequest request)
        {
            // Suppliers use the numbered upsert and also get their CUENTA back.
            return this.creaOActualizaEntidadMaestro(request, "PROVEED", "CODPRO");
        }

        public ElementosResultado getProveedores(string where = "", int offset = 0)
        {
            return this.obtenerRegistros("PROVEED", "CODPRO", offset, 10, where);
        }

        public ElementosResultado getProveedor(string codigo)
        {
            return this.obtenerRegistros("PROVEED", "CODPRO", 0, 10, "CODPRO = '" + EscapeSql(codigo) + "'");
        }

        public Resultado bajaProveedor(string id)
        {
            return this.setElementoObsoleto(id, "PROVEED", "CODPRO");
        }

        public Resultado reactivaProveedor(string id)
        {
            return this.reactivarElementoObsoleto(id, "PROVEED", "CODPRO");
        }

        public ElementosResultado getProveedoresModificados(string fecha_ultima_actualizacion_a3, string idrep_ultima_sincronizacion_a3, int offset = 0)
        {
            string fields = "PROVEED.*, REPLOG.IDREP AS IDREP_REPLOG";
            string joins = "INNER JOIN PROVEED ON REPLOG.IDREG1 = PROVEED.CODPRO ";
            string where = "REPLOG.MOVIMIENTO != 'BOR' and REPLOG.TABLA = 'PROVEED' ";
            where += setWhereRepFecha(fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            ElementosResultado result = null;
            // Supplier feed, 20 rows a page.
            result = FindRows("REPLOG", "REPLOG.IDREP, PROVEED.CODPRO", offset, 20, where, fields, joins);

            result.deletedElements = FindDeletedElements("PROVEED", fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            return result;
        }



        /*_______________________________________________________________________*/
        public Resultado provincia(ICSRequest request)
        {
            // Provinces go through the province upsert, which skips both the code field and ID
            // when copying.
            return this.creaOActualizaEntidadProvincia(request, "PROVINCI", "CODPROVI");
        }

        public ElementosResultado getProvincias(string where = "", int offset = 0)
        {
            return this.obtenerRegistros("PROVINCI", "ID", offset, 10, where);
        }

        public ElementosResultado getProvinciasModificadas(string fecha_ultima_actualizacion_a3, string idrep_ultima_sincronizacion_a3, int offset = 0)
        {
            string fields = "PROVINCI.*, REPLOG.IDREP AS IDREP_REPLOG";
            string joins = "INNER JOIN PROVINCI ON REPLOG.IDREG1 = PROVINCI.CODPROVI ";
            string where = "REPLOG.MOVIMIENTO != 'BOR' and REPLOG.TABLA = 'PROVINCI' ";
            where += setWhereRepFecha(fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            ElementosResultado result = null;
            // Ordered by log id, then by province ID, while the join uses CODPROVI.
            result = FindRows("REPLOG", "REPLOG.IDREP, PROVINCI.ID", offset, 30, where, fields, joins);

            result.deletedElements = FindDeletedElements("PROVINCI", fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            return result;
        }

        public ElementosResultado getProvincia(string codigo)
        {
            return this.obtenerRegistros("PROVINCI", "ID", 0, 10, "ID = '" + EscapeSql(codigo) + "'");
        }


        public Resultado tarifa(ICSRequest request)
        {
            // Tariffs use the numbered upsert on TARIFA.
            return this.creaOActualizaEntidadMaestro(request, "TARIFAS", "TARIFA");
        }

        public ElementosResultado getTarifas(string where = "", int offset = 0)
        {
            return this.obtenerRegistros("TARIFAS", "TARIFA", offset, 10, where);
        }

        public ElementosResultado getTarifasModificadas(string fecha_ultima_actualizacion_a3, string idrep_ultima_sincronizacion_a3, int offset = 0)
        {
            string fields = "TARIFAS.*, REPLOG.IDREP AS IDREP_REPLOG";
            string joins = "INNER JOIN TARIFAS ON REPLOG.IDREG1 = TARIFAS.TARIFA ";
            string where = "REPLOG.MOVIMIENTO != 'BOR' and REPLOG.TABLA = 'TARIFAS' ";
            where += setWhereRepFecha(fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            ElementosResultado result = null;
            result = FindRows("REPLOG", "REPLOG.IDREP, TARIFAS.TARIFA", offset, 30, where, fields, joins);

            result.deletedElements = FindDeletedElements("TARIFAS", fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            return result;
        }

        public ElementosResultado getTarifa(string codigo)
        {
            return this.obtenerRegistros("TARIFAS", "TARIFA", 0, 10, "TARIFA = '" + EscapeSql(codigo) + "'");
        }

        public Resultado bajaTarifa(string id)
        {
            // Removing a tariff only clears TPVTACTIL.
            return this.setUncheckedElementoTpvtactil(id, "TARIFAS", "TARIFA");
        }

        public Resultado reactivaTarifa(string id)
        {
            return this.setCheckedElementoTpvtactil(id, "TARIFAS", "TARIFA");
        }

        public Resultado EliminaTarifa(string id)
        {
            return this.EliminarTarifa(id, "TARIFAS", "TARIFA");
        }



        public Resultado tarifaVenta(ICSRequest request)
        {
            return this.creaOActualizaEntidadMaestro(request, "TARIFAVE", "IDTARIFAV");
        }

        public ElementosResultado getTarifasVenta(string where = "", int offset = 0)
        {
            return this.obtenerRegistros("TARIFAVE", "IDTARIFAV", offset, 10, where);
        }

        public ElementosResultado getTarifasVentaModificadas(string fecha_ultima_actualizacion_a3, string idrep_ultima_sincronizacion_a3, int offset = 0)
        {
            string fields = "TARIFAVE.*, REPLOG.IDREP AS IDREP_REPLOG";
            // Joined on IDREG3 = CODART, so every TARIFAVE row for the logged article is returned
            // once per log row.
            string joins = "INNER JOIN TARIFAVE ON REPLOG.IDREG3 = TARIFAVE.CODART ";
            string where = "REPLOG.MOVIMIENTO != 'BOR' and REPLOG.TABLA = 'TARIFAVE' ";
            where += setWhereRepFecha(fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            ElementosResultado result = null;
            // Ordered by log date, newest first, so offset 0 is the most recent page.
            result = FindRows("REPLOG", "REPLOG.FECHA DESC", offset, 30, where, fields, joins);

            result.deletedElements = FindDeletedElements("TARIFAVE", fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            return result;
        }

        public ElementosResultado getTarifaVenta(string codigo)
        {
            return this.obtenerRegistros("TARIFAVE", "IDTARIFAV", 0, 10, "IDTARIFAV = '" + EscapeSql(codigo) + "'");
        }

        public Resultado bajaTarifaVenta(string id)
        {
            return this.setUncheckedElementoTpvtactil(id, "TARIFAVE", "IDTARIFAV");
        }

        public Resultado reactivaTarifaVenta(string id)
        {
            return this.setCheckedElementoTpvtactil(id, "TARIFAVE", "IDTARIFAV");
        }

        public Resultado EliminaTarifaVenta(string id)
        {
            return this.EliminarTarifa(id, "TARIFAVE", "IDTARIFAV");
        }






        public Resultado precioEspecialCli(ICSRequest request)
        {
            // Special prices use the numbered upsert on IDPRCESP.
            return this.creaOActualizaEntidadMaestro(request, "PRCESP", "IDPRCESP");
        }

        public ElementosResultado getPreciosEspecialesCli(string where = "", int offset = 0)
        {
            return this.obtenerRegistros("PRCESP", "IDPRCESP", offset, 10, where);
        }

        public ElementosResultado getPrecioEspecialCliModificados(string fecha_ultima_actualizacion_a3, string idrep_ultima_sincronizacion_a3, int offset = 0)
        {
            string fields = "PRCESP.*, REPLOG.IDREP AS IDREP_REPLOG";
            string joins = "INNER JOIN PRCESP ON REPLOG.IDREG3 = PRCESP.CODART ";
            // Only PRCESP rows with TIPREG 'AC' are returned. Like the sales tariffs, they are
            // joined on the article held in IDREG3.
            string where = "REPLOG.MOVIMIENTO != 'BOR' and REPLOG.TABLA = 'PRCESP' and PRCESP.TIPREG='AC' ";
            where += setWhereRepFecha(fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            ElementosResultado result = null;
            result = FindRows("REPLOG", "REPLOG.FECHA DESC", offset, 30, where, fields, joins);

            result.deletedElements = FindDeletedElements("PRCESP", fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            return result;
        }

        public ElementosResultado getPrecioEspecialCli(string codigo)
        {
            return this.obtenerRegistros("PRCESP", "IDPRCESP", 0, 10, "IDPRCESP = '" + EscapeSql(codigo) + "'");
        }

        public Resultado EliminaPrecioEspecialCli(string id)
        {
            return this.EliminarPrecioEspecialCli(id, "PRCESP", "IDPRCESP");
        }




        public Resultado descuentoCli(ICSRequest request)
        {
            // Discounts use ID as their code field, so an empty ID creates a numbered discount.
            return this.creaOActualizaEntidadMaestro(request, "DESCUENT", "ID");
        }

        public ElementosResultado getDescuentosCli(string where = "", int offset = 0)
        {
            return this.obtenerRegistros("DESCUENT", "ID", offset, 10, where);
        }

        public ElementosResultado getDescuentosCliModificados(string fecha_ultima_actualizacion_a3, string idrep_ultima_sincronizacion_a3, int offset = 0)
        {
            string fields = "DESCUENT.*, REPLOG.IDREP AS IDREP_REPLOG";
            string joins = "INNER JOIN DESCUENT ON REPLOG.IDREG2 = DESCUENT.CODART ";
            // Keeps discount rows with TIPREG 'AC' or 'AF', joined on the article held in IDREG2.
            string where = "REPLOG.MOVIMIENTO != 'BOR' and REPLOG.TABLA = 'DESCUENT' and (DESCUENT.TIPREG='AC'OR DESCUENT.TIPREG='AF') ";
            where += setWhereRepFecha(fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            ElementosResultado result = null;
            result = FindRows("REPLOG", "REPLOG.FECHA DESC", offset, 30, where, fields, joins);

            result.deletedElements = FindDeletedElements("DESCUENT", fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            return result;
        }

        public ElementosResultado getDescuentoCli(string codigo)
        {
            return this.obtenerRegistros("DESCUENT", "ID", 0, 10, "ID = '" + EscapeSql(codigo) + "'");
        }

        public Resultado EliminaDescuentoCli(string id)
        {
            return this.EliminarDescuentoCli(id, "DESCUENT", "ID");
        }



        public Resultado tipoCliente(ICSRequest request)
        {
            // Client types share the FAMILIAS master with families.
            return this.creaOActualizaEntidadTipoCliente(request, "FAMILIAS");
        }

        public ElementosResultado getTiposClientes(string where = "", int offset = 0)
        {
            where += (where == "" ? "" : " and ") + "FICHERO = 'DescCli' ";
            // As in getFamilias, the caller's where is extended, here with FICHERO = 'DescCli'.
            return this.obtenerRegistros("FAMILIAS", "ID", offset, 10, where);
        }

        public ElementosResultado getTipoCliente(string codigo)
        {
            return this.obtenerRegistros("FAMILIAS", "ID", 0, 10, "ID = '" + EscapeSql(codigo) + "'");
        }

        public Resultado bajaTipoCliente(string id)
        {
            return setElementoObsoleto(id, "FAMILIAS", "ID");
        }

        public ElementosResultado getTiposClienteModificados(string fecha_ultima_actualizacion_a3, string idrep_ultima_sincronizacion_a3, int offset = 0)
        {
            string fields = "FAMILIAS.*, REPLOG.IDREP AS IDREP_REPLOG";
            string joins = "INNER JOIN FAMILIAS ON REPLOG.IDREG2 = FAMILIAS.CODFAM ";
            // Log rows for client types carry 'DescCli' as their first key.
            string where = "REPLOG.MOVIMIENTO != 'BOR' and REPLOG.TABLA = 'FAMILIAS' AND REPLOG.IDREG1='DescCli' ";
            where += setWhereRepFecha(fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            ElementosResultado result = null;
            result = FindRows("REPLOG", "REPLOG.IDREP, FAMILIAS.CODFAM", offset, 30, where, fields, joins);

            // Deletions use the plain FindDeletedElements on FAMILIAS, also without a FICHERO
            // filter.
            result.deletedElements = FindDeletedElements("FAMILIAS", fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            return result;
        }

        public Resultado unidadMedida(ICSRequest request)
        {
            // Units of measure go through the abbreviation-based upsert.
            return this.creaOActualizaEntidadUnidadMedida(request, "__TIPOSUNIDADES", "ID", campo_descripcion: "DESCRIPCION", descripcion_entidad: "Unidad de medida");
        }

        public ElementosResultado getUnidadesMedida(string where = "", int offset = 0)
        {
            return this.obtenerRegistros("__TIPOSUNIDADES", "ID", offset, 10, where);
        }

        public ElementosResultado getUnidadMedida(string codigo)
        {
            return this.obtenerRegistros("__TIPOSUNIDADES", "ID", 0, 10, "ID = '" + EscapeSql(codigo) + "'");
        }

        public Resultado bajaUnidadMedida(string id)
        {
            return this.setElementoObsoleto(id, "__TIPOSUNIDADES", "ID");
        }

        /// <summary>
        /// Used by creaOActualizaEntidadUnidadMedida to choose between create and edit; an empty
        /// result is the JSON text "[]".
        /// </summary>
        public ElementosResultado getUnidadMedidaPorAbreviatura(string abreviatura)
        {
            return this.obtenerRegistros("__TIPOSUNIDADES", "ABREVIATURA", 0, 50, "ABREVIATURA ='" + EscapeSql(abreviatura) + "'");
        }

        public ElementosResultado getUnidadMedidaPorID(string codigo)
        {
            // Looks up by ID but orders by ABREVIATURA.
            return this.obtenerRegistros("__TIPOSUNIDADES", "ABREVIATURA", 0, 50, "ID = '" + EscapeSql(codigo) + "'");
        }

        public ElementosResultado getUnidadesMedidaModificadas(string fecha_ultima_actualizacion_a3, string idrep_ultima_sincronizacion_a3, int offset = 0)
        {
            string fields = "__TIPOSUNIDADES.*, REPLOG.IDREP AS IDREP_REPLOG";
            // The log key for units is the abbreviation, not the ID.
            string joins = "INNER JOIN __TIPOSUNIDADES ON REPLOG.IDREG1 = __TIPOSUNIDADES.ABREVIATURA ";
            string where = "REPLOG.MOVIMIENTO != 'BOR' and REPLOG.TABLA = '__TIPOSUNIDADES' ";
            where += setWhereRepFecha(fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            ElementosResultado result = null;
            result = FindRows("REPLOG", "REPLOG.IDREP, __TIPOSUNIDADES.ABREVIATURA", offset, 30, where, fields, joins);

            result.deletedElements = FindDeletedElements("__TIPOSUNIDADES", fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);
            return result;
        }

        /*
         * Buscar maestros
         */
        public ElementosResultado obtenerRegistros(string maestro, string order_by, int offset, int limit = 50, string where = "", bool usar_sistema_paginacion_optimizado = false)
        {
            // Shared entry for plain reads: FindRows with all columns and no joins. Any exception
            // is turned into ok=false.
            try
            {
                return FindRows(maestro, order_by, offset, limit, where, usar_sistema_paginacion_optimizado: usar_sistema_paginacion_optimizado);
            }
            catch (Exception ex)
            {
                return new ElementosResultado()
                {
                    error_message = ex.Message.ToUtf8(),
                    ok = false
                };
            }
        }

        /// <summary>
        /// Lets the caller choose the columns. Unlike obtenerRegistros it has no catch of its own
        /// and relies on FindRows' handling.
        /// </summary>
        public ElementosResultado obtenerClienteProveedor(string maestro, string campos, string order_by, int offset, int limit = 1, string where = "", bool usar_sistema_paginacion_optimizado = false)
        {
            return FindRows(maestro, order_by, offset, limit, where, fields: campos, usar_sistema_paginacion_optimizado: usar_sistema_paginacion_optimizado);
        }

        /// <summary>
        /// Same shape as obtenerRegistros, used for the system POSTAL table.
        /// </summary>
        public ElementosResultado obtenerMunicipios(string maestro, string order_by, int offset, int limit = 50, string where = "")
        {
            try
            {
                return FindRows(maestro, order_by, offset, limit, where);
            }
            catch (Exception ex)
            {
                return new ElementosResultado()
                {
                    error_message = ex.Message.ToUtf8(),
                    ok = false
                };
            }
        }

        public ElementosResultado obtenerCodigosEAN(string maestro, string order_by, int offset, int limit = 50, string where = "")
        {
            // A fixed column list so CODART comes back trimmed on both the list and single-code
            // reads.
            String fields = "AUTOMATICO, CODALT, RTRIM(LTRIM(CODART)) AS CODART, CODFAMTALLAH, CODFAMTALLAV, CODTALLAH, CODTALLAV, EXPORTADOBALANZA";
            return FindRows(maestro, order_by, offset, limit, where, fields);
        }

        /// <summary>
        /// Returns, from REPLOG, the latest change date per table and user. With a table name, only
        /// that table is read, and each row carries only last_modified_date.
        /// </summary>
        public ElementosResultado obtenerFechaModificacion(String maestro = "")
        {
            a3ERPActiveXNET.Maestro entidad = new a3ERPActiveXNET.Maestro();

            try
            {
                entidad.Iniciar(maestro);
                // The master is opened only so OmitirMensajes and the cleanup in catch and finally
                // apply. The query itself runs through cn.
                entidad.OmitirMensajes = request_header.omitir_mensajes_bridge;
                List<Dictionary<string, string>> results = new List<Dictionary<string, string>>();
                string where = " where 1=1 ";
                string extraColumns = " ";
                if (maestro != "")
                {
                    where += " and tabla ='" + EscapeSql(maestro) + "'";
                }
                else
                {
                    extraColumns = ", TABLA, USUARIO ";
                }
                // Rows are grouped by tabla and usuario in both cases. For example, with
                // 'Clientes' changed by two users, two rows come back, each with only
                // last_modified_date.
                string consulta = "select  MAX(fecha) as last_modified_date " + extraColumns + "  FROM REPLOG " + where + " group by tabla, usuario";
                DataTable directivas = cn.Buscar(consulta);
                foreach (DataRow dr in directivas.Rows)
                {
                    Dictionary<string, string> fila = new Dictionary<string, string>();
                    foreach (DataColumn col in directivas.Columns)
                    {
                        fila[col.ColumnName] = dr[col.ColumnName].ToString();
                    }
                    results.Add(fila);
                }

                return new ElementosResultado()
                {
                    returnValue = JsonConvert.SerializeObject(results),
                    moreResults = false,
                    ok = true
                };
            }
            catch (Exception ex)
            {
                // The error text carries the stack trace, and any Cancelar failure is appended
                // after it.
                string err_msg = ex.Message + "<br>" + ex.StackTrace;
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    try
                    {
                        entidad.Cancelar();
                    }
                    catch (Exception cancelEx)
                    {
                        err_msg += "<br>Error al cancelar el maestro: " + cancelEx.Message;
                    }
                }

                return new ElementosResultado()
                {
                    error_message = err_msg.ToUtf8(),
                    ok = false
                };
            }
            finally
            {
                if (entidad.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    entidad.Acabar();
                }
            }
        }

        /// <summary>
        /// Runs one paged SELECT through cn and returns the page as JSON rows. offset counts pages,
        /// not rows, and one extra row is fetched so moreResults can be set.
        /// </summary>
        private ElementosResultado FindRows
        (
                string tabla,
                String order_by,
                int offset = 0,
                int limit = 50,
                String where = "",
                String fields = "*",
                String joins = "",
                bool usar_sistema_paginacion_optimizado = false
        )
        {

            try
            {
                bool moreResults = false;

                List<Dictionary<string, string>> results = new List<Dictionary<string, string>>();
                //Generate query limiting to max records count
                if (order_by == "")
                {
                    // order_by is required because both paging modes depend on an ordered result.
                    throw new Exception("No se ha indicado el order_by");
                }
                String query = "";
                if (!usar_sistema_paginacion_optimizado)
                {
                    
                    // TOP mode fetches everything up to the end of the page, plus one row. For
                    // example, offset 2 and limit 10 give TOP 31; the loop below skips 20 rows,
                    // keeps 10 and uses row 31 only to flag moreResults.
                    query = "select top " + ((offset + 1) * limit + 1) + " " + fields + " from " + tabla;
                    if (joins != "")
                    {
                        query = query + " " + joins + " ";
                    }
                    if (where != "")
                    {
                        query = query + " where  " + where;
                    }
                    query = query + " ORDER BY " + order_by + " ";
                }
                else
                {
                    //paginación con ROW_NUMBER()
                    query = "with elementos_paginados as (" 
                        + "SELECT " + fields + ", ROW_NUMBER() OVER(ORDER BY " + order_by + ") AS row_number "
                        + " FROM " + tabla + " ";
                    if (joins != "")
                    {
                        query = query + " " + joins + " ";
                    }
                    if (where != "")
                    {
                        query = query + " where  " + where;
                    }
                    // The outer select keeps only row numbers offset*limit+1 through
                    // (offset+1)*limit+1; offset 2 and limit 10 give rows 21 to 31. With fields
                    // "*", the row_number column itself is also part of each result row.
                    query = query + ")  select " + fields + " from elementos_paginados "
                        + " WHERE row_number BETWEEN (" + offset + " * " + limit + " + 1) and ( "+(offset+1)+" * "+limit+" + 1)"                        
                        + " ORDER BY row_number";
                }


                // currentOffset counts skipped rows in TOP mode. accept starts false, so skipped
                // rows are never added.
                int currentOffset = 0;
                bool accept = false;
                DataTable directivas = cn.Buscar(query);
                foreach (DataRow dr in directivas.Rows)
                {
                    //Verify if there are more results
                    if (usar_sistema_paginacion_optimizado)
                    {
                        // In ROW_NUMBER mode the database has already left out earlier pages, so
                        // rows are accepted until limit rows are held.
                        accept = true;
                        // A row that arrives when limit rows are already held is the extra one; it
                        // only sets moreResults.
                        if (results.Count() == limit)
                        {
                            moreResults = true;
                            accept = false;
                        }
                        else
                        {
                            accept = true;
                        }
                    }
                    else
                    {
                        // Skips the first offset*limit rows of the TOP result before anything is
                        // kept.
                        if (currentOffset < offset * limit)
                        {
                            currentOffset++;
                        }
                        else
                        {
                            if (results.Count() == limit)
                            {
                                moreResults = true;
                                accept = false;
                            }
                            else
                            {
                                accept = true;
                            }
                        }
                    }

                    //Append each row reader on the results list
                    if (accept == true)
                    {
                        Dictionary<string, string> fila = new Dictionary<string, string>();
                        foreach (DataColumn col in directivas.Columns)
                        {
                            // Every value is converted to text, and DBNull becomes an empty
                            // string, so a null column and an empty column look the same to the
                            // caller.
                            fila[col.ColumnName] = dr[col.ColumnName].ToString();
                        }
                        results.Add(fila);
                    }
                }

                // An empty page is serialised as "[]", which creaOActualizaEntidadUnidadMedida
                // tests for.
                ElementosResultado result = new ElementosResultado()
                {
                    returnValue = JsonConvert.SerializeObject(results),
                    moreResults = moreResults,
                    ok = true
                };

                return result;
            }
            catch (Exception ex)
            {
                // On failure returnValue stays null, and the message carries the stack trace.
                return new ElementosResultado()
                {
                    error_message = (ex.Message + " " + ex.StackTrace).ToUtf8(),
                    ok = false
                };
            }
        }

        /// <summary>
        /// Collects up to 999 REPLOG deletion rows ('BOR') for the table since the last sync and
        /// returns their nine key columns as a JSON array. It returns null if the query fails. No
        /// further page is requested.
        /// </summary>
        private String FindDeletedElements(String tabla, string fecha_ultima_actualizacion_a3, string idrep_ultima_sincronizacion_a3 = "")
        {
            // The table name goes into the literal as it is, without EscapeSql; callers pass fixed
            // names.
            string where_replog = "REPLOG.MOVIMIENTO = 'BOR' and REPLOG.TABLA = '" + tabla + "' ";
            where_replog += setWhereRepFecha(fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);

            ElementosResultado retorno = null;
            retorno = FindRows("REPLOG", "IDREP, IDREG1", 0, 999,
                    where: where_replog,
                    fields: "IDREG1, IDREG2, IDREG3, IDREG4, IDREG5, IDREG6, IDREG7, IDREG8, IDREG9");
            return retorno.returnValue;
        }

        /// <summary>
        /// Chooses the sync watermark. With an empty idrep, the log is filtered from the date on,
        /// parsed with SQL Server style 121 (yyyy-mm-dd hh:mi:ss.mmm). Otherwise it is filtered by
        /// log id: "1500" gives " and REPLOG.IDREP &gt; '1500'". The text starts with " and ", so
        /// it must follow a where that already has a condition.
        /// </summary>
        private static string setWhereRepFecha(string fecha_ultima_actualizacion_a3, string idrep_ultima_sincronizacion_a3)
        {
            string where = "";
            if (idrep_ultima_sincronizacion_a3 == "")
            {
                where += " and  REPLOG.FECHA >= CONVERT(datetime, '" + EscapeSql(fecha_ultima_actualizacion_a3) + "', 121)";
            }
            else
            {
                where += " and REPLOG.IDREP > '" + EscapeSql(idrep_ultima_sincronizacion_a3) + "'";
            }

            return where;
        }

        /// <summary>
        /// Same as FindDeletedElements, but ordered by IDREG1 alone.
        /// </summary>
        private String FindDeletedFamiliesElements(String tabla, string fecha_ultima_actualizacion_a3, string idrep_ultima_sincronizacion_a3 = "")
        {
            string where_replog = "REPLOG.MOVIMIENTO = 'BOR' and REPLOG.TABLA = '" + tabla + "' ";
            where_replog += setWhereRepFecha(fecha_ultima_actualizacion_a3, idrep_ultima_sincronizacion_a3);

            ElementosResultado retorno = null;
            retorno = FindRows("REPLOG", "IDREG1", 0, 999,
                    where: where_replog,
                    fields: "IDREG1, IDREG2, IDREG3, IDREG4, IDREG5, IDREG6, IDREG7, IDREG8, IDREG9");
            return retorno.returnValue;
        }

        /// <summary>
        /// Copies every request key except ID onto the unit master and returns true.
        /// </summary>
        private bool AsignaDatosUM(string campo_codigo, a3ERPActiveXNET.Maestro entidad, Hashtable data)
        {
            // Asignamos al maestro todos los campos (definidos en data), salvo el ID
            foreach (string key in data.Keys)
            {
                if (key.Equals("ID"))
                {
                    continue;
                }
                entidad[key] = getValue<String>(data, key, "", true);
            }
            return true;
        }

        private static A3ERPSingleton _instance = null;
        /// <summary>
        /// Created on first read. The setter can replace the shared instance, and setting null
        /// makes the next read build a new one.
        /// </summary>
        public static A3ERPSingleton Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new A3ERPSingleton();
                }
                return _instance;
            }
            set
            {
                _instance = value;
            }
        }

        /// <summary>
        /// A3ERP version text. It is filled once per process by the first link start that reaches
        /// the version query, then reused by the checkEnlace of every instance.
        /// </summary>
        private static string version_a3 = "";

        /// <summary>
        /// Starts the link and cn for a company, or for the one A3ERP selects when empresa is
        /// empty. On any failure it ends and drops both and returns ok=false instead of throwing.
        /// </summary>
        public Resultado inicializaA3ERP(string empresa = "")
        {

            ICSSingleton.Instance.Log("A3ERP: inicializaA3ERP");
            try
            {
                // With a link already present the whole block is skipped, so the call reports
                // success without looking at that link; checkEnlace stops the link first for that
                // reason.
                if (enlace == null)
                {
                    ICSSingleton.Instance.Log("Creando enlace con A3ERP");

                    enlace = new a3ERPActiveXNET.Enlace();
                    enlace.RaiseOnException = true;
                    enlace.VerBarraDeProgreso = false;

                    // Logs in and opens cn. It must run before the version query, which goes
                    // through cn.
                    this.inicializaConexionConEmpresa(empresa);


                    //sacar version de a3erp
                    if (version_a3 == "")
                    {


                        string fields = "VERSION, REVISION, PARCHE";
                        string where = "LIBRERIA = 'A3ERP'";

                        ElementosResultado retorno = null;
                        // Reads VERSION, REVISION and PARCHE of the A3ERP library row from the
                        // system database; the first row by IDENTIFICADOR is used.
                        retorno = FindRows("[A3ERP$SISTEMA].[dbo].[VERSION]", "IDENTIFICADOR", 0, 30, where, fields);
                        List<A3Version> versions = JsonConvert.DeserializeObject<List<A3Version>>(retorno.returnValue);
                        // Joins the three parts with dots; for example, 11, 2 and 0 give "11.2.0",
                        // which checkEnlace compares with the header's minimum.
                        version_a3 = versions[0].Version + "." + versions[0].Revision + "." + versions[0].Parche;


                    }

                }
            }
            catch (Exception ex)
            {
                if (enlace != null)
                {
                    // Acabar is called only on a link that reached estACTIVO or a later state.
                    if (enlace.Estado >= a3ERPActiveXNET.EstadoEnlace.estACTIVO)
                    {

                        try
                        {
                            enlace.Acabar();
                        }
                        catch (Exception enlaceAcabarException)
                        {
                            ICSSingleton.Instance.Log("Error al acabar el enlace con A3ERP: " + enlaceAcabarException.Message);
                        }
                    }
                    // The link is dropped in every failure case, so the next start builds a new
                    // one.
                    ponEnlaceANullYLiberaMemoria();
                }
                if (cn != null)
                {
                    cn = null;
                }
                ICSSingleton.Instance.Log("Error al inicializar la conexión con A3ERP: " + ex.Message);
                return new Resultado()
                {
                    error_message = ex.Message.ToUtf8(),
                    ok = false
                };
            }


            ICSSingleton.Instance.Log("A3ERP: inicializaA3ERP OK");
            return new Resultado()
            {
                error_message = "Conexión con A3ERP OK".ToUtf8(),
                ok = true
            };
        }

        /// <summary>
        /// Drops the link and forces two collections around WaitForPendingFinalizers, so
        /// unreachable objects, including the dropped link, are finalized before another link is
        /// created.
        /// </summary>
        private void ponEnlaceANullYLiberaMemoria()
        {
            enlace = null;
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }

        /// <summary>
        /// Logs in with the configured A3ERP user, opens the requested company (or lets A3ERP
        /// choose when none is given), and opens cn on that company's database. It expects enlace
        /// to exist already, and on failure it drops enlace and cn before rethrowing.
        /// </summary>
        private void inicializaConexionConEmpresa(string empresa)
        {

            try
            {
                string user = ICSSingleton.Instance.Parametros.UserA3ERP;
                // Only an empty user name is refused here; the password is passed on as
                // configured.
                if (user == "")
                {
                    throw new Exception("No se ha configurado el usuario");
                }
                string password = ICSSingleton.Instance.Parametros.PasswordA3ERP;

                ICSSingleton.Instance.Log("Realizando login en A3ERP con el usuario " + user);
                if (!enlace.LoginUsuario(user, password))
                {//cuidado poner string vacío en password cuando está en blanco, no es lo mismo null que vacío
                    throw new Exception("Login de usuario no correcto");
                }

                if (empresa == "")
                {
                    try
                    {
                        // SelecEmpresaActiva is tried first, and SelecEmpresa is the fallback when
                        // it throws.
                        enlace.SelecEmpresaActiva();
                    }
                    catch (Exception eeEx)
                    {
                        ICSSingleton.Instance.Log("Error al iniciar conexión con la empresa. Error: " + eeEx.Message);
                        enlace.SelecEmpresa();
                    }
                }
                else
                {
                    ICSSingleton.Instance.Log("Iniciando conexión en la empresa " + empresa);
                    enlace.Iniciar(empresa);
                }
                // Logs the company the link actually ended on, which may differ from the one
                // requested when none was given.
                ICSSingleton.Instance.Log("Empresa conectada a:" + enlace.EmpresaActiva);


                //conectar la base de datos de trabajo
                ICSSingleton.Instance.Log("Estableciendo enlace con la base de datos");
                if (cn != null)
                {
                    cn = null;
                }
                cn = new Conexion();
                // The connection is built from the link's Conexion and Usuario together with the
                // configured password, with an empty string as the last argument.
                cn.AbrirConexion(cn.GenerarConexion(enlace.Conexion, enlace.Usuario, ICSSingleton.Instance.Parametros.PasswordA3ERP, ""));
                ICSSingleton.Instance.Log("Enlace con la base de datos establecido correctamente");
            }
            catch (Exception internalEx)
            {
                ICSSingleton.Instance.Log("ERROR AL INICIAR CONEXIÓN CON LA EMPRESA " + empresa + ": " + internalEx.Message);
                // Same cleanup as inicializaA3ERP's catch, so a caller that catches this exception
                // finds enlace and cn already null.
                if (enlace.Estado >= a3ERPActiveXNET.EstadoEnlace.estACTIVO)
                {
                    try
                    {
                        enlace.Acabar();
                    }
                    catch (Exception enlaceAcabarException)
                    {
                        ICSSingleton.Instance.Log("Error al acabar el enlace con A3ERP: " + enlaceAcabarException.Message);
                    }
                }
                ponEnlaceANullYLiberaMemoria();
                if (cn != null)
                {
                    cn = null;
                }
                throw internalEx;
            }
        }



        /// <summary>
        /// Ends the link if it is active, drops it, then closes and drops cn. With no link it
        /// changes nothing and still reports success.
        /// </summary>
        public Resultado stopA3ERP()
        {

            ICSSingleton.Instance.Log("A3ERP: stopA3ERP");
            //Parar el enlace si existe
            if (this.enlace != null)
            {
                try
                {
                    // Acabar runs only for an active link, but the link is dropped in any state.
                    if (enlace.Estado >= a3ERPActiveXNET.EstadoEnlace.estACTIVO)
                    {
                        enlace.Acabar();
                    }
                    this.ponEnlaceANullYLiberaMemoria();
                    if (cn != null)
                    {
                        cn.CerrarConexion();
                        cn = null;
                    }
                    ICSSingleton.Instance.Log("Conexión con A3ERP detenida con éxito");
                }
                catch (Exception ex)
                {
                    ICSSingleton.Instance.Log("Error al detener la conexión con A3ERP: " + ex.Message);
                    return new Resultado()
                    {
                        error_message = ex.Message.ToUtf8(),
                        ok = false
                    };
                }
            }

            return new Resultado()
            {
                error_message = "Conexión con A3ERP detenida correctamente".ToUtf8(),
                ok = true
            };
        }


        /// <summary>
        /// Starts the link on the default company and returns its status text prefixed with
        /// "Resultado: ". If a link already exists, inicializaA3ERP does nothing, and the text is
        /// its success message.
        /// </summary>
        public string TestA3ERP()
        {
            try
            {
                Resultado resultado_inicialización = this.inicializaA3ERP();
                string a3erp_conexion = resultado_inicialización.error_message;
                if (a3erp_conexion == "")
                {
                    a3erp_conexion = "Conexión con A3ERP correcta";
                }

                return "Resultado: " + a3erp_conexion;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Makes sure an account exists before a journal entry uses it. It removes trailing zeros
        /// until an existing account is found, then creates the requested account with that
        /// account's description. Example: 57200000 is missing, 5720000 is missing and 572000
        /// exists, so 57200000 is created with the description of 572000.
        /// </summary>
        private void creaCuentaSiNoExiste(String cuenta)
        {
            // Creamos la cuenta en A3ERP si no existe, tomando la descripción de la cuenta de nivel superior
            a3ERPActiveXNET.Maestro cuentas = new a3ERPActiveXNET.Maestro();
            cuentas.Iniciar("Cuentas");
            try
            {
                cuentas.OmitirMensajes = request_header.omitir_mensajes_bridge;
                string cuenta_a_buscar = cuenta;
                bool cuenta_encontrada = false;
                
                //El bucle recorre las cuentas de niveles superiores del mismo nombre, hasta encontrar una que exista
                do
                {
                    cuenta_encontrada = cuentas.Buscar(cuenta_a_buscar);
                    if (!cuenta_encontrada)
                    {
                        // Only a trailing '0' may be removed. A missing account whose last digit
                        // is not zero cannot be derived, so it throws.
                        if (cuenta_a_buscar.Substring(cuenta_a_buscar.Length - 1) == "0")
                        {
                            cuenta_a_buscar = cuenta_a_buscar.Substring(0, cuenta_a_buscar.Length - 1);
                        }
                        else
                        {
                            throw new Exception("La cuenta " + cuenta + " no existe y no se ha encontrado una cuenta de nivel inferior para crearla automáticamente");
                        }
                    }
                } while (!cuenta_encontrada);
                if (cuenta_encontrada)
                {
                    // An account that already existed is left untouched.
                    if (cuenta != cuenta_a_buscar)
                    {
                        //Crea la cuenta en el maestro
                        a3ERPActiveXNET.Maestro cuenta_nueva = new a3ERPActiveXNET.Maestro();
                        // A second master is used for the new account, so the first master stays
                        // on the found account and its DESCCUE can still be read.
                        cuenta_nueva.Iniciar("Cuentas");
                        try
                        {
                            cuenta_nueva.OmitirMensajes = request_header.omitir_mensajes_bridge;

                            cuenta_nueva.Nuevo();
                            cuenta_nueva["CUENTA"] = cuenta;
                            cuenta_nueva["DESCCUE"] = cuentas["DESCCUE"];
                            cuenta_nueva.Guarda(false);
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                        finally
                        {
                            cuenta_nueva.Acabar();
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (cuentas.Estado != a3ERPActiveXNET.EstadoEntidad.estSINESTADO)
                {
                    cuentas.Acabar();
                }

                cuentas = null;
            }
        }

        /// <summary>
        /// Balances a saved invoice against its payments. If the payments' IMPORTE total differs
        /// from the line total by no more than the tolerance, one adjustment line for the
        /// difference is added. A larger gap throws.
        /// </summary>
        private void addDescuadreFactura(decimal total_lineas_factura,
                                         decimal tolerancia_descuadre, string id_articulo_descuadre_venta, string iva_descuadre,
                                         a3ERPActiveXNET.Factura factura, decimal idFactura, List<Hashtable> cobros, bool esDeCompra)
        {
            decimal total_importe_cobros = 0;
            foreach (Hashtable cobro in cobros)
            {
                // Each payment must carry IMPORTE as a string; AccesoDatos.ToDecimal is given 0.0
                // as its default.
                Decimal importe = AccesoDatos.ToDecimal(this.getValue<String>(cobro, "IMPORTE", "", true), 0.0M);
                total_importe_cobros += importe;
            }
            // Si se diferencian en menos de la tolerancia, ajustar en una línea de descuadre y contabilizar
            if (total_importe_cobros != total_lineas_factura)
            {
                // The difference is positive when payments exceed the lines. Example with a
                // tolerance of 0.05: payments of 100.00 against lines of 99.98 give 0.02, which
                // becomes a line priced 0,02. Payments of 99.90 against 100.00 give -0.10, which
                // throws.
                Decimal descuadre = total_importe_cobros - total_lineas_factura;
                if (Math.Abs(descuadre) > tolerancia_descuadre)
                {
                    throw new Exception("Hay un descuadre de mas de " + tolerancia_descuadre + " entre las lineas de la factura y de los cobros (" + Math.Abs(descuadre) + ")");
                }
                else
                {
                    // The price is written with a comma as decimal separator. decimal.ToString
                    // follows the current culture, and Replace only changes a dot.
                    string str_descuadre = descuadre.ToString().Replace('.', ',');

                    // The adjustment article is required only when an adjustment line is actually
                    // needed.
                    if (id_articulo_descuadre_venta == "")
                    {
                        throw new Exception("El código del artículo de descuadre para la factura de venta no está definido y es necesario.");
                    }
                    // Reopens the invoice just saved, by its id, so the line can be appended and
                    // saved again with Anade.
                    factura.Modifica(idFactura, esDeCompra);

                    factura.NuevaLinea();
                    factura.set_AsStringLin("CODART", id_articulo_descuadre_venta);
                    factura.set_AsStringLin("PrcMonedaMasIVA", str_descuadre);
                    // One unit at the full difference, with no discounts and the given IVA type,
                    // so the line total equals the difference.
                    factura.set_AsStringLin("UNIDADES", "1,00");
                    factura.set_AsStringLin("TIPIVA", iva_descuadre);
                    factura.set_AsStringLin("DESCLIN", "Ajuste descuadre");
                    factura.set_AsStringLin("DESC1", "0");
                    factura.set_AsStringLin("DESC2", "0");
                    factura.set_AsStringLin("DESC3", "0");
                    factura.set_AsStringLin("DESC4", "0");
                    factura.AnadirLinea();
                    factura.Anade();
                }
            }
        }

        /// <summary>
        /// A list of the data, such as the lines of a document, each as a Hashtable.
        /// </summary>
        private List<Hashtable> getLista(Hashtable data, String clave)
        {
            // The value's ToString() must give JSON array text, e.g. [{"CODART":"1"}]. The key is
            // required.
            return JsonConvert.DeserializeObject<List<Hashtable>>(getValue<Object>(data, clave, null, true).ToString());
        }

        /// <summary>
        /// Creates a sales or purchase invoice from the request: header fields, then lines, then
        /// the payment balance adjustment. It returns the invoice id.
        /// </summary>
        public Resultado creaFactura(ICSRequest request)
        {
            bool in_edit = false;
            decimal id_factura = 0;
            bool esDeCompra = false;
            a3ERPActiveXNET.Factura factura = new a3ERPActiveXNET.Factura();
            try
            {
                Hashtable data = request.getData();
                if (!data.ContainsKey("EsDeCompra"))
                {
                    throw new Exception("No se ha recibido el parámetro EsDeCompra");
                }
                // EsDeCompra decides between purchase and sale, and picks CODPRO or CODCLI as the
                // third party passed to Nuevo.
                esDeCompra = AccesoDatos.ToBoolean(data["EsDeCompra"], false);
                List<Hashtable> lineas = getLista(data, "lineas");
                // cobros is required even when there is nothing to balance; an empty JSON array
                // gives a zero payment total.
                List<Hashtable> cobros = getLista(data, "cobros");
                decimal tolerancia_descuadre = AccesoDatos.ToNumber(getValue<String>(data, "tolerancia_descuadre", "", true));
                string id_articulo_descuadre_venta = getValue<String>(data, "id_articulo_descuadre_venta", "", true);
                string iva_descuadre = getValue<String>(data, "iva_descuadre", "", true);

                factura.Iniciar();
                // in_edit records that Iniciar succeeded, so the catch only cancels a document
                // that was actually started.
                in_edit = true;
                factura.OmitirMensajes = request_header.omitir_mensajes_bridge;
                factura.Nuevo(getValue<String>(data, "FECHA", "", true), getValue<String>(data, esDeCompra ? "CODPRO" : "CODCLI", "", true), esDeCompra);
                // These keys drive the bridge and are not invoice fields. Every other request key,
                // including FECHA and the third party, is written to the header.
                string[] no_cabecera = { "EsDeCompra", "lineas", "cobros", "tolerancia_descuadre", "id_articulo_descuadre_venta", "iva_descuadre" };
                foreach (string key in data.Keys)
                {
                    if (!no_cabecera.Contains(key))
                    {
                        factura.set_AsStringCab(key, getValue<String>(data, key, "", true));
                    }
                }

                decimal total_lineas_factura = 0;
                foreach (Hashtable linea in lineas)
                {
                    factura.NuevaLinea();
                    foreach (string key in linea.Keys)
                    {
                        factura.set_AsStringLin(key, getValue<String>(linea, key, "", true));
                    }
                    factura.AnadirLinea();
                    // The line total used for balancing is UNIDADES times PrcMonedaMasIVA for each
                    // line; for example, 2 units at 10,50 add 21. A line without either key
                    // throws.
                    total_lineas_factura += getValue<String>(linea, "UNIDADES", "", true).ToNumber() * getValue<String>(linea, "PrcMonedaMasIVA", "", true).ToNumber();
                }
                // Anade saves the invoice and returns its id. The id is stored in id_factura
                // before the balance check, so a failure there can still find it.
                id_factura = factura.Anade();
                addDescuadreFactura(total_lineas_factura, tolerancia_descuadre, id_articulo_descuadre_venta, iva_descuadre, factura, id_factura, cobros, esDeCompra);
                factura.Acabar();
                in_edit = false;

                return new Resultado
                {
                    returnValue = id_factura.ToString(),
                    ok = true
                };
            }
            catch (Exception ex)
            {
                // The stack trace goes to stack_trace, while error_message keeps the message and
                // any cancel error.
                string message = ex.Message;
                if (in_edit)
                {
                    try
                    {
                        factura.Cancela();
                        // A refused invoice is not left saved
                        if (id_factura != 0)
                        {
                            factura.Borra(id_factura, esDeCompra);
                        }
                        factura.Acabar();
                    }
                    catch (Exception cancelEx)
                    {
                        message += "<br>Error al cancelar la factura: " + cancelEx.Message;
                    }
                }

                return new Resultado()
                {
                    error_message = message.ToUtf8(),
                    stack_trace = ex.StackTrace.ToUtf8(),
                    ok = false
                };
            }
        }

        /// <summary>
        /// Creates a delivery note the way creaFactura creates an invoice, but without payments or
        /// balancing. Every key except EsDeCompra and lineas goes to the header.
        /// </summary>
        public Resultado creaAlbaran(ICSRequest request)
        {
            bool in_edit = false;
            a3ERPActiveXNET.Albaran albaran = new a3ERPActiveXNET.Albaran();
            try
            {
                Hashtable data = request.getData();
                if (!data.ContainsKey("EsDeCompra"))
                {
                    throw new Exception("No se ha recibido el parámetro EsDeCompra");
                }
                bool esDeCompra = AccesoDatos.ToBoolean(data["EsDeCompra"], false);
                List<Hashtable> lineas = getLista(data, "lineas");

                albaran.Iniciar();
                in_edit = true;
                albaran.OmitirMensajes = request_header.omitir_mensajes_bridge;
                // FECHA and the third party (CODPRO or CODCLI, chosen by EsDeCompra) are required
                // by Nuevo and are also written again by the header loop.
                albaran.Nuevo(getValue<String>(data, "FECHA", "", true), getValue<String>(data, esDeCompra ? "CODPRO" : "CODCLI", "", true), esDeCompra);
                foreach (string key in data.Keys)
                {
                    if (key != "EsDeCompra" && key != "lineas")
                    {
                        albaran.set_AsStringCab(key, getValue<String>(data, key, "", true));
                    }
                }
                foreach (Hashtable linea in lineas)
                {
                    albaran.NuevaLinea();
                    foreach (string key in linea.Keys)
                    {
                        albaran.set_AsStringLin(key, getValue<String>(linea, key, "", true));
                    }
                    albaran.AnadirLinea();
                }
                decimal id_albaran = albaran.Anade();
                albaran.Acabar();
                in_edit = false;

                return new Resultado
                {
                    returnValue = id_albaran.ToString(),
                    ok = true
                };
            }
            catch (Exception ex)
            {
                // Any Cancelar failure is appended after a <br>; the stack trace goes to
                // stack_trace.
                string message = ex.Message;
                if (in_edit)
                {
                    try
                    {
                        albaran.Cancela();
                        albaran.Acabar();
                    }
                    catch (Exception cancelEx)
                    {
                        message += "<br>Error al cancelar el albarán: " + cancelEx.Message;
                    }
                }

                return new Resultado()
                {
                    error_message = message.ToUtf8(),
                    stack_trace = ex.StackTrace.ToUtf8(),
                    ok = false
                };
            }
        }

        /// <summary>
        /// Creates a journal entry from its apuntes, after making sure every apunte's CUENTA
        /// exists.
        /// </summary>
        public Resultado creaAsiento(ICSRequest request)
        {
            bool in_edit = false;
            a3ERPActiveXNET.Asiento asiento = new a3ERPActiveXNET.Asiento();
            try
            {
                Hashtable data = request.getData();
                List<Hashtable> apuntes = getLista(data, "apuntes");
                // Accounts are created before the entry is started. If the entry then fails,
                // accounts already created remain.
                foreach (Hashtable apunte in apuntes)
                {
                    creaCuentaSiNoExiste(getValue<String>(apunte, "CUENTA", "", true));
                }

                asiento.Iniciar();
                in_edit = true;
                asiento.OmitirMensajes = request_header.omitir_mensajes_bridge;
                // Only FECHA is passed to Nuevo; no other request key is written to the entry
                // header.
                asiento.Nuevo(getValue<String>(data, "FECHA", "", true));
                foreach (Hashtable apunte in apuntes)
                {
                    asiento.NuevaLinea();
                    foreach (string key in apunte.Keys)
                    {
                        // Each apunte's keys become line fields, CUENTA included.
                        asiento.set_AsStringLin(key, getValue<String>(apunte, key, "", true));
                    }
                    asiento.AnadirLinea();
                }
                decimal id_asiento = asiento.Anade();
                asiento.Acabar();
                in_edit = false;

                return new Resultado
                {
                    returnValue = id_asiento.ToString(),
                    ok = true
                };
            }
            catch (Exception ex)
            {
                string message = ex.Message;
                if (in_edit)
                {
                    try
                    {
                        asiento.Cancela();
                        asiento.Acabar();
                    }
                    catch (Exception cancelEx)
                    {
                        message += "<br>Error al cancelar el asiento: " + cancelEx.Message;
                    }
                }

                return new Resultado()
                {
                    error_message = message.ToUtf8(),
                    stack_trace = ex.StackTrace.ToUtf8(),
                    ok = false
                };
            }
        }

        /// <summary>
        /// Deletes an invoice by id; EsDeCompra from the request says which kind. The id text goes
        /// through AccesoDatos.ToDecimal with 0 as its default.
        /// </summary>
        public Resultado eliminaFactura(string id, ICSRequest request)
        {
            bool in_edit = false;
            a3ERPActiveXNET.Factura factura = new a3ERPActiveXNET.Factura();
            try
            {
                Hashtable data = request.getData();
                if (!data.ContainsKey("EsDeCompra"))
                {
                    throw new Exception("No se ha recibido el parámetro EsDeCompra");
                }

                ICSSingleton.Instance.Log("eliminaFactura(" + id + ")");
                factura.Iniciar();
                in_edit = true;
                factura.OmitirMensajes = request_header.omitir_mensajes_bridge;
                // Logs the raw EsDeCompra value before it is converted.
                ICSSingleton.Instance.Log("factura.Borra(" + id + ", " + data["EsDeCompra"].ToString() + ")");
                decimal id_factura = AccesoDatos.ToDecimal(id, 0.0M);
                bool esDeCompra = AccesoDatos.ToBoolean(data["EsDeCompra"], false);
                factura.Borra(id_factura, esDeCompra);
                ICSSingleton.Instance.Log("factura.Acabar()");
                factura.Acabar();
                in_edit = false;

                return new Resultado
                {
                    ok = true,
                };
            }
            catch (Exception ex)
            {
                string message = ex.Message;
                if (in_edit)
                {
                    try
                    {
                        factura.Cancela();
                        factura.Acabar();
                    }
                    catch (Exception cancelEx)
                    {
                        message += "<br>Error al cancelar la factura: " + cancelEx.Message;
                    }
                }


                return new Resultado()
                {
                    error_message = message.ToUtf8(),
                    stack_trace = ex.StackTrace.ToUtf8(),
                    ok = false
                };
            }
        }

        /// <summary>
        /// Deletes a delivery note by id, like eliminaFactura but without setting OmitirMensajes,
        /// so it does not read request_header. The error text includes the stack trace.
        /// </summary>
        public Resultado eliminaAlbaran(string id, ICSRequest request)
        {
            bool in_edit = false;
            a3ERPActiveXNET.Albaran albaran = new a3ERPActiveXNET.Albaran();
            try
            {
                Hashtable data = request.getData();
                if (!data.ContainsKey("EsDeCompra"))
                {
                    throw new Exception("No se ha recibido el parámetro EsDeCompra");
                }

                albaran.Iniciar();
                in_edit = true;
                // EsDeCompra goes through AccesoDatos.ToBoolean with false as its default.
                albaran.Borra(AccesoDatos.ToDecimal(id, 0.0M), AccesoDatos.ToBoolean(data["EsDeCompra"], false));
                albaran.Acabar();
                in_edit = false;

                return new Resultado
                {
                    ok = true,
                };
            }
            catch (Exception ex)
            {
                string message = ex.Message + "<br>" + ex.StackTrace;
                if (in_edit)
                {
                    try
                    {
                        albaran.Cancela();
                        albaran.Acabar();
                        in_edit = false;
                    }
                    catch (Exception cancelEx)
                    {
                        message += "<br>Error al cancelar el albarán: " + cancelEx.Message;
                    }
                }


                return new Resultado()
                {
                    error_message = message.ToUtf8(),
                    ok = false
                };
            }
        }
    }
}
