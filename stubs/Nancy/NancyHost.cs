// Stands in for Nancy 1.x in this project (Nancy is not served by NuGet here): only the members A3Bridge calls.
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Threading;

namespace Nancy.Hosting.Self
{
    public class HostConfiguration
    {
    }

    public class NancyHost
    {
        private readonly object sync = new object();
        private readonly Uri[] baseUris;
        private List<NancyModule> modules;
        private volatile HttpListener listener;

        /// <summary>
        /// The configuration is ignored here, unlike Nancy, whose HostConfiguration options such as
        /// RewriteLocalhost change which addresses the host listens on.
        /// </summary>
        public NancyHost(HostConfiguration configuration, params Uri[] baseUris)
        {
            this.baseUris = baseUris;
        }

        // Listens on each base Uri's "http://host:port/" and returns; throws if it cannot listen.
        public void Start()
        {
            lock (sync)
            {
                if (listener != null)
                {
                    return;
                }
                if (modules == null)
                {
                    modules = FindModules();
                }
                var started = new HttpListener();
                foreach (var uri in baseUris)
                {
                    started.Prefixes.Add(uri.GetLeftPart(UriPartial.Authority) + "/");
                    // Mono's listener answers 400 to "Host: 127.0.0.1" on a localhost prefix.
                    if (uri.IsLoopback && uri.Host == "localhost" && Type.GetType("Mono.Runtime") != null)
                    {
                        started.Prefixes.Add("http://127.0.0.1:" + uri.Port + "/");
                    }
                }
                try
                {
                    started.Start();
                }
                catch
                {
                    started.Close();
                    throw;
                }
                listener = started;
                new Thread(() => Listen(started)) { IsBackground = true }.Start();
            }
        }

        public void Stop()
        {
            lock (sync)
            {
                var stopped = listener;
                listener = null;
                if (stopped != null)
                {
                    stopped.Close();
                }
            }
        }

        private void Listen(HttpListener own)
        {
            while (listener == own)
            {
                HttpListenerContext context;
                try
                {
                    context = own.GetContext();
                }
                catch (Exception)
                {
                    continue;
                }
                ThreadPool.QueueUserWorkItem(state => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            Response response = Handle(context.Request);
            var output = context.Response;
            try
            {
                byte[] body = response.Body ?? new byte[0];
                output.StatusCode = response.StatusCode;
                output.ContentType = response.ContentType;
                output.ContentLength64 = body.Length;
                output.OutputStream.Write(body, 0, body.Length);
                output.Close();
            }
            catch (Exception)
            {
                // The client went away: drop the connection.
                output.Abort();
            }
        }

        // Picks the route with the most literal segments (the first declared on a tie), then runs
        // the Before hooks and the route on a new instance of its module.
        private Response Handle(HttpListenerRequest raw)
        {
            try
            {
                var request = new Request(raw);
                string[] path = Array.ConvertAll(Route.Split(request.Path), Uri.UnescapeDataString);
                NancyModule best = null;
                int index = -1;
                foreach (var module in modules)
                {
                    for (int i = 0; i < module.Routes.Count; i++)
                    {
                        var route = module.Routes[i];
                        if (route.Method == request.Method && route.Match(path) != null
                            && (best == null || route.Literals > best.Routes[index].Literals))
                        {
                            best = module;
                            index = i;
                        }
                    }
                }
                if (best == null)
                {
                    return Response.Create("Not Found", 404);
                }
                var instance = (NancyModule)Activator.CreateInstance(best.GetType());
                var context = new NancyContext { Request = request };
                instance.Context = context;
                foreach (var hook in instance.Before.Hooks)
                {
                    context.Response = hook(context);
                    if (context.Response != null)
                    {
                        return context.Response;
                    }
                }
                var chosen = instance.Routes[index];
                // Only the Before hooks and the route run here; Nancy also has After and OnError
                // pipelines, which this stub does not run.
                object result = chosen.Action(chosen.Match(path));
                context.Response = result as Response ?? (Response)Convert.ToString(result);
                return context.Response;
            }
            catch (Exception e)
            {
                while ((e is TargetInvocationException || e is AggregateException) && e.InnerException != null)
                {
                    e = e.InnerException;
                }
                return Response.Create(e.Message, 500);
            }
        }

        /// <summary>
        /// Only modules with a parameterless constructor are found, unlike Nancy, whose
        /// bootstrapper builds modules through its container and can pass constructor dependencies.
        /// </summary>
        private static List<NancyModule> FindModules()
        {
            var found = new List<NancyModule>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (Exception)
                {
                    continue;
                }
                foreach (var type in types)
                {
                    if (!type.IsAbstract && type.IsSubclassOf(typeof(NancyModule)) && type.GetConstructor(Type.EmptyTypes) != null)
                    {
                        found.Add((NancyModule)Activator.CreateInstance(type));
                    }
                }
            }
            return found;
        }
    }
}
