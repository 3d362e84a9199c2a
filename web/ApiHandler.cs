/*
 * Maps each operation class name to its ExecuteOperation method once, on first use, by reflecting
 * over the assembly that holds PBLOperationBase. Each request then gets a fresh instance of that
 * class and, for a two-parameter method, a fresh response object to fill. Anything that goes wrong
 * ends as a JSON { error } body with status 500, or with the status code and detail that an
 * exception exposes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using Newtonsoft.Json;

namespace Backend.Web
{
    // POST /api/<OperationClassName>: the JSON body becomes the operation's request, ExecuteOperation runs,
    // the response goes back as JSON.
    public class ApiHandler : IHttpHandler
    {
        /// <summary>
        /// Lazy, so the assembly scan runs at most once and only when the first request arrives;
        /// its default mode is thread-safe, which matters because the handler is reusable across
        /// concurrent requests.
        /// </summary>
        static readonly Lazy<Dictionary<string, (Type type, MethodInfo execute)>> operations = new Lazy<Dictionary<string, (Type, MethodInfo)>>(FindOperations);
        /// <summary>
        /// Ignoring reference loops stops response graphs with back-references from throwing during
        /// serialization; the same settings are used to read requests.
        /// </summary>
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };

        public bool IsReusable => true;

        public void ProcessRequest(HttpContext context)
        {
            int status = 200;
            object result;
            try
            {
                // The last path segment is the name: /api/Foo/ trims to /api/Foo and yields Foo,
                // while an empty segment simply misses the lookup and gives 404.
                string name = context.Request.Path.TrimEnd('/');
                name = name.Substring(name.LastIndexOf('/') + 1);
                if (context.Request.HttpMethod != "POST")
                {
                    status = 405; result = new { error = "Only POST is allowed." };
                    context.Response.AppendHeader("Allow", "POST");
                }
                else if (!operations.Value.TryGetValue(name, out var op))
                {
                    status = 404; result = new { error = "Unknown operation: " + name };
                }
                else
                {
                    string body = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding).ReadToEnd();
                    // An empty or whitespace body reads as {}, so a request object is still built
                    // with its defaults; the target type is the method's first parameter.
                    object request = JsonConvert.DeserializeObject(string.IsNullOrWhiteSpace(body) ? "{}" : body, op.execute.GetParameters()[0].ParameterType, settings);
                    var parameters = op.execute.GetParameters();
                    object response = parameters.Length == 2 ? Activator.CreateInstance(parameters[1].ParameterType) : null;
                    // A void method (Invoke gives null) or a method that returns null answers with
                    // the response object it filled; for a one-parameter method that still means
                    // null, serialized as null.
                    result = op.execute.Invoke(Activator.CreateInstance(op.type), response == null ? new[] { request } : new[] { request, response }) ?? response;
                }
            }
            catch (Exception ex)
            {
                while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
                // The 500 stands unless the exception, once its TargetInvocationException layers
                // are peeled off above, exposes a StatusCode property of type HttpStatusCode; the
                // check is by reflection, so any exception type with such a property takes part.
                status = 500; result = new { error = ex.Message };
                // A WebFaultException<T> answers its status code with its detail (the operation's response).
                if (ex.GetType().GetProperty("StatusCode")?.GetValue(ex) is System.Net.HttpStatusCode code) { status = (int)code; result = ex.GetType().GetProperty("Detail")?.GetValue(ex) ?? result; }
            }
            // Without this, IIS may replace a non-200 body with its own error page and the JSON
            // error would be lost.
            context.Response.TrySkipIisCustomErrors = true;
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.Write(JsonConvert.SerializeObject(result, settings));
        }

        // Concrete operation classes by name, each with the nearest public ExecuteOperation(request), or (request, response)
        // where the class fills a response it is given, up its base chain.
        static Dictionary<string, (Type, MethodInfo)> FindOperations()
        {
            Type[] types;
            // If some types fail to load, the ones that did load are still scanned instead of
            // every request failing.
            try { types = typeof(Framework.Core.PBLOperationBase<,>).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            var found = new Dictionary<string, (Type, MethodInfo)>();
            // Sorting by full name makes the choice deterministic when two classes share a short
            // name: the first in that order wins and later ones are unreachable. A parameterless
            // constructor is required because each call creates the instance with
            // Activator.CreateInstance.
            foreach (Type type in types.Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericType).OrderBy(t => t.FullName))
            {
                if (found.ContainsKey(type.Name) || type.GetConstructor(Type.EmptyTypes) == null) continue;
                for (Type t = type; t != null; t = t.BaseType)
                {
                    // Each level searches only its own declared methods, starting from the class
                    // itself, so a derived class's ExecuteOperation hides its base's; among
                    // overloads on one level, the one-parameter form is taken first.
                    MethodInfo m = t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                        .Where(x => x.Name == "ExecuteOperation" && x.GetParameters().Length is int n && n >= 1 && n <= 2 && !x.ContainsGenericParameters)
                        .OrderBy(x => x.GetParameters().Length).FirstOrDefault();
                    if (m != null) { found[type.Name] = (type, m); break; }
                }
            }
            return found;
        }
    }
}
