/*
 * Exposes an HTTP interface under the A3ERP base path that hands each request to a method of the
 * shared A3ERPSingleton instance and returns the result, mostly serialized as JSON. A Before hook
 * runs ahead of every route. It wraps the Nancy request in an ICSRequest kept in the _request
 * field, logs the method and the URL without its query string, and calls checkEnlace with the
 * request header. If any of those steps throws, the hook answers with a JSON Resultado holding ok
 * false and the exception message, and the route does not run. The handlers then read _request:
 * create and post routes pass it whole, while listing routes pull where, offset and sync values
 * from its query string. The /test route is the one handler that runs its work on a background
 * task and polls it against a thirty-second limit.
 */
using Nancy;
using Nancy.Extensions;
using System;
using System.Threading.Tasks;

namespace A3Bridge.Services.A3ERP
{
    /// <summary>
    /// Nancy finds NancyModule subclasses and registers the routes that the constructor assigns
    /// into Get, Post, Put and Delete. Nothing is dispatched until that registration has run.
    /// </summary>
    public class API : NancyModule
    {
        #region atributos
        /// <summary>
        /// Holds the ICSRequest that the Before hook builds for the current request. Most handlers
        /// read it, so they depend on that hook having run first; until then the field is null.
        /// </summary>
        private ICSRequest _request = null;
        #endregion

        /// <summary>
        /// The base path prefixes every route below, so Get["/almacen/all"] answers
        /// /A3ERP/almacen/all and Delete["/cliente/{id}"] answers /A3ERP/cliente/{id}.
        /// </summary>
        public API() : base("A3ERP")
        {
            #region Before

            // Nancy runs this hook before the matched route. A null return lets the route run; a
            // non-null Response is sent as it is and the route is skipped.
            this.Before += ctx =>
            {
                try
                {
                    // Built first so the header check below and every handler share one parsed
                    // view of the request. If construction throws, the catch block answers instead
                    // and no handler sees a half-built request.
                    _request = new ICSRequest(ctx.Request);

                    // Appending to a string converts the Nancy Url object into its text form so it
                    // can be searched and cut.
                    String url = ctx.Request.Url + "";
                    if (url.IndexOf("?") != -1)
                    {
                        // Keeps only the text before the first '?'. For example, a request ending
                        // in /A3ERP/cliente/all?where=x&offset=50 is logged as ending in
                        // /A3ERP/cliente/all, so query values such as where filters never reach
                        // the log.
                        url = url.Substring(0, (url.IndexOf("?")));
                    }

                    // Logging happens before checkEnlace, so requests that fail the header check
                    // are still recorded.
                    ICSSingleton.Instance.Log(ctx.Request.Method + " " + url);

                    // checkEnlace gets the header extracted by ICSRequest. An exception from it is
                    // caught below and turned into the error response, so a route runs only when
                    // this call returns normally.
                    A3ERPSingleton.Instance.checkEnlace(_request.getHeader());

                    // At this point in a normal request no response has been produced yet, so this
                    // value is null and Nancy goes on to the route handler.
                    return ctx.Response;
                }
                catch (Exception e)
                {
                    // Covers failures in every step above: building the request wrapper, logging
                    // and the header check.
                    A3ERPSingleton.Resultado res = new A3ERPSingleton.Resultado();
                    res.ok = false;
                    res.error_message = e.Message;
                    // This response is non-null, so Nancy sends it in place of the route's output.
                    // The caller then gets the same ok/error_message shape that a failed singleton
                    // operation returns.
                    return Response.AsJson(res);
                }
            };

            #endregion


            #region Genericos
            // Echoes the parsed ICSRequest as JSON, which shows what the Before hook extracted
            // from the incoming request.
            Get["/"] = x =>
            {
                return Response.AsJson(_request);
            };

            // Returns plain text rather than JSON: the value of TestA3ERP, the timeout message, or
            // the message of the exception the test threw.
            Get["/test"] = x =>
            {
                // Shared with the task's closure. The task writes it on success, and the waiting
                // loop or fault check below may overwrite it.
                String resultado = "";

                // The token is passed to StartNew and checked once at the top of the task.
                // Cancelling therefore stops the test only if the task has not started yet; once
                // TestA3ERP is running, cancellation does not interrupt it.
                var cancelTokenSource = new System.Threading.CancellationTokenSource();
                var token = cancelTokenSource.Token;

                // Started before the task is queued, so the thirty-second limit also counts the
                // time spent waiting to be scheduled.
                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();

                var taskReadTable = System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    // Returning early here leaves resultado unchanged, and the task ends as
                    // completed rather than cancelled.
                    if (token.IsCancellationRequested) return;
                    resultado = A3ERPSingleton.Instance.TestA3ERP();
                }, token);

                // Polls without sleeping until the task has completed, been cancelled or faulted.
                // Because it is a do-while, the clock is checked once even if the task has already
                // finished.
                do
                {
                    // 30 * 1000 is thirty seconds expressed in milliseconds, compared against
                    // ElapsedMilliseconds. A test that takes 30000 ms or more gets the timeout
                    // text.
                    if (sw.ElapsedMilliseconds >= 30 * 1000)
                    {
                        resultado = "Tiempo de espera agotado, el proceso no responde.";
                        // The break is needed because the task may still be running after Cancel,
                        // and the loop condition alone would go on waiting for it.
                        cancelTokenSource.Cancel();
                        break;
                    }
                } while (!(taskReadTable.IsCompleted || taskReadTable.IsCanceled || taskReadTable.IsFaulted));


                // A faulted task reports an AggregateException, whose own message is the generic
                // one. The first inner exception's message is preferred when present, so an
                // exception thrown inside TestA3ERP comes back with its own text.
                if (taskReadTable.IsFaulted)
                {
                    resultado = taskReadTable.Exception.Message;

                    if (taskReadTable.Exception.InnerExceptions.Count > 0)
                        resultado = taskReadTable.Exception.InnerExceptions[0].Message;
                }

                // After a timeout, this returns the timeout text even though the task may still be
                // executing. After a normal completion, it returns the string TestA3ERP produced.
                return resultado;
            };

            // Calls inicializaA3ERP on the shared singleton and returns its Resultado as JSON. The
            // Before hook, including checkEnlace, still runs before this handler.
            Get["/init"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;
                ok = A3ERPSingleton.Instance.inicializaA3ERP("");
                return Response.AsJson(ok);
            };

            // stopA3ERP acts on the same singleton instance that every other route uses, so
            // whatever it changes there is seen by all later requests.
            Get["/stop"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;
                ok = A3ERPSingleton.Instance.stopA3ERP();
                return Response.AsJson(ok);
            };

            // Sends the Constants.VERSION_BRIDGE value as the response body with no JSON wrapping.
            Get["/version"] = x =>
            {
                return Constants.VERSION_BRIDGE;
            };

            #endregion

            #region Almacen
            // Write routes pass the whole ICSRequest, and the singleton method decides what to
            // read from the body or headers. Every POST route in this module follows this shape.
            Post["/almacen"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.almacen(_request);

                return Response.AsJson(ok);
            };

            Get["/almacen/all"] = x =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

				// Reads where and offset from the request, falling back to an empty filter and 0
				// when they are absent, and passes both unchanged to the singleton. Every /all
				// route below reads its values the same way.
				ok = A3ERPSingleton.Instance.getAlmacenes(_request.getNancyRequest().GetValue("where", ""),_request.getNancyRequest().GetValue("offset",0));

                return Response.AsJson(ok);
            };

            Get["/almacen/modified"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;
                // Reads fecha_ultima_actualizacion_a3 and idrep_ultima_sincronizacion_a3, each
                // defaulting to an empty string, plus offset defaulting to 0. Every /modified
                // route uses these three values in this order.
                ok = A3ERPSingleton.Instance.getAlmacenesModificados(_request.getNancyRequest().GetValue("fecha_ultima_actualizacion_a3", "") , _request.getNancyRequest().GetValue("idrep_ultima_sincronizacion_a3", ""), _request.getNancyRequest().GetValue("offset", 0));
                return Response.AsJson(ok);
            };

            // Nancy scores a literal segment above a {id} capture, so /almacen/modified reaches
            // the handler above and only other values end up here as id.
            Get["/almacen/{id}"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

                // parameters.id is dynamic, so this call is bound at runtime. A value that
                // getAlmacen cannot accept fails only when the route is hit, and nothing in this
                // handler catches that exception.
                ok = A3ERPSingleton.Instance.getAlmacen(parameters.id);

                return Response.AsJson(ok);
            };

            // Handlers have no try/catch of their own. Only failures in the Before hook are turned
            // into a Resultado; an exception from EliminaAlmacen goes to Nancy's own error
            // handling.
            Delete["/almacen/{id}"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.EliminaAlmacen(x.id);

                return Response.AsJson(ok);
            };
            #endregion

            #region Articulo
            // Same pattern as /almacen: the full request goes to articulo, and the Resultado it
            // returns is serialized as the response.
            Post["/articulo"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.articulo(_request);

                return Response.AsJson(ok);
            };

            // Listing returns an ElementosResultado, while the write and delete routes return a
            // Resultado; clients parse the two shapes differently.
            Get["/articulo/all"] = x =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

				ok = A3ERPSingleton.Instance.getArticulos(_request.getNancyRequest().GetValue("where", ""),_request.getNancyRequest().GetValue("offset",0));

                return Response.AsJson(ok);
            };

            Get["/articulo/{id}"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

                ok = A3ERPSingleton.Instance.getArticulo(parameters.id);

                return Response.AsJson(ok);
            };

            // Deleting an artículo calls bajaArticulo, and the PUT route below calls
            // reactivarArticulo for the same id.
            Delete["/articulo/{id}"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.bajaArticulo(x.id);

                return Response.AsJson(ok);
            };

            // PUT reads no body from _request. Only the route id reaches reactivarArticulo, so
            // this route reactivates by id and does not update fields.
            Put["/articulo/{id}"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.reactivarArticulo(x.id);

                return Response.AsJson(ok);
            };

            // Declared after /articulo/{id}, but Nancy's preference for literal segments still
            // routes /articulo/modified here instead of treating "modified" as an id.
            Get["/articulo/modified"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;
                ok = A3ERPSingleton.Instance.getArticulosModificados(_request.getNancyRequest().GetValue("fecha_ultima_actualizacion_a3", "") , _request.getNancyRequest().GetValue("idrep_ultima_sincronizacion_a3", ""), _request.getNancyRequest().GetValue("offset", 0));
                return Response.AsJson(ok);
            };
            #endregion

            #region asientos
            // Asientos only have a create route. The full request goes to creaAsiento, and there
            // are no read or delete routes for them.
            Post["/asiento"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.creaAsiento(_request);

                return Response.AsJson(ok);
            };
            #endregion

            #region DATOSCON
            // Unlike the other GET routes, this passes the whole ICSRequest instead of extracted
            // query values, so getDatosContables decides what to read from it.
            Get["/DATOSCON"] = x =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

                ok = A3ERPSingleton.Instance.getDatosContables(_request);

                return Response.AsJson(ok);
            };
            #endregion

            #region Banco
            // Bancos get create, list, single, delete and modified routes, but no PUT to
            // reactivate after bajaBanco.
            Post["/banco"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.banco(_request);

                return Response.AsJson(ok);
            };

            Get["/banco/all"] = x =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

				ok = A3ERPSingleton.Instance.getBancos(_request.getNancyRequest().GetValue("where", ""),_request.getNancyRequest().GetValue("offset",0));

                return Response.AsJson(ok);
            };

            Get["/banco/{id}"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

                ok = A3ERPSingleton.Instance.getBanco(parameters.id);

                return Response.AsJson(ok);
            };

            // Delete takes only the route id; the request body, if any, is not passed on.
            Delete["/banco/{id}"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.bajaBanco(x.id);

                return Response.AsJson(ok);
            };

            // Declared after /banco/{id}; the literal modified segment still wins over the capture
            // during matching.
            Get["/banco/modified"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;
                ok = A3ERPSingleton.Instance.getBancosModificados(_request.getNancyRequest().GetValue("fecha_ultima_actualizacion_a3", ""), _request.getNancyRequest().GetValue("idrep_ultima_sincronizacion_a3", ""), _request.getNancyRequest().GetValue("offset", 0));
                return Response.AsJson(ok);
            };
            #endregion

            #region Cliente
            // Clientes get the full set of routes: create, list, single, delete through
            // bajaCliente, modified, and a PUT that reactivates.
            Post["/cliente"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.cliente(_request);

                return Response.AsJson(ok);
            };

            Get["/cliente/all"] = x =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

				ok = A3ERPSingleton.Instance.getClientes(_request.getNancyRequest().GetValue("where", ""),_request.getNancyRequest().GetValue("offset",0));

                return Response.AsJson(ok);
            };

            Get["/cliente/{id}"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

                ok = A3ERPSingleton.Instance.getCliente(parameters.id);

                return Response.AsJson(ok);
            };

            Delete["/cliente/{id}"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.bajaCliente(x.id);

                return Response.AsJson(ok);
            };

            Get["/cliente/modified"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;
                ok = A3ERPSingleton.Instance.getClientesModificados(_request.getNancyRequest().GetValue("fecha_ultima_actualizacion_a3", ""), _request.getNancyRequest().GetValue("idrep_ultima_sincronizacion_a3", ""), _request.getNancyRequest().GetValue("offset", 0));
                return Response.AsJson(ok);
            };

            // As with artículos and proveedores, PUT passes only the id, here to reactivaCliente,
            // and reads nothing from the request body.
            Put["/cliente/{id}"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.reactivaCliente(x.id);

                return Response.AsJson(ok);
            };
            #endregion

            #region Codigo Ean
            // EAN codes are created through ean with the full request, and their reads follow the
            // same where, offset and sync query pattern as the other entities.
            Post["/ean"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.ean(_request);

                return Response.AsJson(ok);
            };

            Get["/ean/all"] = x =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

				ok = A3ERPSingleton.Instance.getCodigosEan(_request.getNancyRequest().GetValue("where", ""),_request.getNancyRequest().GetValue("offset",0));

                return Response.AsJson(ok);
            };

            Get["/ean/{id}"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

                ok = A3ERPSingleton.Instance.getCodigoEan(parameters.id);

                return Response.AsJson(ok);
            };

            // EAN deletion calls deleteEAN with only the route id, wired the same way as the baja
            // and Elimina deletions of the other entities.
            Delete["/ean/{id}"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.deleteEAN(x.id);

                return Response.AsJson(ok);
            };

            Get["/ean/modified"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;
                ok = A3ERPSingleton.Instance.getEANModificados(_request.getNancyRequest().GetValue("fecha_ultima_actualizacion_a3", ""), _request.getNancyRequest().GetValue("idrep_ultima_sincronizacion_a3", ""), _request.getNancyRequest().GetValue("offset", 0));
                return Response.AsJson(ok);
            };
            #endregion

            #region Divisa
            // Divisas are read-only here: list, modified and single lookups, with no POST or
            // DELETE route.
            Get["/divisa/all"] = x =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

				ok = A3ERPSingleton.Instance.getDivisas(_request.getNancyRequest().GetValue("where", ""),_request.getNancyRequest().GetValue("offset",0));

                return Response.AsJson(ok);
            };

            Get["/divisa/modified"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;
                ok = A3ERPSingleton.Instance.getDivisasModificadas(_request.getNancyRequest().GetValue("fecha_ultima_actualizacion_a3", ""), _request.getNancyRequest().GetValue("idrep_ultima_sincronizacion_a3", ""), _request.getNancyRequest().GetValue("offset", 0));
                return Response.AsJson(ok);
            };

            // Declared after /divisa/modified, so the two paths appear in the opposite order from
            // the cliente and ean sections; matching is the same either way.
            Get["/divisa/{id}"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

                ok = A3ERPSingleton.Instance.getDivisa(parameters.id);

                return Response.AsJson(ok);
            };
            #endregion

            #region Empresa
            // Empresas offer only a listing, under the plural path /empresas/all, using the same
            // where and offset values as the other lists.
            Get["/empresas/all"] = x =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

				ok = A3ERPSingleton.Instance.getEmpresas(_request.getNancyRequest().GetValue("where", ""),_request.getNancyRequest().GetValue("offset",0));

                return Response.AsJson(ok);
            };
            #endregion

            #region Factura
            // The full request goes to creaFactura. No GET routes exist for facturas, so clients
            // cannot read them back through this module.
            Post["/factura"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.creaFactura(_request);

                return Response.AsJson(ok);
            };

            // Factura deletion gets both the route id and the full ICSRequest, unlike most DELETE
            // routes, which pass only the id.
            Delete["/factura/{id}"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.eliminaFactura(x.id, _request);

                return Response.AsJson(ok);
            };
            #endregion

            #region Albaran
            // Albaranes follow the factura pattern: creation with the full request and no read
            // routes.
            Post["/albaran"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.creaAlbaran(_request);

                return Response.AsJson(ok);
            };

            Delete["/albaran/{id}"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                // Passes the same id-plus-request pair as the factura deletion, so eliminaAlbaran
                // can read more than the id from the request.
                ok = A3ERPSingleton.Instance.eliminaAlbaran(x.id, _request);

                return Response.AsJson(ok);
            };			
			#endregion
			
            #region Familia
            // Familias have create, list, single and modified routes but no DELETE.
            Post["/familia"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.familia(_request);

                return Response.AsJson(ok);
            };

            Get["/familia/all"] = x =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

				ok = A3ERPSingleton.Instance.getFamilias(_request.getNancyRequest().GetValue("where", ""),_request.getNancyRequest().GetValue("offset",0));

                return Response.AsJson(ok);
            };

            Get["/familia/{id}"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

                ok = A3ERPSingleton.Instance.getFamilia(parameters.id);

                return Response.AsJson(ok);
            };

            Get["/familia/modified"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;
                ok = A3ERPSingleton.Instance.getFamiliasModificadas(_request.getNancyRequest().GetValue("fecha_ultima_actualizacion_a3", ""), _request.getNancyRequest().GetValue("idrep_ultima_sincronizacion_a3", ""), _request.getNancyRequest().GetValue("offset", 0));
                return Response.AsJson(ok);
            };
            #endregion

            #region FormaPago
            // The path uses the mixed-case segment formaPago as declared, and each route in this
            // section shares that prefix.
            Post["/formaPago"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.formaPago(_request);

                return Response.AsJson(ok);
            };

            Get["/formaPago/all"] = x =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

				ok = A3ERPSingleton.Instance.getFormasPago(_request.getNancyRequest().GetValue("where", ""),_request.getNancyRequest().GetValue("offset",0));

                return Response.AsJson(ok);
            };

            Get["/formaPago/{id}"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

                ok = A3ERPSingleton.Instance.getFormaPago(parameters.id);

                return Response.AsJson(ok);
            };

            Delete["/formaPago/{id}"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                // bajaFormaPago is called with only the route id. Formas de pago have no PUT route
                // to reactivate them afterwards.
                ok = A3ERPSingleton.Instance.bajaFormaPago(x.id);

                return Response.AsJson(ok);
            };

            Get["/formaPago/modified"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;
                ok = A3ERPSingleton.Instance.getFormasPagoModificadas(_request.getNancyRequest().GetValue("fecha_ultima_actualizacion_a3", ""), _request.getNancyRequest().GetValue("idrep_ultima_sincronizacion_a3", ""), _request.getNancyRequest().GetValue("offset", 0));
                return Response.AsJson(ok);
            };
            #endregion

            #region DocumentoPago
            // Documentos de pago mirror the formaPago section: create, list, single, delete and
            // modified, with no PUT.
            Post["/documentoPago"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.documentoPago(_request);

                return Response.AsJson(ok);
            };

            Get["/documentoPago/all"] = x =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

				ok = A3ERPSingleton.Instance.getDocumentosPago(_request.getNancyRequest().GetValue("where", ""),_request.getNancyRequest().GetValue("offset",0));

                return Response.AsJson(ok);
            };

            Get["/documentoPago/{id}"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

                ok = A3ERPSingleton.Instance.getDocumentoPago(parameters.id);

                return Response.AsJson(ok);
            };

            Delete["/documentoPago/{id}"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.bajaDocumentoPago(x.id);

                return Response.AsJson(ok);
            };

            Get["/documentoPago/modified"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;
                ok = A3ERPSingleton.Instance.getDocumentosPagoModificados(_request.getNancyRequest().GetValue("fecha_ultima_actualizacion_a3", ""), _request.getNancyRequest().GetValue("idrep_ultima_sincronizacion_a3", ""), _request.getNancyRequest().GetValue("offset", 0));
                return Response.AsJson(ok);
            };
            #endregion

            #region Tarifa
            // Tarifas are created through tarifa with the full request. Their /modified route is
            // declared before /tarifa/{id}.
            Post["/tarifa"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.tarifa(_request);

                return Response.AsJson(ok);
            };

            Get["/tarifa/all"] = x =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

				ok = A3ERPSingleton.Instance.getTarifas(_request.getNancyRequest().GetValue("where", ""),_request.getNancyRequest().GetValue("offset",0));

                return Response.AsJson(ok);
            };

            Get["/tarifa/modified"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;
                ok = A3ERPSingleton.Instance.getTarifasModificadas(_request.getNancyRequest().GetValue("fecha_ultima_actualizacion_a3", ""), _request.getNancyRequest().GetValue("idrep_ultima_sincronizacion_a3", ""), _request.getNancyRequest().GetValue("offset", 0));
                return Response.AsJson(ok);
            };

            Get["/tarifa/{id}"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

                ok = A3ERPSingleton.Instance.getTarifa(parameters.id);

                return Response.AsJson(ok);
            };

            Delete["/tarifa/{id}"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                // Tarifa deletion goes through EliminaTarifa, while clientes, proveedores and
                // artículos use baja methods paired with a PUT route to reactivate; tarifas have
                // no PUT.
                ok = A3ERPSingleton.Instance.EliminaTarifa(x.id);

                return Response.AsJson(ok);
            };
            #endregion

            #region TarifaVenta
            // Sale tariffs (tarifaVenta) follow the same create, list, modified, single and delete
            // layout as the tarifa section above.
            Post["/tarifaVenta"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.tarifaVenta(_request);

                return Response.AsJson(ok);
            };

            Get["/tarifaVenta/all"] = x =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

				ok = A3ERPSingleton.Instance.getTarifasVenta(_request.getNancyRequest().GetValue("where", ""),_request.getNancyRequest().GetValue("offset",0));

                return Response.AsJson(ok);
            };

            Get["/tarifaVenta/modified"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;
                ok = A3ERPSingleton.Instance.getTarifasVentaModificadas(_request.getNancyRequest().GetValue("fecha_ultima_actualizacion_a3", ""), _request.getNancyRequest().GetValue("idrep_ultima_sincronizacion_a3", ""), _request.getNancyRequest().GetValue("offset", 0));
                return Response.AsJson(ok);
            };

            Get["/tarifaVenta/{id}"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

                ok = A3ERPSingleton.Instance.getTarifaVenta(parameters.id);

                return Response.AsJson(ok);
            };

            Delete["/tarifaVenta/{id}"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.EliminaTarifaVenta(x.id);

                return Response.AsJson(ok);
            };
            #endregion

            #region PrecioEspecialCli
            // Special client prices use precioEspecialCli for creation. The modified query calls
            // getPrecioEspecialCliModificados, whose name is singular, unlike the other list
            // methods.
            Post["/precioEspecialCli"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.precioEspecialCli(_request);

                return Response.AsJson(ok);
            };

            Get["/precioEspecialCli/all"] = x =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

				ok = A3ERPSingleton.Instance.getPreciosEspecialesCli(_request.getNancyRequest().GetValue("where", ""),_request.getNancyRequest().GetValue("offset",0));

                return Response.AsJson(ok);
            };

            Get["/precioEspecialCli/modified"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;
                ok = A3ERPSingleton.Instance.getPrecioEspecialCliModificados(_request.getNancyRequest().GetValue("fecha_ultima_actualizacion_a3", ""), _request.getNancyRequest().GetValue("idrep_ultima_sincronizacion_a3", ""), _request.getNancyRequest().GetValue("offset", 0));
                return Response.AsJson(ok);
            };

            Get["/precioEspecialCli/{id}"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

                ok = A3ERPSingleton.Instance.getPrecioEspecialCli(parameters.id);

                return Response.AsJson(ok);
            };

            Delete["/precioEspecialCli/{id}"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.EliminaPrecioEspecialCli(x.id);

                return Response.AsJson(ok);
            };
            #endregion

            #region DescuentoCli
            // These paths start with an upper-case D as declared, unlike the other sections;
            // clients call them under /A3ERP/DescuentoCli.
            Post["/DescuentoCli"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.descuentoCli(_request);

                return Response.AsJson(ok);
            };

            Get["/DescuentoCli/all"] = x =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

				ok = A3ERPSingleton.Instance.getDescuentosCli(_request.getNancyRequest().GetValue("where", ""),_request.getNancyRequest().GetValue("offset",0));

                return Response.AsJson(ok);
            };

            Get["/DescuentoCli/modified"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;
                ok = A3ERPSingleton.Instance.getDescuentosCliModificados(_request.getNancyRequest().GetValue("fecha_ultima_actualizacion_a3", ""), _request.getNancyRequest().GetValue("idrep_ultima_sincronizacion_a3", ""), _request.getNancyRequest().GetValue("offset", 0));
                return Response.AsJson(ok);
            };

            Get["/DescuentoCli/{id}"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

                ok = A3ERPSingleton.Instance.getDescuentoCli(parameters.id);

                return Response.AsJson(ok);
            };

            Delete["/DescuentoCli/{id}"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                // Only the route id reaches EliminaDescuentoCli, and there is no PUT to restore a
                // deleted descuento.
                ok = A3ERPSingleton.Instance.EliminaDescuentoCli(x.id);

                return Response.AsJson(ok);
            };
            #endregion

            #region Pais
            // Países can be created and read but have no DELETE route.
            Post["/pais"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.pais(_request);

                return Response.AsJson(ok);
            };

            Get["/pais/all"] = x =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

				ok = A3ERPSingleton.Instance.getPaises(_request.getNancyRequest().GetValue("where", ""),_request.getNancyRequest().GetValue("offset",0));

                return Response.AsJson(ok);
            };

            Get["/pais/modified"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;
                ok = A3ERPSingleton.Instance.getPaisesModificados(_request.getNancyRequest().GetValue("fecha_ultima_actualizacion_a3", ""), _request.getNancyRequest().GetValue("idrep_ultima_sincronizacion_a3", ""), _request.getNancyRequest().GetValue("offset", 0));
                return Response.AsJson(ok);
            };

            Get["/pais/{id}"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

                ok = A3ERPSingleton.Instance.getPais(parameters.id);

                return Response.AsJson(ok);
            };
            #endregion

            #region Proveedor
            // Proveedores have the same full route set as clientes, including a PUT that passes
            // only the id to reactivaProveedor.
            Post["/proveedor"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.proveedor(_request);

                return Response.AsJson(ok);
            };

            Get["/proveedor/all"] = x =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

				ok = A3ERPSingleton.Instance.getProveedores(_request.getNancyRequest().GetValue("where", ""),_request.getNancyRequest().GetValue("offset",0));

                return Response.AsJson(ok);
            };

            Get["/proveedor/{id}"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

                ok = A3ERPSingleton.Instance.getProveedor(parameters.id);

                return Response.AsJson(ok);
            };

            Delete["/proveedor/{id}"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.bajaProveedor(x.id);

                return Response.AsJson(ok);
            };

            Put["/proveedor/{id}"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.reactivaProveedor(x.id);

                return Response.AsJson(ok);
            };

            // Declared last in this section, after both {id} routes; literal-segment scoring still
            // keeps "modified" from being read as a proveedor id.
            Get["/proveedor/modified"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;
                ok = A3ERPSingleton.Instance.getProveedoresModificados(_request.getNancyRequest().GetValue("fecha_ultima_actualizacion_a3", ""), _request.getNancyRequest().GetValue("idrep_ultima_sincronizacion_a3", ""), _request.getNancyRequest().GetValue("offset", 0));
                return Response.AsJson(ok);
            };
            #endregion

            #region Provincia
            // Provincias can be created and read but not deleted, like países.
            Post["/provincia"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.provincia(_request);

                return Response.AsJson(ok);
            };

            Get["/provincia/all"] = x =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

				ok = A3ERPSingleton.Instance.getProvincias(_request.getNancyRequest().GetValue("where", ""),_request.getNancyRequest().GetValue("offset",0));

                return Response.AsJson(ok);
            };

            Get["/provincia/modified"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;
                ok = A3ERPSingleton.Instance.getProvinciasModificadas(_request.getNancyRequest().GetValue("fecha_ultima_actualizacion_a3", ""), _request.getNancyRequest().GetValue("idrep_ultima_sincronizacion_a3", ""), _request.getNancyRequest().GetValue("offset", 0));
                return Response.AsJson(ok);
            };

            Get["/provincia/{id}"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

                ok = A3ERPSingleton.Instance.getProvincia(parameters.id);

                return Response.AsJson(ok);
            };
            #endregion

            #region Poblacion
            // Poblaciones expose only a listing with where and offset. There are no create,
            // single, delete or modified routes.
            Get["/poblacion/all"] = x =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

				ok = A3ERPSingleton.Instance.getPoblaciones(_request.getNancyRequest().GetValue("where", ""),_request.getNancyRequest().GetValue("offset",0));

                return Response.AsJson(ok);
            };
            #endregion

            #region TipoCliente
            // Client types offer create, list, single and modified routes, with no DELETE.
            Post["/tipoCliente"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.tipoCliente(_request);

                return Response.AsJson(ok);
            };

            Get["/tipoCliente/all"] = x =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

				ok = A3ERPSingleton.Instance.getTiposClientes(_request.getNancyRequest().GetValue("where", ""),_request.getNancyRequest().GetValue("offset",0));

                return Response.AsJson(ok);
            };

            Get["/tipoCliente/{id}"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

                ok = A3ERPSingleton.Instance.getTipoCliente(parameters.id);

                return Response.AsJson(ok);
            };

            Get["/tipoCliente/modified"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;
                ok = A3ERPSingleton.Instance.getTiposClienteModificados(_request.getNancyRequest().GetValue("fecha_ultima_actualizacion_a3", ""), _request.getNancyRequest().GetValue("idrep_ultima_sincronizacion_a3", ""), _request.getNancyRequest().GetValue("offset", 0));
                return Response.AsJson(ok);
            };
            #endregion

            #region UnidadMedida
            // The last section. Units of measure have create, list, single, delete through
            // bajaUnidadMedida and modified routes.
            Post["/unidadMedida"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.unidadMedida(_request);

                return Response.AsJson(ok);
            };

            Get["/unidadMedida/all"] = x =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

				ok = A3ERPSingleton.Instance.getUnidadesMedida(_request.getNancyRequest().GetValue("where", ""),_request.getNancyRequest().GetValue("offset",0));

                return Response.AsJson(ok);
            };

            Get["/unidadMedida/{id}"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;

                ok = A3ERPSingleton.Instance.getUnidadMedida(parameters.id);

                return Response.AsJson(ok);
            };

            Delete["/unidadMedida/{id}"] = x =>
            {
                A3ERPSingleton.Resultado ok = null;

                ok = A3ERPSingleton.Instance.bajaUnidadMedida(x.id);

                return Response.AsJson(ok);
            };

            // Reads the same three sync values as every other /modified route and returns the
            // singleton's ElementosResultado as JSON.
            Get["/unidadMedida/modified"] = parameters =>
            {
                A3ERPSingleton.ElementosResultado ok = null;
                ok = A3ERPSingleton.Instance.getUnidadesMedidaModificadas(_request.getNancyRequest().GetValue("fecha_ultima_actualizacion_a3", ""), _request.getNancyRequest().GetValue("idrep_ultima_sincronizacion_a3", ""), _request.getNancyRequest().GetValue("offset", 0));
                return Response.AsJson(ok);
            };
            #endregion

        }

    }
}
