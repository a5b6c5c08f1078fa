// Stands in for Nancy 1.x in this project (Nancy is not served by NuGet here): only the members A3Bridge calls.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Nancy
{
    public abstract class NancyModule
    {
        internal readonly List<Route> Routes = new List<Route>();
        internal readonly string ModulePath;

        protected NancyModule(string modulePath)
        {
            ModulePath = modulePath;
            Before = new BeforePipeline();
            Get = new RouteBuilder(this, "GET");
            Post = new RouteBuilder(this, "POST");
            Put = new RouteBuilder(this, "PUT");
            Delete = new RouteBuilder(this, "DELETE");
            Response = new ResponseFormatter();
        }

        public BeforePipeline Before { get; set; }
        public RouteBuilder Get { get; }
        public RouteBuilder Post { get; }
        public RouteBuilder Put { get; }
        public RouteBuilder Delete { get; }
        public ResponseFormatter Response { get; }
        public NancyContext Context { get; internal set; }

        public Request Request
        {
            get { return Context == null ? null : Context.Request; }
        }
    }

    public class RouteBuilder
    {
        private readonly NancyModule module;
        private readonly string method;

        internal RouteBuilder(NancyModule module, string method)
        {
            this.module = module;
            this.method = method;
        }

        public Func<dynamic, dynamic> this[string path]
        {
            set { module.Routes.Add(new Route(method, module.ModulePath + "/" + path, value)); }
        }
    }

    public class BeforePipeline
    {
        internal readonly List<Func<NancyContext, Response>> Hooks = new List<Func<NancyContext, Response>>();

        public static BeforePipeline operator +(BeforePipeline pipeline, Func<NancyContext, Response> hook)
        {
            pipeline.Hooks.Add(hook);
            return pipeline;
        }
    }

    public class ResponseFormatter
    {
        public Response AsJson(object model)
        {
            // JSON is written with Json.NET here, while Nancy uses its own default serializer, so
            // the output can differ.
            return Response.Create(JsonConvert.SerializeObject(model), 200, "application/json");
        }
    }

    internal sealed class Route
    {
        internal readonly string Method;
        internal readonly string[] Segments;
        internal readonly Func<dynamic, dynamic> Action;
        internal readonly int Literals;

        internal Route(string method, string path, Func<dynamic, dynamic> action)
        {
            Method = method;
            Segments = Split(path);
            Action = action;
            Literals = Segments.Length - Array.FindAll(Segments, IsCapture).Length;
        }

        internal static string[] Split(string path)
        {
            return path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Any braced segment is a plain capture here, and its whole inner text becomes the name;
        /// Nancy also reads constraints such as {id:int}, and optional and greedy segments.
        /// </summary>
        private static bool IsCapture(string segment)
        {
            return segment.StartsWith("{") && segment.EndsWith("}");
        }

        // Null when the request path does not fit; else the captured segments by name.
        internal DynamicDictionary Match(string[] path)
        {
            if (path.Length != Segments.Length)
            {
                return null;
            }
            var captures = new DynamicDictionary();
            for (int i = 0; i < path.Length; i++)
            {
                if (IsCapture(Segments[i]))
                {
                    captures[Segments[i].Substring(1, Segments[i].Length - 2)] = path[i];
                }
                else if (!string.Equals(Segments[i], path[i], StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }
            return captures;
        }
    }
}
