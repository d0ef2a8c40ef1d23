/*
 * Shared test helpers: a module initializer that lets model types load on Mono without WPF, an
 * HTTP message handler and a loopback HttpListener server that answer from delegates, and a
 * temporary folder that removes itself. The services under test take an HttpClient or a folder
 * path, so these helpers let them run with no network and no shared files.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

// The menus keep their context in static Current properties, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler recognises this attribute by its full name, so declaring it here lets
    /// [ModuleInitializer] work on a target framework that does not ship the type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace StartScreen.Tests
{
    /// <summary>
    /// Mono has no WPF. Models such as ConferenceEvent hold a BitmapImage field, so loading them
    /// needs the type to exist; this stand-in assembly gives it a name and nothing else. Nothing
    /// in the tests creates an image.
    /// </summary>
    internal static class WpfStandIn
    {
        /// <summary>
        /// Runs when the test assembly's module loads, so the resolve handler is in place before
        /// any test touches a model type.
        /// </summary>
        [ModuleInitializer]
        internal static void Install()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                var name = new AssemblyName(e.Name);
                // Any other assembly, or any runtime other than Mono, gets null, which lets normal
                // resolution go on as it would without this handler.
                if (name.Name != "PresentationCore" || Type.GetType("Mono.Runtime") == null)
                {
                    return null;
                }

                // A run-only dynamic assembly with the requested name that holds one empty public
                // class named BitmapImage and exists only in memory.
                var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Run);
                assembly.DefineDynamicModule(name.Name)
                    .DefineType("System.Windows.Media.Imaging.BitmapImage", TypeAttributes.Public | TypeAttributes.Class).CreateType();
                return assembly;
            };
        }
    }

    /// <summary>Answers HTTP requests from a delegate, so services run without a network.</summary>
    internal sealed class StubHandler : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, HttpResponseMessage> _respond;

        internal StubHandler(Func<HttpRequestMessage, HttpResponseMessage> respond)
        {
            _respond = respond;
        }

        internal int Requests { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Counts every request, so tests can check how many calls a service made.
            Requests++;
            var response = _respond(request);
            // HttpClient normally sets this on real responses. Setting it here lets code that
            // reads the response's request still find it.
            response.RequestMessage = request;
            // The delegate runs synchronously, so the returned task is already complete.
            return Task.FromResult(response);
        }

        internal static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
            new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
    }

    /// <summary>An HTTP server on 127.0.0.1 that answers each path from a delegate.</summary>
    internal sealed class LocalServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        internal LocalServer(Func<string, (HttpStatusCode Status, string Body)> respond)
        {
            // Picks random ports from 20000 to 59999 and retries until Start succeeds. A failed
            // start clears the prefix so that the next attempt binds only the new URL.
            var random = new Random();
            while (true)
            {
                Url = "http://127.0.0.1:" + random.Next(20000, 60000) + "/";
                _listener.Prefixes.Add(Url);
                try { _listener.Start(); break; }
                catch (HttpListenerException) { _listener.Prefixes.Clear(); }
            }

            // Serves requests on a background task while the listener runs. GetContextAsync throws
            // once Dispose closes the listener, and that ends the loop.
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    var (status, body) = respond(context.Request.Url.AbsolutePath);
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = (int)status;
                    // Every answer is labelled as UTF-8 XML, whatever the path.
                    context.Response.ContentType = "application/xml; charset=utf-8";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        internal string Url { get; }

        public void Dispose() => _listener.Close();
    }

    internal sealed class TempFolder : IDisposable
    {
        internal TempFolder()
        {
            // A GUID-named folder under the temp path, so each instance gets its own directory.
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "startscreen-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        internal string Path { get; }

        internal string Write(string relativePath, string text)
        {
            var path = System.IO.Path.Combine(Path, relativePath);
            // Creates any missing parent folders named in relativePath before writing the file.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            // An IOException during cleanup is swallowed, so a file still in use does not fail the
            // test.
            try
            {
                foreach (var file in Directory.GetFiles(Path, "*", SearchOption.AllDirectories))
                {
                    // Read-only files would make the recursive delete fail, so their attributes
                    // are cleared first.
                    File.SetAttributes(file, FileAttributes.Normal);
                }

                Directory.Delete(Path, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
